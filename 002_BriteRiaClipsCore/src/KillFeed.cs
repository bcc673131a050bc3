using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using OpenCvSharp;

namespace BriteRia.Clips.Core;

/// Reads the victim line(s) of the killfeed into a weapon plus optional
/// modifier pills (normally "HEADSHOT") and the range in meters — the part
/// OCR cannot read alone.
///
/// The icon is what identifies the weapon: it is matched as a mask, not by the
/// icon's pixels. Modifiers are matched in the text band after the weapon icon.
public static partial class KillFeed
{
    // An icon must be at least this sure before its position is learned.
    private const double LearnMin = 0.85;

    // Agreeing readings needed before SeenX sets OwnX for the first time.
    private const int FirstCluster = 3;

    // Agreeing readings needed before SeenX may move an OwnX already known.
    private const int ReplaceCluster = 5;

    // Seconds after a kill at which result frames are read.
    public static readonly double[] ReadAfter = [0.3, 0.7];

    // Our own row's recent X readings: the last 30 confident ones. Agreement
    // among them (the median of the largest cluster) sets OwnX.
    private static readonly List<double> SeenX = [];

    /// Our own row's X (px), learned from confident icon readings. Null until
    /// one is learned. Settable, for a replay that knows it.
    public static double? OwnX { get; set; }

    /// Raised whenever the learned OwnX is set or corrected.
    public static event Action<double>? OwnXLearned;

    /// The scale learned from a confident icon match; null until one is.
    private sealed record ScaleBox(double Value);
    private static volatile ScaleBox? _scale;

    // Adds a confident reading and moves OwnX to the median of the largest
    // agreeing cluster once that cluster is big enough.
    private static void Learn(double x, double tol)
    {
        // Compute which correction to commit inside the lock, but fire the event after: a
        // reentrant OwnXLearned handler (one that itself calls Learn) would otherwise run
        // while the lock is held.
        double? correction = null;
        lock (SeenX)
        {
            SeenX.Add(x);
            // Keeps a sliding window of 30, dropping the oldest reading.
            if (SeenX.Count > 30) SeenX.RemoveAt(0);
            // Each reading's cluster is every reading within tol of it. With at most 30 readings
            // this quadratic scan stays small. On a tie, MaxBy keeps the first largest cluster.
            var clusters = SeenX.Select(c => SeenX.Where(o => Math.Abs(o - c) <= tol).ToList());
            var best = clusters.MaxBy(l => l.Count)!;
            // For an even count this takes the upper middle value: with 4 values it takes index 2.
            var med = best.OrderBy(v => v).ElementAt(best.Count / 2);
            // When OwnX is unknown, 3 agreeing readings set it. Once known, it moves only when 5
            // agree and their median lies more than half the tolerance away. Smaller drift neither
            // reassigns OwnX nor raises OwnXLearned.
            if (OwnX is { } ox ? best.Count >= ReplaceCluster && Math.Abs(ox - med) > tol / 2 : best.Count >= FirstCluster)
                correction = med;
        }
        if (correction is { } c2)
        {
            // OwnX is set outside the lock, so the handler sees the new value.
            OwnX = c2;
            OwnXLearned?.Invoke(c2);
        }
    }

    // Decoded once per spec: one spec's icons are read every couple of frames.
    private static readonly ConditionalWeakTable<KillFeedSpec, List<Icon>> Decoded = [];

    // A spec's icons, decoded ONCE: the shape is the icon's alpha channel cropped
    // to its opaque area, the mask that alpha thresholded at 20 and dilated.
    private static List<Icon> IconsOf(KillFeedSpec spec) => Decoded.GetValue(spec, sp =>
    {
        var icons = new List<Icon>();
        foreach (var file in sp.Icons)
        {
            using var png = Cv2.ImDecode(file.Png, ImreadModes.Unchanged);
            // The shape is the alpha channel, so images without four channels are skipped.
            if (png.Empty() || png.Channels() != 4) continue;
            using var alpha = png.ExtractChannel(3);
            var box = Cv2.BoundingRect(alpha);
            if (box.Width < 4 || box.Height < 4) continue;
            var shape = new Mat(alpha, box).Clone();
            var mask = new Mat();
            Cv2.Threshold(shape, mask, 20, 255, ThresholdTypes.Binary);
            // Dilation widens the mask so the icon's soft edges take part in the match.
            Cv2.Dilate(mask, mask, null, iterations: 2);
            icons.Add(new Icon(file.Key, file.Name, shape, mask, file.Modifier));
        }
        return icons;
    });

    /// Which spec <see cref="IconPng"/> and <see cref="ModifierPng"/> read. Idempotent for the
    /// same spec, so switching back and forth does not discard more than a real change does.
    private static volatile KillFeedSpec? _current;

    /// Makes <paramref name="spec"/> current; a different spec drops the learned scale.
    public static void Use(KillFeedSpec spec)
    {
        // Re-using the same instance keeps the learned scale and raises no Changed event.
        if (ReferenceEquals(_current, spec)) return;
        _scale = null;
        _current = spec;
        Changed?.Invoke();
    }

    /// A Use that changed the spec — the learned scale is gone.
    public static event Action? Changed;

    /// The PNG for <paramref name="weapon"/> under the current spec.
    public static byte[]? IconPng(string weapon) =>
        _current?.Icons.FirstOrDefault(i => i.Modifier == null && i.Name == weapon)?.Png;

    /// The modifier icon's PNG under the current spec.
    public static byte[]? ModifierPng(string modifier) =>
        _current?.Icons.FirstOrDefault(i => i.Modifier == modifier)?.Png;

    /// Meters in a text, tolerating OCR misreads of the digits and of the "m". The bracket is
    /// taken only when the digits can't start there, so "150m" keeps its leading 1.
    [GeneratedRegex(@"(?<b>[\[\(\{Il1|])??\s*(?<d>[\dbOoSs]{1,4})\s*(?:m|rn|M|n|м)\b",
        RegexOptions.CultureInvariant)]
    private static partial Regex Distance();

    /// The spec's band of a frame, computed the way Read computes it: the spec
    /// holds fractions of the frame's height.
    public static Rect Area(KillFeedSpec spec, int width, int height) => new(0,
        (int)(height * spec.Y0),
        Math.Min(width, (int)(height * spec.Width)),
        (int)(height * (spec.Y1 - spec.Y0)));

    /// Null when no kill line is live; else a Row.
    public static Row? Read(Mat fullGray, KillFeedSpec spec, List<string>? diag = null)
    {
        if (spec is null) return null;
        using var roi = new Mat(fullGray, Area(spec, fullGray.Width, fullGray.Height));
        return ReadArea(roi, fullGray.Height, spec, diag);
    }

    public static Row? ReadArea(Mat roi, int h, KillFeedSpec spec, List<string>? diag = null)
    {
        if (!Weapons.Available) return null;
        var icons = IconsOf(spec);
        if (icons.Count == 0) return null;
        // res is frame height over reference height, for example 1440 / 1080 ≈ 1.33.
        var res = h / (double)spec.RefHeight;
        // The learned scale, once there is one; else every scale of the spec.
        var box = _scale;
        // The box is read once, so a Use that resets the scale mid-call cannot mix scales within
        // this read.
        var scales = box is null ? spec.Scales : [box.Value];
        var weapons = icons.Where(i => i.Modifier is null).ToList();
        if (weapons.Count == 0) return null;

        // Scan the victim's line(s): each row_pitch below the previous.
        for (var n = 0; n < spec.MaxRows; n++)
        {
            // wd is 1.25 row pitches in frame pixels and gy is this row's centre relative to the
            // area's top. With RowPitch 40 and res 1.5, wd is 75.
            int wd = (int)(spec.RowPitch * 1.25 * res), gy = (int)((spec.FirstRow - spec.Y0) * h + n * spec.RowPitch * res);
            var band = new Rect(0, Math.Max(0, gy - wd / 2), roi.Width, 0);
            band.Height = Math.Min(roi.Height - band.Y, wd);
            // A band clipped below half its height has run off the bottom of the area. Later rows
            // are lower still, so scanning stops.
            if (band.Height < wd / 2) break;
            using var bandMat = new Mat(roi, band);
            var (icon, (v, xAt, scale)) = weapons
                .Select(i => (i, m: Match(bandMat, i, res, scales)))
                .OrderByDescending(x => x.m.v)
                .First();
            if (v < 0.6) continue;
            var w = (int)Math.Round(icon.Shape.Width * scale * res);
            // The text starts at the icon's right edge.
            var textBand = new Rect(xAt + w, band.Y, 0, band.Height);
            // The text band is capped at 330 reference pixels, for example 495 px at res 1.5.
            textBand.Width = Math.Min(roi.Width - textBand.X, (int)(330 * res));
            if (textBand.Width < 20 || textBand.Height < 8) continue;

            using var text = new Mat(roi, textBand);
            using var up = new Mat();
            var tScale = Weapons.TextScale(h);
            Cv2.Resize(text, up, new OpenCvSharp.Size((int)(text.Width * tScale), (int)(text.Height * tScale)), 0, 0, InterpolationFlags.Cubic);
            // Top-hat, THEN threshold: bright strokes are kept against a variable background.
            using var kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new OpenCvSharp.Size(21, 21));
            using var topHat = new Mat();
            Cv2.MorphologyEx(up, topHat, MorphTypes.TopHat, kernel);
            using var bin = new Mat();
            Cv2.Threshold(topHat, bin, 0, 255, ThresholdTypes.Otsu | ThresholdTypes.BinaryInv);
            var txt = string.Join(" ", Weapons.ReadLines(bin).Select(l => l.Text));
            var dist = DistanceOf(txt);
            if (!dist.HasValue)
            {
                // This is the fallback when the top-hat pass yields no distance: a fixed cut on
                // the upscaled text.
                Cv2.Threshold(up, bin, 200, 255, ThresholdTypes.BinaryInv);  // bright text only
                var byBright = string.Join(" ", Weapons.ReadLines(bin).Select(l => l.Text));
                dist = DistanceOf(byBright);
                if (dist.HasValue) txt = byBright;
            }

            // The icon's centre: its left edge plus half its width.
            var xCenter = xAt + w / 2.0;
            // x is logged in reference-height pixels, matching OwnX.
            diag?.Add($"{icon.Key}@{v:F2} x={xCenter / res:F0}: {txt}");
            // diag has already recorded the line, so unreadable lines still show up in
            // diagnostics.
            if (!dist.HasValue) continue;    // icon-only line, or a line we cannot read

            if (v >= LearnMin)               // confident icon → calibrate scale and position
            {
                // Later reads try only this scale until Use switches to a different spec.
                _scale = new ScaleBox(scale);
                Learn(xCenter / res, spec.OwnXTolerance);
            }
            // Before OwnX is known, every row with a distance is accepted. Other rows' confident
            // readings also enter SeenX above, so the position seen most often wins the cluster.
            if (OwnX is { } ox && Math.Abs(xCenter / res - ox) > spec.OwnXTolerance) continue;  // not our row
            // Modifier icons sit at the start of the text band, in reading order.
            using var modBand = new Mat(roi, new Rect(textBand.X, textBand.Y, Math.Min(textBand.Width, (int)(160 * res)), textBand.Height));
            // Modifiers come out in left-to-right order. Distinct collapses one modifier matched
            // by several icons.
            var mods = icons.Where(i => i.Modifier is not null)
                .Select(i => (mod: i.Modifier!, m: Match(modBand, i, res, spec.ModifierScales)))
                .Where(x => x.m.v >= spec.ModifierMin)
                .OrderBy(x => x.m.xAt)
                .Select(x => x.mod)
                .Distinct()
                .ToList();

            // The row is still returned when the score falls between 0.6 and IconMin, but with an
            // empty weapon name.
            return new Row(v >= spec.IconMin ? icon.Name : "", icon.Key, v, mods, dist.Value, txt, xCenter / res);
        }
        return null;
    }

    private static int? DistanceOf(string text)
    {
        var m = Distance().Match(text);
        // Only the digit group is used; the optional bracket-like prefix is matched but dropped.
        return m.Success ? DigitsOf(m.Groups["d"].Value) : null;
    }
    private static int? DigitsOf(string s)
    {
        // No digit at all is no distance, not a misread one.
        if (!s.Any(char.IsDigit)) return null;
        // Maps letter misreads to digits: "2O" becomes 20 and "1b" becomes 16.
        var d = new string(s.Select(c => c switch { 'b' => '6', 'O' or 'o' => '0', 'S' or 's' => '5', _ => c }).ToArray());
        return int.TryParse(d, out var n) ? n : null;
    }

    /// Zeroes NaN and out-of-range correlation scores, which a flat region can produce.
    private static void Clean(Mat r)
    {
        Cv2.PatchNaNs(r, 0); // a flat template or region can come out 0/0
        using var inf = new Mat();
        using var tiny = new Mat();
        Cv2.Compare(r, 1.0001, inf, CmpTypes.GT);
        // Scores beyond ±1 are rounding or degenerate results and are zeroed.
        Cv2.Compare(r, -1.0001, tiny, CmpTypes.LT);
        Cv2.BitwiseOr(inf, tiny, inf);
        r.SetTo(0, inf);
    }

    // Best score over the scales, with the match's X and the scale that gave it.
    private static (double v, int xAt, double scale) Match(Mat band, Icon icon, double res, double[] scales)
    {
        // Scores start at 0, so a negative correlation never wins. If every scale is skipped, the
        // result is (0, 0, 0), which fails the 0.6 cut.
        double bestV = 0, bestScale = 0;
        int bestX = 0;
        foreach (var scale in scales)
        {
            double s = scale * res;
            int tw = (int)Math.Round(icon.Shape.Width * s), th = (int)Math.Round(icon.Shape.Height * s);
            // Templates under 6 px, or larger than the band, cannot be matched and are skipped.
            if (tw < 6 || th < 6 || tw > band.Width || th > band.Height) continue;
            var (shape, mask) = icon.Sized.GetOrAdd((tw, th), sz =>
            {
                var shape = new Mat();
                var mask = new Mat();
                Cv2.Resize(icon.Shape, shape, new OpenCvSharp.Size(sz.tw, sz.th), 0, 0, InterpolationFlags.Area);
                // Nearest interpolation keeps the resized mask binary.
                Cv2.Resize(icon.Mask, mask, new OpenCvSharp.Size(sz.tw, sz.th), 0, 0, InterpolationFlags.Nearest);
                return (shape, mask);
            });
            using var r = new Mat();
            Cv2.MatchTemplate(band, shape, r, TemplateMatchModes.CCoeffNormed, mask);
            Clean(r);
            Cv2.MinMaxLoc(r, out _, out double v, out _, out var at);
            if (v > bestV) { bestV = v; bestX = at.X; bestScale = scale; }
        }
        return (bestV, bestX, bestScale);
    }

    /// One kill line. "Weapon" is empty when the icon scored below
    /// <see cref="KillFeedSpec.IconMin"/>; <see cref="IconX"/> is the icon's centre,
    /// in reference-height pixels.
    public sealed record Row(string Weapon, string WeaponIcon, double WeaponScore, List<string> Modifiers, int Meters, string Text, double IconX);

    // An icon's shape and mask; Sized caches them per template size.
    private sealed record Icon(string Key, string Name, Mat Shape, Mat Mask, string? Modifier)
    {
        public System.Collections.Concurrent.ConcurrentDictionary<(int tw, int th), (Mat shape, Mat mask)> Sized { get; } = [];
    }
}
