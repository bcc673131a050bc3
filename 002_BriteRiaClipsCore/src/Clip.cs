using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace BriteRia.Clips.Core;

public sealed class Clip
{
    public string Id { get; set; } = "";
    public string Path { get; set; } = "";
    public string Thumb { get; set; } = "";
    public double Duration { get; set; }
    public int Kills { get; set; }
    /// <summary>
    /// Unix time in seconds, possibly fractional. CreatedLocal scales it to milliseconds, so 1.5
    /// becomes 1500 ms.
    /// </summary>
    public double Created { get; set; }
    public string Tag { get; set; } = "KILL";
    public bool Compressed { get; set; }
    public bool Watermarked { get; set; }
    public string Source { get; set; } = "live";
    /// <summary>True while the container is still being written by the
    /// recording encoder.</summary>
    public bool Pending { get; set; }

    /// <summary>Seconds from clip start for each kill, for timeline markers.</summary>
    public List<double> KillOffsets { get; set; } = new();

    /// <summary>Grouping key shared by clips from the same session.</summary>
    public string Session { get; set; } = "";

    public List<KillHit>? Hits { get; set; }
    public bool FeedRead { get; set; }

    // Derived one-line summaries for the tiles, computed from Hits and
    // never serialized.
    [JsonIgnore] public string Weapon => Hits is { } h ? Weapons.Main(h.Select(x => x.Weapon)) : "";
    /// <summary>
    /// False when Hits is null or has no headshot.
    /// </summary>
    [JsonIgnore] public bool Headshot => Hits?.Any(h => h.Mods.Contains("headshot")) == true;
    /// <summary>
    /// 0 when Hits is null or empty, because Max would throw on an empty list.
    /// </summary>
    [JsonIgnore] public int Meters => Hits is { Count: > 0 } h ? h.Max(x => x.Meters) : 0;
    public int Assists { get; set; }
    public bool Favourite { get; set; }

    public bool Recounted { get; set; }

    /// <summary>Stored under "recount_old"; left out when null.</summary>
    [JsonPropertyName("recount_old")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RecountOld? RecountOld { get; set; }

    /// <summary>Retired field, stored under "weapons"; left out when null.
    /// Not related to the Weapons class, despite the name.</summary>
    [JsonPropertyName("weapons")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? LegacyWeapons { get; set; }

    /// <summary>Capture-time game focus: true = in-game, false = alt-tabbed.
    /// Left out when unknown.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? GameFocused { get; set; }

    /// <summary>
    /// Private, so it is never serialized; every loaded Clip measures afresh.
    /// </summary>
    private double? _sizeMb;

    /// <summary>Size on disk in MB, measured once and cached. A file that
    /// can't be read counts as 0 and is measured again next time.</summary>
    [JsonIgnore]
    public double SizeMb
    {
        get
        {
            // ??= stores only a successful read, so a caught IOException leaves the cache empty.
            // 52428800 bytes divided by 1048576 gives 50.0 MB.
            try { return _sizeMb ??= new FileInfo(Path).Length / 1048576.0; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return 0; }
        }
    }

    /// <summary>Drops the cached size so the next read measures again.</summary>
    public void ForgetSize() => _sizeMb = null;

    /// <summary>
    /// Any fraction below a millisecond is truncated by the cast.
    /// </summary>
    [JsonIgnore]
    public DateTime CreatedLocal => DateTimeOffset.FromUnixTimeMilliseconds((long)(Created * 1000)).LocalDateTime;
}
