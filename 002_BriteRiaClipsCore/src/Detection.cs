using System.Text.Json;
using System.Text.Json.Nodes;

namespace BriteRia.Clips.Core;

/// One weapon icon in the kill feed: its key, a readable name, an optional modifier key and its
/// PNG template.
public sealed record FeedIconSpec(string Key, string Name, string? Modifier, byte[] Png);

/// A detection profile's kill-feed construct — the icon set plus the row and match-band
/// positions and the template scales. `RefHeight` is the capture height they were set at.
public sealed class KillFeedSpec
{
    /// <summary>
    /// Parse always sets this from the JSON, so the 1440 default applies only to specs built in
    /// code.
    /// </summary>
    public int RefHeight { get; init; } = 1440;
    public double FirstRow { get; init; }
    public double RowPitch { get; init; }
    public int MaxRows { get; init; }
    public double Width { get; init; }
    public double Y0 { get; init; }
    public double Y1 { get; init; }
    /// <summary>
    /// Required, so every construction must supply both scale lists; Parse does.
    /// </summary>
    public required double[] Scales { get; init; }
    public required double[] ModifierScales { get; init; }
    public double IconMin { get; init; }
    public double ModifierMin { get; init; }
    public double OwnXTolerance { get; init; }
    public required List<FeedIconSpec> Icons { get; init; }

    /// Reads the construct from its JSON form; icons without a PNG get an empty template.
    public static KillFeedSpec Parse(JsonNode j) => new()
    {
        RefHeight = (int)j["ref_height"]!,
        FirstRow = (double)j["first_row"]!,
        RowPitch = (double)j["row_pitch"]!,
        MaxRows = (int)j["max_rows"]!,
        Width = (double)j["width"]!,
        Y0 = (double)j["y0"]!,
        Y1 = (double)j["y1"]!,
        Scales = j["scales"]!.AsArray().Select(v => (double)v!).ToArray(),
        ModifierScales = j["modifier_scales"]!.AsArray().Select(v => (double)v!).ToArray(),
        IconMin = (double)j["icon_min"]!,
        ModifierMin = (double)j["modifier_min"]!,
        OwnXTolerance = (double)j["own_x_tolerance"]!,
        Icons = j["icons"]!.AsArray().Select(i => new FeedIconSpec(
            (string)i!["key"]!,
            (string)i["name"]!,
            (string?)i["modifier"],
            i["png"] is { } png ? Convert.FromBase64String((string)png!) : []
        )).ToList(),
    };

    /// <summary>
    /// Writes every field Parse reads, so the output parses back with the same values; an absent
    /// modifier is written as a JSON null.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["ref_height"] = RefHeight,
        ["first_row"] = FirstRow,
        ["row_pitch"] = RowPitch,
        ["max_rows"] = MaxRows,
        ["width"] = Width,
        ["y0"] = Y0,
        ["y1"] = Y1,
        ["scales"] = new JsonArray(Scales.Select(v => (JsonNode?)v).ToArray()),
        ["modifier_scales"] = new JsonArray(ModifierScales.Select(v => (JsonNode?)v).ToArray()),
        ["icon_min"] = IconMin,
        ["modifier_min"] = ModifierMin,
        ["own_x_tolerance"] = OwnXTolerance,
        ["icons"] = new JsonArray(Icons.Select(i => (JsonNode?)new JsonObject
        {
            ["key"] = i.Key,
            ["name"] = i.Name,
            ["modifier"] = i.Modifier,
            ["png"] = Convert.ToBase64String(i.Png),
        }).ToArray()),
    };

    /// Dev-only: the kill-feed construct under assets/killfeed when BuildInfo.Dev is set and
    /// killfeed.json is present, each icon's PNG read from beside it, plus its optional
    /// hud_weapon area; otherwise null.
    public static KillFeedSpec? Local(out HudWeaponArea? hud)
    {
        // Assigned first because an out parameter must be set on every return path, including the
        // early null.
        hud = null;
        var dir = Path.Combine(Paths.Assets, "killfeed");
        var json = Path.Combine(dir, "killfeed.json");
        // Non-dev builds return null even when the file exists.
        if (!BuildInfo.Dev || !File.Exists(json)) return null;
        var node = JsonNode.Parse(File.ReadAllText(json))!;
        foreach (var i in node["icons"]!.AsArray())
            i!["png"] = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(dir, (string)i["key"]! + ".png")));
        // hud_weapon is optional; when it is absent the out value stays null.
        var h = node["hud_weapon"];
        hud = h is null ? null : HudWeaponArea.Parse(h);
        // Parsed only after the PNGs are filled in, since Parse decodes them from the png field.
        return Parse(node);
    }
}

/// The HUD area the weapon icon appears in.
public sealed record HudWeaponArea(double Left, double Right, double Y0, double Y1)
{
    /// <summary>
    /// All four fields are required; a missing one throws when cast.
    /// </summary>
    public static HudWeaponArea Parse(JsonNode j) => new(
        (double)j["left"]!, (double)j["right"]!, (double)j["y0"]!, (double)j["y1"]!);

    public JsonObject ToJson() => new()
    {
        ["left"] = Left,
        ["right"] = Right,
        ["y0"] = Y0,
        ["y1"] = Y1,
    };
}

public sealed record Hit(int X, int Y, int W, int H, double Score);
public sealed record Detection(int Count, double Best, List<Hit> Hits, double Scale);
