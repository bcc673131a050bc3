using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BriteRia.Clips.Core;

/// <summary>
/// The player profile as carried in the status JSON: level, rank, role
/// progress, currencies, playtime and the lifetime community stats.
/// The community block is optional; when it is absent, Community is null.
/// </summary>
public sealed record PlayerProfile(
    string Url,
    int? WardogLevel,
    string? RankName,
    string? RankIcon,
    List<RoleLevel> Roles,
    long? Cash,
    long? Gold,
    int? PlaytimeMinutes,
    CommunityStats? Community,
    DateTimeOffset? SyncedAt)
{
    /// Null when the input is not a JSON object or its values can't be read.
    public static PlayerProfile? Parse(JsonNode? j)
    {
        if (j is not JsonObject) return null;
        // A value of the wrong JSON kind, such as a string where a number is expected, makes its
        // cast throw. The whole profile is then dropped, not just that field.
        try
        {
            // Entries that are not objects are skipped. A missing id or name becomes empty and a
            // missing level becomes 0. Absent or non-array roles give an empty list.
            var roles = j["roles"] is JsonArray items
                ? items.OfType<JsonObject>().Select(r => new RoleLevel(
                        (string?)r["id"] ?? "", (string?)r["name"] ?? "",
                        (int?)r["level"] ?? 0, (int?)r["max_level"],
                        (string?)r["icon"], (string?)r["tier_icon"]))
                    .ToList()
                : [];
            // A community value that is not an object counts as absent.
            var community = j["community"] as JsonObject;
            // A missing or unparseable synced_at gives a null SyncedAt rather than failing, and a
            // timestamp without an offset is taken as UTC.
            return new PlayerProfile(
                (string?)j["url"] ?? "",
                (int?)j["wardog_level"],
                (string?)j["rank"]?["name"],
                (string?)j["rank"]?["icon"],
                roles,
                (long?)j["cash"],
                (long?)j["gold"],
                (int?)j["playtime_minutes"],
                community is null ? null : new CommunityStats(
                    (int?)community["kills"],
                    (int?)community["deaths"],
                    (int?)community["matches"],
                    (int?)community["headshots"]),
                DateTimeOffset.TryParse((string?)j["synced_at"], CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal, out var synced) ? synced : null);
        }
        catch (Exception ex) when (ex is InvalidOperationException
                or FormatException or JsonException)
        {
            Log.Warn($"profile not readable: {ex.Message}");
            return null;
        }
    }
}

/// <summary>
/// Link state for the Clips panel: the state name, whether the panel is
/// hidden, an optional message and the time the state began, plus the
/// profile link and an optional reconnect link.
/// </summary>
public sealed record BradafenLink(
    string State,
    bool Hidden,
    string? Message,
    DateTimeOffset? Since,
    string LinkUrl,
    string? ReconnectUrl)
{
    /// <summary>
    /// Known State values. State is a plain string, so it is not limited to these.
    /// </summary>
    public const string None = "none";
    public const string Linked = "linked";
    public const string Failing = "failing";
    public const string Disconnected = "disconnected";

    // The reconnect link, or the profile link when none is set.
    public string ReconnectTarget => ReconnectUrl is { Length: > 0 } r ? r : LinkUrl;

    /// Null when the input is not a JSON object or its values can't be read. A missing
    /// link_url is "", a missing state is <see cref="None"/>.
    public static BradafenLink? Parse(JsonNode? j)
    {
        if (j is not JsonObject) return null;
        try
        {
            return new BradafenLink(
                (string?)j["state"] ?? None,
                (bool?)j["hidden"] ?? false,
                (string?)j["message"],
                Support.Time(j["since"]),
                (string?)j["link_url"] ?? "",
                (string?)j["reconnect_url"]);
        }
        catch (Exception ex) when (ex is InvalidOperationException
                or FormatException or JsonException)
        {
            Log.Warn($"bradafen link not readable: {ex.Message}");
            return null;
        }
    }
}
