using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BriteRia.Clips.Core;

/// <summary>One line of the credit stack: different text, weight, size and colour per row.</summary>
public sealed record MarkLine(string Text, double Size, string Weight, uint Color);

/// <summary>The credit stack — a typed wrapper around the lines with value equality.</summary>
public sealed class MarkLines(IReadOnlyList<MarkLine>? items) : IEquatable<MarkLines> {
    public IReadOnlyList<MarkLine>? Items { get; } = items;

    /// <summary>
    /// Lists are compared element by element, and a null list equals only another null. This gives
    /// MarkDesign value equality over its lines.
    /// </summary>
    public bool Equals(MarkLines? o) => o is not null &&
        (Items is null || o.Items is null ? ReferenceEquals(Items, o.Items) : Items.SequenceEqual(o.Items));
    public override bool Equals(object? o) => Equals(o as MarkLines);
    /// <summary>
    /// The hash is seeded with the count and combined per line, so sequence-equal stacks hash
    /// alike.
    /// </summary>
    public override int GetHashCode() => Items is null ? 0 : Items.Aggregate(Items.Count, HashCode.Combine);
    /// <summary>
    /// Size:R round-trips and the colour is eight hex digits, e.g. "BriteRia~0.42~bold~FFFAFAFA".
    /// </summary>
    public override string ToString() => Items is null ? "" :
        string.Join("|", Items.Select(l => $"{l.Text}~{l.Size:R}~{l.Weight}~{l.Color:X8}"));
}

/// <summary>
/// The clip watermark: logo, text, colour and placement, plus an optional stack of credit
/// lines. BuiltIn is the fallback.
/// </summary>
public sealed record MarkDesign(int Version, string? Logo, string? LogoSha256, string Text, string Url,
    uint TextColor, string LogoPosition, string Anchor,
    double MarginX, double MarginY, double Height, double Opacity,
    MarkLines? Lines = null, double MaxWidth = MarkDesign.DefaultMaxWidth) {

    /// <summary>
    /// An empty list counts as not stacked.
    /// </summary>
    public bool Stacked => Lines?.Items is { Count: > 0 };

    /// <summary>
    /// Reads the site's watermark block, the record's fields in snake_case with the stack under
    /// "lines". Null for null or malformed input: no whole version, a placement or weight outside
    /// the vocabularies, a logo without its SHA-256, a line that is not an object or has no size,
    /// or more than MaxLines lines. Missing numbers and placements take the built-in design's
    /// values; texts are cut to MaxText.
    /// </summary>
    public static MarkDesign? Parse(JsonNode? j) {
        if (j is not JsonObject) return null;
        if (Num(j["version"]) is not { } ver || ver != Math.Floor(ver)) return null;
        string? logo = Str(j["logo"]), sha = Str(j["logo_sha256"]);
        // A logo is only used once verified against its SHA-256, so one without it is unreadable.
        if (logo is not null && sha is not { Length: > 0 }) return null;
        string pos = Str(j["logo_position"]) ?? BuiltIn.LogoPosition, anchor = Str(j["anchor"]) ?? BuiltIn.Anchor;
        if (!Positions.Contains(pos) || !Anchors.Contains(anchor)) return null;
        MarkLines? lines = null;
        if (j["lines"] is JsonArray a) {
            if (a.Count > MaxLines) return null;
            var items = new List<MarkLine>();
            foreach (var n in a) {
                if (n is not JsonObject o || Num(o["size"]) is not { } size) return null;
                string weight = Str(o["weight"]) ?? "regular";
                if (!Weights.Contains(weight)) return null;
                items.Add(new(Cut(Str(o["text"]) ?? "", MaxText), size, weight, Color(Str(o["color"]))));
            }
            lines = new MarkLines(items);
        }
        return new MarkDesign((int)ver, logo, logo is null ? null : sha,
            Cut(Str(j["text"]) ?? "", MaxText), Str(j["url"]) ?? "", Color(Str(j["text_color"])), pos, anchor,
            Num(j["margin_x"]) ?? BuiltIn.MarginX, Num(j["margin_y"]) ?? BuiltIn.MarginY,
            Num(j["height"]) ?? BuiltIn.Height, Num(j["opacity"]) ?? BuiltIn.Opacity,
            lines, Num(j["max_width"]) ?? DefaultMaxWidth);
    }

    /// <summary>The default MaxWidth.</summary>
    public const double DefaultMaxWidth = 0.229;

    /// <summary>The site {site} resolves to — never editable, so a pack can't point clips anywhere else.</summary>
    public const string Site = "briteria.example";
    /// <summary>The longest line we paint.</summary>
    public const int MaxText = 64;
    /// <summary>The most lines a design can have.</summary>
    public const int MaxLines = 6;

    // Placement and weight vocabularies a design may use.
    private static readonly string[] Positions = ["left", "right", "above"];
    private static readonly string[] Anchors = ["bottom-right", "bottom-left", "top-right", "top-left"];
    private static readonly string[] Weights = ["regular", "medium", "semibold", "bold"];

    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out string? s) ? s : null;

    /// <summary>
    /// Accepts JSON numbers or numeric strings in invariant culture. "0.5" gives 0.5, while NaN,
    /// infinities, booleans and non-numeric text give null.
    /// </summary>
    private static double? Num(JsonNode? n) => n is not JsonValue v ? null :
        double.TryParse(v.GetValueKind() == System.Text.Json.JsonValueKind.String ? (string)v! :
            v.GetValueKind() == System.Text.Json.JsonValueKind.Number ? v.ToJsonString() : null,
            NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && double.IsFinite(d) ? d : null;

    /// <summary>The fallback design: the original placement with the stacked credit lines.</summary>
    public static readonly MarkDesign BuiltIn = new(0, null, null, "", "", 0xFFffffff,
        "left", "top-right", 0.014, 0.347, 0.058, 1.0,
        new MarkLines([
            new("Clip made with", 0.25, "medium", 0xFFf0f0f0),
            new("BriteRia", 0.42, "bold", 0xFFfafafa),
            new("{site}", 0.23, "medium", 0xFFcdcdcd),
            new("{nick}", 0.30, "semibold", 0xFFfafafa)]));

    /// <summary>"#RRGGBB" (or #AARRGGBB) → 0xAARRGGBB; white for anything that isn't hex.</summary>
    public static uint Color(string? hex) {
        if (hex is null || !Regex.IsMatch(hex, "^#([0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})$")) return BuiltIn.TextColor;
        uint v = uint.Parse(hex.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        // Six digits get full alpha, so "#336699" becomes 0xFF336699. Eight digits are taken as
        // AARRGGBB.
        return hex.Length == 7 ? 0xFF00_0000 | v : v;
    }

    /// <summary>This design's text line, filled in and trimmed to the cap.</summary>
    public string? LineFor(string? nick, bool showNick) => Fill(Text, nick, showNick);

    /// <summary>
    /// Resolves a text line against this design: {nick} (dropped along with its separator when
    /// it's hidden or blank), {url} and {site}; trimmed to the cap.
    /// </summary>
    public string Fill(string template, string? nick, bool showNick) {
        string raw = template;
        if (!showNick || string.IsNullOrWhiteSpace(nick)) {
            // A leading {nick} is removed with the separators after it; any other {nick} is
            // removed with the separators before it. "{nick} · {site}" becomes "{site}", and "Clip
            // by — {nick}" becomes "Clip by".
            raw = Regex.Replace(raw, @"^\s*\{nick\}[\s·•|/\\:,;–—\-]*", "");
            raw = Regex.Replace(raw, @"[\s·•|/\\:,;–—\-]*\{nick\}", "");
        }
        // {site} always resolves to Site and {url} to this design's Url. Any other braces stay as
        // written.
        string line = Regex.Replace(raw, @"\{(nick|url|site)\}", m => m.Groups[1].Value switch {
            "nick" => nick?.Trim() ?? "",
            "url" => Url,
            _ => Site,
        }).Trim();
        return Cut(line, MaxText);
    }

    /// <summary>Cuts to at most max text elements, ending in an ellipsis when it cuts.</summary>
    public static string Cut(string s, int max) {
        int[] bounds = StringInfo.ParseCombiningCharacters(s);
        // Keeps max − 1 elements plus the ellipsis, so the result is max elements long. max must
        // be at least 1 for non-empty text.
        return bounds.Length <= max ? s : s[..bounds[max - 1]].TrimEnd() + "…";
    }
}
