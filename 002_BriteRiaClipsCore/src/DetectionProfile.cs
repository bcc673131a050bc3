using System.Text.Json.Nodes;
using OpenCvSharp;
namespace BriteRia.Clips.Core;

/// One detector in a profile. Recognised keys keep their meaning, unknown
/// ones are inert on this build.
public sealed class DetectionEvent
{
    public const string KillKey = "kill";
    public const string DeathKey = "death";
    public required string Key { get; init; }
    public string Name { get; init; } = "";
    public required List<Mat> Templates { get; init; }
    public required List<double> Roi { get; init; }
    /// <summary>
    /// Defaults used when a profile gives no value.
    /// </summary>
    public double Threshold { get; init; } = 0.86;
    public int ConfirmFrames { get; init; } = 2;
    public bool Multikill { get; init; }
    // Per-event clip window. null = the client default.
    public double? ClipBefore { get; init; }
    public double? ClipAfter { get; init; }
    public Dictionary<string, List<string>> Text { get; set; } = new();
    /// <summary>
    /// Tries the exact tag, its base ("pt-BR", "pt"), then "en", keys case-insensitive; the first
    /// non-empty list wins, else empty.
    /// </summary>
    public List<string> CaptionsFor(string language) =>
        new[] { language, language?.Split('-')[0], "en" }.Where(l => l is { Length: > 0 })
            .Select(l => Text.FirstOrDefault(kv => string.Equals(kv.Key, l, StringComparison.OrdinalIgnoreCase)).Value)
            .FirstOrDefault(t => t is { Count: > 0 }) ?? [];
    // Like Text, keyed by language.
    public Dictionary<string, List<string>> RejectText { get; set; } = new();
    /// Seconds a match must stay visible before it is believed.
    public double? Window { get; init; }
    /// Second stage for kills. null = not asked for on this profile.
    public DetectionStage? Confirm { get; init; }
    /// Second stage for deaths, the same shape as kills' confirms.
    /// null = not asked for on this profile.
    public DetectionStage? Hold { get; init; }
    /// Transform the profile asks for on the base image. null = none.
    public string? Modifies { get; init; }
    // Whatever the API sent rides along in Raw.
    public JsonObject? Raw { get; init; }
}

/// A second detection stage: its own templates, region, threshold and the
/// number of frames that must agree.
public sealed record DetectionStage(List<Mat> Templates, List<double> Roi, double Threshold, int Frames);

/// Everything that depends on which build of the game is being watched — what
/// a site profile describes, and what the local defaults fall back to. One per
/// detection session.
public sealed class DetectionProfile
{
    public int Id { get; init; }
    public int Version { get; init; }
    public int? MinHeight { get; init; }
    public int? MaxHeight { get; init; }
    public bool IsDefault { get; init; }
    public required List<DetectionEvent> Events { get; init; }
    // A detector's scale anchor and the scales learned per capture height.
    public int RefHeight { get; init; } = 1440;
    public Dictionary<string, double> Scales { get; init; } = [];
    // Where analysis of kill icons is measured from, carried per profile.
    public KillFeedSpec KillFeed { get; init; }
    public HudWeaponArea HudWeapon { get; init; }
    // "site" on the wire; "local" for the settings-defined profile (LocalDetectionSource).
    public string Source { get; init; } = "site";
    public string Name { get; init; } = "";

    /// <summary>
    /// A profile without a kill event throws here.
    /// </summary>
    public DetectionEvent Kill => Events.First(e => e.Key == DetectionEvent.KillKey);
    public DetectionEvent? Death => Events.FirstOrDefault(e => e.Key == DetectionEvent.DeathKey);
    /// Events in the profile this build does not recognise — inert, but
    /// worth logging so a stale pin is visible instead of silent.
    public IEnumerable<DetectionEvent> Unsupported =>
        Events.Where(e => e.Key is not (DetectionEvent.KillKey or DetectionEvent.DeathKey));

    public Detector NewDetector(DetectionEvent ev, Settings s, int height)
    {
        // A scale learned in settings beats the profile's; a profile scale counts only when
        // positive; else the detector gets null.
        double? learned = s.KnownScale(height);
        if (learned == null && Scales.TryGetValue(height.ToString(), out var sc) && sc > 0)
            learned = sc;
        return new Detector(ev.Templates, ev.Threshold, height, RefHeight, learned);
    }

    /// The built-in detection as a profile: recipe, rois and built-in PNGs,
    /// with the user's learned scales. A local death only exists on dev
    /// builds with the asset tree; otherwise the profile stops at the kill.
    public static DetectionProfile FromSettings(Settings s)
    {
        return new DetectionProfile
        {
            Events =
            [
                new DetectionEvent
                {
                    Key = DetectionEvent.KillKey, Name = "Килл", Multikill = true,
                    Templates = s.Templates.Select(Detector.LoadTemplate).ToList(),
                    Roi = s.Roi.ToList(), Threshold = s.Threshold, ConfirmFrames = s.ConfirmFrames,
                },
                .. (LocalDeath() is { } death ? [death] : new DetectionEvent[] { }),
            ],
            RefHeight = s.TemplateRefHeight, Scales = new(s.Scales),
            Source = "local",
            KillFeed = KillFeedSpec.Local(out var hw), HudWeapon = hw,
        };
    }

    /// The death event from `templates/death.json` under `Paths.Assets`.
    /// Dev builds only; null when the file is absent.
    public static DetectionEvent? LocalDeath()
    {
        var file = Path.Combine(Paths.Assets, "templates", "death.json");
        // Release builds never load a local death, even if the file exists.
        if (!BuildInfo.Dev || !File.Exists(file)) return null;
        return SiteApi.ParseEvent(LocalDeathJson(file));
    }

    /// Publish JSON from the asset dir: each template references its PNG
    /// beside it, which is what gets embedded as base64, so the local tree
    /// has the same shape as what the site serves and the parser stays one.
    public static JsonNode LocalDeathJson(string file)
    {
        var dir = Path.GetDirectoryName(file)!;
        var json = JsonNode.Parse(File.ReadAllText(file))!;
        // Templates of the main, confirm and hold stages; a missing section is skipped.
        foreach (var t in new[] { json["templates"], json["confirm"]?["templates"],
            json["hold"]?["templates"] })
        {
            foreach (var e in t?.AsArray() ?? new JsonArray())
                if (e!["png"] == null)
                    e["png"] = Convert.ToBase64String(
                        File.ReadAllBytes(Path.Combine(dir, (string)e["name"]! + ".png")));
        }
        return json;
    }

    /// Decodes a template PNG as grayscale; unreadable bytes are an error.
    public static Mat DecodeTemplate(byte[] png)
    {
        var m = Cv2.ImDecode(png, ImreadModes.Grayscale);
        // An empty Mat means the bytes did not decode as an image.
        if (m.Empty()) throw new InvalidDataException(Loc.T("error.template_unreadable"));
        return m;
    }
}
