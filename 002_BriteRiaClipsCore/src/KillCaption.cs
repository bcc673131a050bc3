using OpenCvSharp;
using Windows.Media.Ocr;

namespace BriteRia.Clips.Core;

/// <summary>
/// Tells a kill from an event to reject, such as an assist, by reading the
/// caption the game shows below the kill marker with Windows text recognition,
/// in the game's language. Unknown means the caption did not settle it.
/// </summary>
public sealed class KillCaption
{
    /// <summary>Recognizers keyed by language tag; null is a tag that has no engine here.</summary>
    private static readonly Dictionary<string, OcrEngine?> Engines =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The kill and reject phrases of this language, reduced to their letters;
    /// phrases shorter than four letters are dropped.
    /// </summary>
    private readonly List<string> _kill, _reject;

    /// <summary>
    /// Captions for the event in the game language, then its base language, then
    /// English. Null when the event has no reject phrases, when the first language
    /// that has both kinds of phrase has no recognizer, or when its phrases are too short.
    /// </summary>
    public static KillCaption? For(DetectionEvent ev, string gameLanguage)
    {
        if (ev.RejectText.Count == 0) return null;
        // For a tag with no territory, the base language repeats the same tag, which is harmless.
        foreach (var lang in new[] { gameLanguage, gameLanguage?.Split('-')[0], "en" })
        {
            if (lang is not { Length: > 0 }) continue;
            var rejects = Pick(ev.RejectText, lang);
            var kills = Pick(ev.Text, lang);
            if (rejects.Count == 0 || kills.Count == 0) continue;

            var engine = EngineFor(lang);
            // The first language with both kinds of phrase decides; a missing recognizer does not
            // fall through to English.
            if (engine is null) return null;
            var caption = new KillCaption(lang, engine, kills, rejects);
            // The check runs after reduction to letters, since phrases under four letters have
            // been dropped.
            return caption._kill.Count > 0 && caption._reject.Count > 0 ? caption : null;
        }

        return null;
    }

    private static List<string> Pick(Dictionary<string, List<string>> table, string lang) =>
        table.FirstOrDefault(kv => string.Equals(kv.Key, lang, StringComparison.OrdinalIgnoreCase)).Value
        ?? [];

    public static OcrEngine? EngineFor(string lang)
    {
        // Engines is static and shared by every caller.
        lock (Engines)
        {
            if (Engines.TryGetValue(lang, out var cached)) return cached;

            OcrEngine? engine = null;
            try
            {
                var recognizers = OcrEngine.AvailableRecognizerLanguages;
                var baseLang = lang.Split('-')[0];
                // The exact tag, then the same language from another territory,
                // then the same language from anything:
                var wanted = recognizers.FirstOrDefault(l => string.Equals(l.LanguageTag, lang, StringComparison.OrdinalIgnoreCase))
                             ?? recognizers.FirstOrDefault(l => l.LanguageTag.StartsWith(lang + "-", StringComparison.OrdinalIgnoreCase))
                             ?? recognizers.FirstOrDefault(l => string.Equals(l.LanguageTag.Split('-')[0], baseLang, StringComparison.OrdinalIgnoreCase));
                // This can still yield null, which is logged and cached like a missing language.
                if (wanted is not null) engine = OcrEngine.TryCreateFromLanguage(wanted);
                Log.Info(engine is null
                    ? $"kill captions: no Windows text recognition for \"{lang}\", assists are not told apart"
                    : $"kill captions: Windows text recognition ({engine.RecognizerLanguage.LanguageTag}) for \"{lang}\"");
            }
            catch (Exception e) { Log.Warn($"kill captions: text recognition unavailable: {e.Message}"); }

            // A failed creation or an exception is cached as null, so the lookup and its log line
            // happen once per tag.
            Engines[lang] = engine; // remember the miss too
            return engine;
        }
    }

    private KillCaption(string lang, OcrEngine engine, List<string> kill, List<string> reject)
    {
        Lang = lang;
        _engine = engine;
        _kill = kill.Select(Letters).Where(c => c.Length >= 4).ToList();
        _reject = reject.Select(Letters).Where(c => c.Length >= 4).ToList();
    }

    private readonly OcrEngine _engine;

    /// <summary>The language whose phrases settle this event.</summary>
    public string Lang { get; }

    /// <summary>
    /// Combines the read at index <paramref name="i"/> into a decision: a kill
    /// settles at once, a reject only from the second read on, and when the last
    /// read still cannot say, the event counts as a kill.
    /// </summary>
    public static Verdict Decide(Verdict v, int i) =>
        v == Verdict.Kill ? Verdict.Kill :
        v == Verdict.Reject && i > 0 ? Verdict.Reject : // the first read alone does not reject
        i == ReadAfter.Length - 1 ? Verdict.Kill :
        Verdict.Unknown;

    /// <summary>
    /// Where the caption is read from: below the row the strongest hit is on,
    /// centred on that row. Null when there is nothing to read.
    /// </summary>
    public static Rect? Band(List<Hit> hits, int ox, int oy, int w, int h)
    {
        if (hits.Count == 0) return null;
        var top = hits.MaxBy(x => x.Score)!;
        double H = top.H;
        // Hits within 0.35 of the strongest hit's height vertically are on its row, and that row
        // sets the horizontal centre.
        var row = hits.Where(x => Math.Abs(x.Y - top.Y) <= 0.35 * H).ToList();
        var cx = (row.Min(x => x.X) + row.Max(x => x.X + x.W)) / 2.0 + ox;

        // The band is 18 H wide and runs from 3.3 H to 8 H below the hit. For H = 20 and cx = 500,
        // that gives x 320..680 and a height of 94 before clamping to the w by h frame.
        var x0 = Math.Max(0, (int)(cx - 9 * H));
        var x1 = Math.Min(w, (int)(cx + 9 * H));
        var y0 = Math.Max(0, (int)(top.Y + oy + 3.3 * H)); // below the row the hit is on
        var y1 = Math.Min(h, (int)(top.Y + oy + 8 * H));
        // After clamping, a band narrower than 4 H or shorter than 1.5 H is dropped.
        return x1 - x0 < 4 * H || y1 - y0 < 1.5 * H ? null : // too small to hold a caption
               new Rect(x0, y0, x1 - x0, y1 - y0);
    }

    /// <summary>The caption's rows, read the way the weapon rows are: upscaled, then recognized.</summary>
    public List<string> ReadLines(Mat band, int height) => ReadBand(band, height, _engine);

    private static List<string> ReadBand(Mat band, int height, OcrEngine engine)
    {
        using var big = new Mat();
        Cv2.Resize(band, big, new Size(band.Width * Weapons.TextScale(height), band.Height * Weapons.TextScale(height)),
            0, 0, InterpolationFlags.Cubic);

        // Lift the bright glyphs off the panel, then turn them into dark text on white.
        using var kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(21, 21));
        using var wiped = new Mat();
        // The top-hat keeps bright detail smaller than the 21 by 21 ellipse and removes the
        // broader panel behind it.
        Cv2.MorphologyEx(big, wiped, MorphTypes.TopHat, kernel);
        using var mask = new Mat();
        // With Otsu the given threshold of 0 is ignored and one is chosen from the histogram.
        // BinaryInv makes the glyphs dark on white.
        Cv2.Threshold(wiped, mask, 0, 255, ThresholdTypes.Otsu | ThresholdTypes.BinaryInv);

        // Read row by row, so each row of the caption comes back on its own.
        return Weapons.ReadLines(mask, engine).Select(l => l.Text).ToList();
    }

    /// <summary>Every row recognized, joined with " | "; empty when no recognizer serves the language.</summary>
    public static string ReadBand(Mat band, int height, string lang)
    {
        var engine = EngineFor(lang);
        return engine is null ? "" : string.Join(" | ", ReadBand(band, height, engine));
    }

    /// <summary>
    /// The verdict of the line that matches a phrase after <paramref name="earlier"/>
    /// other matching lines; Unknown when there is no such line.
    /// </summary>
    public Verdict Judge(IEnumerable<string> lines, int earlier = 0)
    {
        var seen = 0; // lines that matched a phrase so far
        foreach (var raw in lines)
        {
            var l = Letters(raw);
            // Kill phrases are tried first, so a line near both kinds counts as a kill.
            var v = _kill.Any(c => Near(c, l)) ? Verdict.Kill : _reject.Any(c => Near(c, l)) ? Verdict.Reject : Verdict.Unknown;
            // Only lines that match a phrase advance the count; unmatched lines are skipped
            // without counting.
            if (v != Verdict.Unknown && seen++ == earlier) return v;
        }

        return Verdict.Unknown;
    }

    /// <summary>Just the letters, in capitals, with digits that look like letters read as those letters.</summary>
    private static string Letters(string s) => new(s.ToUpperInvariant().Select(c => c switch
    {
        '0' => 'O',
        '1' => 'I',
        '4' => 'A',
        '5' => 'S',
        '8' => 'B',
        _ => c
    }).Where(char.IsLetter).ToArray());

    /// <summary>
    /// Whether the phrase occurs somewhere in the line with at most a sixth of
    /// its own length in edits.
    /// </summary>
    private static bool Near(string phrase, string line)
    {
        if (line.Length == 0) return false;
        var n = phrase.Length;
        // Integer division: phrases of four or five letters must match exactly, and a 12-letter
        // phrase allows 2 edits.
        var tolerance = n / 6;
        // The first row stays all zeros, so the phrase may start anywhere in the line at no cost.
        // Taking the minimum of the last row lets it end anywhere, so this finds the phrase as a
        // substring.
        var prev = new int[line.Length + 1];
        var cur = new int[line.Length + 1];
        for (var i = 1; i <= n; i++)
        {
            cur[0] = i;
            for (var j = 1; j <= line.Length; j++)
                cur[j] = Math.Min(Math.Min(prev[j] + 1, cur[j - 1] + 1), prev[j - 1] + (phrase[i - 1] == line[j - 1] ? 0 : 1));
            (prev, cur) = (cur, prev);
        }

        // After the final swap, prev holds the last phrase row.
        return prev.Min() <= tolerance;
    }

    /// <summary>What a caption read says about the event.</summary>
    public enum Verdict { Unknown, Kill, Reject }

    /// <summary>When, after the event, the caption is read; the last read decides in <see cref="Decide"/>.</summary>
    public static readonly double[] ReadAfter = [0.30, 0.70, 1.10];
}
