using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;
using OpenCvSharp;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace BriteRia.Clips.Core;

/// <summary>What weapon you're holding. The game's HUD is bitmap text we can't read, so we
/// OCR it instead with Windows' text recognition (no model to ship). The answer is matched
/// against the names we know, so it stays right, and wrong only for a weapon we don't have.</summary>
public static partial class Weapons
{
    /// <summary>How much to enlarge the crop for recognition, in proportion to the source frame's
    /// height: a large frame needs a modest factor, a small one several×.</summary>
    public static double TextScale(int height) => Math.Clamp(4320.0 / height, 1.5, 6);

    /// <summary>The engine, or nothing on a Windows without a language pack. Optional either way.</summary>
    static readonly Lazy<OcrEngine?> Engine = new(() =>
    {
        // Any failure while creating the engine leaves it null, so weapon reads come back as empty
        // names rather than exceptions.
        try
        {
            // An English recognizer is preferred because the known names are Latin letters and
            // digits; without one, the user's profile languages are tried.
            var lang = OcrEngine.AvailableRecognizerLanguages
                .FirstOrDefault(l => l.LanguageTag.StartsWith("en", StringComparison.OrdinalIgnoreCase));
            OcrEngine? e = lang is not null ? OcrEngine.TryCreateFromLanguage(lang) : OcrEngine.TryCreateFromUserProfileLanguages();
            Log.Info(e is null ? "weapon names: no Windows text recognition available"
                                : $"weapon names: Windows text recognition ({e.RecognizerLanguage.LanguageTag})");
            return e;
        }
        catch (Exception ex)
        {
            Log.Warn($"weapon names: Windows text recognition unavailable: {ex.Message}");
            return null;
        }
    });

    /// <summary>
    /// The first access creates the engine and logs which one was picked, once per process.
    /// </summary>
    public static bool Available => Engine.Value is not null;

    /// <summary>The weapon's line cut out of a full gray frame and enlarged for the engine.</summary>
    public static Mat Crop(Mat fullGray, HudWeaponArea area)
    {
        // This view shares the frame's memory, but Enlarge writes a new Mat, so the view can be
        // disposed before returning.
        using var line = new Mat(fullGray, LineRect(area, fullGray.Width, fullGray.Height));
        return Enlarge(line, fullGray.Height);
    }

    /// <summary>The HUD area measured from the right edge, in fractions of the frame's height.</summary>
    public static Rect LineRect(HudWeaponArea area, int width, int height)
    {
        // The left edge sits Left×height in from the right and is clamped at 0: 1920×1080 with
        // Left 0.5 gives 1920−540 = 1380.
        int left = Math.Max(0, width - (int)(height * area.Left));
        int right = width - (int)(height * area.Right);
        return new Rect(left, (int)(height * area.Y0), right - left, (int)(height * (area.Y1 - area.Y0)));
    }

    static Mat Enlarge(Mat line, int height)
    {
        var big = new Mat();
        // The scale is 4320/height within 1.5–6: 1080 rows give 4, 2160 give 2, 480 clamp to 6.
        double scale = TextScale(height);
        Cv2.Resize(line, big, new Size((int)(line.Width * scale), (int)(line.Height * scale)), 0, 0, InterpolationFlags.Cubic);
        return big;
    }

    /// <summary>The weapon's line from a cropped <i>gray</i> strip (see <see cref="Crop"/>), enlarged
    /// for the engine. Empty if nothing readable was there.</summary>
    public static string ReadLine(Mat line, int height)
    {
        if (!Available) return "";
        try
        {
            using var big = Enlarge(line, height);
            return Parse(ReadText(big));
        }
        catch (Exception ex)
        {
            Log.Warn($"weapon read failed: {ex.Message}");
            return "";
        }
    }

    public static string ReadText(Mat crop) =>
        string.Join(" ", ReadLines(crop).Select(l => l.Text));

    /// <summary>The engine's answer as <i>lines</i>, over the grayscale crop. None when there is
    /// no engine.</summary>
    public static IReadOnlyList<OcrLine> ReadLines(Mat gray)
    {
        var engine = Engine.Value;
        return engine is null ? [] : ReadLines(gray, engine);
    }

    /// <summary>The same, on an engine the caller has made.</summary>
    public static IReadOnlyList<OcrLine> ReadLines(Mat gray, OcrEngine engine)
    {
        int w = gray.Width, h = gray.Height;
        // Gray8 is one byte per pixel, so the Mat has to be single-channel 8-bit for w*h bytes to
        // be the whole image.
        byte[] pix = new byte[w * h];
        if (gray.IsContinuous())
        {
            Marshal.Copy(gray.Data, pix, 0, pix.Length);
        }
        else
        {
            // A sub-region Mat has rows spaced by the parent's stride; its clone is contiguous, so
            // the flat copy reads the rows in order.
            using var cont = gray.Clone();
            Marshal.Copy(cont.Data, pix, 0, pix.Length);
        }
        using var bmp = SoftwareBitmap.CreateCopyFromBuffer(pix.AsBuffer(),
            BitmapPixelFormat.Gray8, w, h);
        // This blocks until recognition finishes, because every caller here is synchronous.
        var result = engine.RecognizeAsync(bmp).AsTask().GetAwaiter().GetResult();
        return result.Lines;
    }

    /// <summary>A weapon line is a name, a '/', then the attachments: the part after the slash has
    /// to hold "SN", another slash or a digit, and the name has to look like one.</summary>
    public static string Parse(string text)
    {
        string t = text.Trim();
        int slash = t.IndexOf('/');
        // With no slash, or a slash at the very start, there is no name before it.
        if (slash <= 0) return "";
        string rest = t[(slash + 1)..];
        // A '/' only counts when the text after it holds "SN", another slash or a digit.
        if (!rest.Contains("SN") && rest.Count(ch => ch == '/') == 0 && !Regex.IsMatch(rest, @"\d")) return "";
        // Runs of whitespace collapse to one space, and stray dots, dashes and underscores are
        // trimmed from the ends.
        string prefix = Regex.Replace(t[..slash], @"\s+", " ").Trim(' ', '.', '-', '_');
        // The shape is a capital or digit, then 1–23 capitals, digits, spaces, dots or hyphens;
        // lowercase fails.
        return !NameShape().IsMatch(prefix) ? "" : Snap(prefix);
    }

    /// <summary>Comparable as read: glyph confusions are why these differ from the name at all
    /// (capital I/L read as "1", capital O vs zero) and spacing isn't dependable.
    /// Digits are kept — a name is full of them (AK74, KH-2002, T-21).</summary>
    static string Key(string s) =>
        new(s.ToUpperInvariant().Where(char.IsLetterOrDigit)
            .Select(c => c is 'I' or 'L' ? '1' : c == 'O' ? '0' : c).ToArray());

    /// <summary>Matched against the weapons we know, in case the read wandered. Every prefix of
    /// the read, longest first, not just the whole thing: text read on after the gun's name would
    /// never match.</summary>
    public static string Snap(string read)
    {
        var words = read.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Longer prefixes go first, so "Mosin Nagant" is tried before "Mosin".
        for (int n = words.Length; n >= 1; n--)
        {
            string hit = SnapOne(string.Join(' ', words.Take(n)));
            if (!string.IsNullOrEmpty(hit)) return hit;
        }
        return "";
    }

    static string SnapOne(string read)
    {
        string k = Key(read);
        // A key under two characters is too short to tell weapons apart.
        if (k.Length < 2) return "";
        // The best and, by enough of a gap to trust, a winner. A read that's equally close
        // to two different weapons is no read.
        var ranked = KnownKeys.Select(n => (name: n.Name, d: Distance(k, n.Key), len: n.Key.Length)).OrderBy(x => x.d).ToList();
        var (name, d, len) = ranked[0];
        // Keys of up to 3 characters must match exactly, up to 8 allow one edit, longer allow two:
        // "AK74" allows 1, "M4" none.
        int allowed = len <= 3 ? 0 : len <= 8 ? 1 : 2;
        // A runner-up at the same distance makes the read ambiguous, so it gives no name.
        return d <= allowed && (ranked.Count == 1 || ranked[1].d > d) ? name : "";
    }

    /// <summary>Edit distance between two keys.</summary>
    static int Distance(string a, string b)
    {
        // Only two rows of the edit table are kept; they swap after each row, so the finished row
        // ends up in prev.
        var prev = new int[b.Length + 1];
        var cur = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) prev[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            cur[0] = i;
            for (int j = 1; j <= b.Length; j++)
                cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1),
                    prev[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            (prev, cur) = (cur, prev);
        }
        return prev[b.Length];
    }

    [GeneratedRegex(@"^[A-Z0-9][A-Z0-9 .\-]{1,23}$", RegexOptions.CultureInvariant)]
    private static partial Regex NameShape();

    /// <summary>
    /// GroupBy keeps first-seen order and the sort is stable, so a tie goes to the name read
    /// earliest.
    /// </summary>
    public static string Vote(IEnumerable<string> reads) => Main(reads);

    /// <summary>The weapon's name off a full gray frame; empty if nothing readable was there.</summary>
    public static string Read(Mat fullGray, HudWeaponArea area)
    {
        if (!Available || area is null) return "";
        try
        {
            using var crop = Crop(fullGray, area);
            return Parse(ReadText(crop));
        }
        catch (Exception ex)   // never let detection fail because of the bonus read
        {
            Log.Warn($"weapon read failed: {ex.Message}");
            return "";
        }
    }

    /// <summary>The same, on the frame of a video at a given time.</summary>
    public static string ReadFile(Settings s, string video, double t, HudWeaponArea area)
    {
        if (!Available || area is null) return "";
        // Negative times are clamped to the start of the video.
        byte[]? image = Ff.FrameAt(s.Ffmpeg, video, Math.Max(0, t));
        if (image is null) return "";
        using var frame = Cv2.ImDecode(image, ImreadModes.Grayscale);
        return frame.Empty() ? "" : Read(frame, area);
    }

    /// <summary>One hit per kill: the kill feed's row when one reads, else a vote over the weapon
    /// in hand a few moments after the kill.</summary>
    public static List<KillHit> ReadKills(Settings s, DetectionProfile profile, string video,
        IEnumerable<double> killTimes, int reads = 3)
    {
        var hits = new List<KillHit>();
        foreach (double k in killTimes)
        {
            KillFeed.Row? row = null;
            var spec = profile.KillFeed;
            if (spec is not null)
            {
                foreach (double after in KillFeed.ReadAfter)
                {
                    byte[]? image = Ff.FrameAt(s.Ffmpeg, video, k + after);
                    if (image is null) continue;
                    using var frame = Cv2.ImDecode(image, ImreadModes.Grayscale);
                    // The first frame that yields a feed row ends the scan.
                    if (!frame.Empty() && (row = KillFeed.Read(frame, spec, null)) is not null) break;
                }
            }
            // The lambda runs only when the feed gave no weapon, so these frames are decoded only
            // then.
            hits.Add(Combine(row, () => Vote(ReadAfter.Take(reads)
                .Select(d => ReadFile(s, video, k + d, profile.HudWeapon)))));
        }
        return hits;
    }

    public static KillHit Combine(KillFeed.Row? feed, Func<string> inHand)
    {
        // Without a feed row, modifiers are empty and meters is 0.
        string? named = feed?.Weapon;
        return new KillHit(!string.IsNullOrEmpty(named) ? named : inHand(),
            feed?.Modifiers ?? new List<string>(), feed?.Meters ?? 0);
    }

    /// <summary>The most frequent non-empty name; empty if there is none.</summary>
    public static string Main(IEnumerable<string> weapons) =>
        weapons.Where(w => w.Length > 0)
            .GroupBy(w => w)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .FirstOrDefault() ?? "";

    public static readonly string[] Known =
    [
        "9K333 Verba", "A-91", "AK74", "AMP-9", "AMR 50", "BMR-308", "Bushmaster M17S", "Compound Bow",
        "Deagle", "Evo-3 Ultra", "FAL", "Galil", "GGX 17", "GGX 18", "Judge", "KH-2002", "M14", "M1911",
        "M249 SAW", "M4", "M500", "MAAWS", "MGL-40", "MK22", "Mosin Nagant", "MP43", "MP5", "PKM",
        "PP-19 Bizon", "PP-19 Vityaz", "RPG-7", "Scout Rifle TD", "SKS", "Super-45", "SV98", "SVD", "T-21",
        "TCX-SPR", "Remote Detonator", "Explosive Vest Trigger", "C4 Charge", "Claymore", "AT Mine",
        "Improvised Explosive Device", "M67 Frag Grenade", "Halligan Bar", "Large Hammer", "Medium Hammer",
        "Small Hammer",
    ];

    static readonly (string Key, string Name)[] KnownKeys = Known.Select(n => (Key(n), n)).ToArray();

    /// <summary>
    /// These are seconds after a kill; asking for more than three reads still yields only these
    /// three.
    /// </summary>
    public static readonly double[] ReadAfter = [0.3, 0.6, 0.9];
}
