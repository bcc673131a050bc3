using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenCvSharp;

namespace BriteRia.Clips.Core;

public sealed class Detector
{
    private const double Candidate = 0.5;
    private const double TypicalRel = 1.5;
    private const double MinRel = 0.95;
    private const int SweepEveryUnconfirmed = 5;
    private const int SweepEveryConfirmed = 15;
    private const int Burst = 8;
    /// <summary>The coarse sweep ladder: 0.60..2.20 in 0.10 steps.</summary>
    public static readonly double[] CoarseScales =
        Enumerable.Range(0, 17).Select(i => Math.Round(0.6 + 0.1 * i, 2)).ToArray();

    private readonly List<Mat> _templates;
    private readonly double _threshold;
    private readonly double _minScale;
    /// <summary>Set when the scale votes converge; handed out once by <see cref="TakeLearned"/>.</summary>
    private double? _learned;
    /// <summary>
    /// Clearing on read reports each convergence once.
    /// </summary>
    public double? TakeLearned()
    {
        double? v = _learned;
        _learned = null;
        return v;
    }

    public double Scale { get; private set; }
    public bool Confirmed { get; private set; }

    private readonly Dictionary<double, List<(Mat, double, double)>> _cache = new();

    public Detector(List<Mat> templates, double threshold, int screenHeight, int refHeight, double? knownScale)
    {
        _templates = templates;
        _threshold = threshold;
        // For example, screen 1440 and ref 1080 give proj 1.333, a minimum of 1.27 and a default
        // of 2.0.
        double proj = refHeight > 0 ? (double)screenHeight / refHeight : 1.0;
        // Smallest scale a template may take on this screen.
        _minScale = Math.Round(MinRel * proj, 2);
        // A known scale under the minimum is dropped, so the detector starts at the default and
        // unconfirmed.
        if (knownScale is { } k && k < _minScale) knownScale = null;
        Scale = knownScale ?? Math.Round(TypicalRel * proj, 2);
        Confirmed = knownScale is not null;
    }

    public static Mat LoadTemplate(string path)
    {
        Mat img = Cv2.ImDecode(File.ReadAllBytes(path), ImreadModes.Grayscale);
        return img.Empty() ? throw new InvalidDataException(Loc.T("error.template_failed", path)) : img;
    }

    /// <summary>Soft mask of the bright pixels: gray 150..220 ramps to 0..1, blurred. Result is CV_32F.</summary>
    public static Mat BrightMask(Mat gray)
    {
        var f = new Mat();
        // Maps gray g to (g − 150)/70, so 150 gives 0, 185 gives 0.5 and 220 gives 1.
        gray.ConvertTo(f, MatType.CV_32F, 1.0 / 70, -150.0 / 70);
        Cv2.Threshold(f, f, 1, 1, ThresholdTypes.Trunc); // saturate at 1
        Cv2.Threshold(f, f, 0, 0, ThresholdTypes.Tozero); // gray <= 150 -> 0
        var m = new Mat();
        Cv2.GaussianBlur(f, m, new Size(3, 3), 0);
        f.Dispose();
        return m;
    }

    public static (int X, int Y, int W, int H) RoiRect(IList<double> roi, int w, int h)
    {
        // ROI values are fractions of the frame width and height, and each side is at least 8
        // pixels.
        int x = (int)(roi[0] * w), y = (int)(roi[1] * h);
        return (x, y, Math.Max(8, (int)(roi[2] * w)), Math.Max(8, (int)(roi[3] * h)));
    }

    private List<(Mat T, double M, double S)> Masks(double s)
    {
        if (_cache.TryGetValue(s, out List<(Mat, double, double)>? hit)) return hit;
        var list = new List<(Mat, double, double)>();
        foreach (Mat t in _templates)
        {
            // Each side is at least 5 pixels. Area resampling is used for shrinking and cubic for
            // enlarging.
            var size = new Size(Math.Max(5, (int)Math.Round(t.Cols * s)), Math.Max(5, (int)Math.Round(t.Rows * s)));
            using var r = new Mat();
            Cv2.Resize(t, r, size, interpolation: s < 1 ? InterpolationFlags.Area : InterpolationFlags.Cubic);
            Mat m = BrightMask(r);
            Cv2.MeanStdDev(m, out Scalar mean, out Scalar sd);
            list.Add((m, mean.Val0, sd.Val0));
        }
        _cache[s] = list;
        return list;
    }

    private void Integrate(Mat mask)
    {
        // The integrals are reused while successive calls share a mask object.
        if (ReferenceEquals(_integSrc, mask)) return;
        _sum?.Dispose();
        _sqsum?.Dispose();
        _sum = new Mat();
        _sqsum = new Mat();
        Cv2.Integral(mask, _sum, _sqsum);
        _integSrc = mask;
    }

    /// <summary>
    /// All candidate hits (after local-maximum and overlap suppression) at one scale, plus the peak score.
    /// <paramref name="peakOnly"/>: skip the hit extraction and return only the peak.
    /// </summary>
    private (List<Hit> Hits, double Peak) Match(Mat mask, double s, bool peakOnly = false)
    {
        var hits = new List<Hit>();
        double peak = 0;
        Integrate(mask);
        // The integrals of a CV_32F mask are CV_64F, so the byte step is divided by 8 to get
        // elements per row.
        int sw = (int)(_sum!.Step() / 8), cw = (int)(_sqsum!.Step() / 8);
        unsafe
        {
            double* sd = (double*)_sum.DataPointer, sq = (double*)_sqsum.DataPointer;
            foreach ((Mat tMask, double mTmpl, double stdTmpl) in Masks(s))
            {
                int th = tMask.Rows, tw = tMask.Cols;
                // Skip templates larger than the mask and near-flat templates, for which the
                // normalised score is undefined.
                if (mask.Rows < th || mask.Cols < tw || stdTmpl < 0.001) continue;
                using var res = new Mat();
                Cv2.MatchTemplate(mask, tMask, res, TemplateMatchModes.CCoeffNormed);
                int resRows = res.Rows, resCols = res.Cols, stepR = (int)(res.Step() / 4);
                float* pr = (float*)res.DataPointer;
                // Window vs template spread and mean: reject windows whose contrast or brightness
                // differs too much from the template's.
                double pixN = th * tw;
                bool any = false;
                for (int y = 0; y < resRows; y++)
                {
                    float* rowp = pr + (long)y * stepR;
                    for (int x = 0; x < resCols; x++)
                    {
                        float sc = rowp[x];
                        // Rejected and non-finite scores are zeroed in place so they neither
                        // become local maxima nor raise their neighbours in the dilation below.
                        if (float.IsFinite(sc) == false) { rowp[x] = 0; continue; }
                        if (sc <= Candidate) continue;
                        // Window sum from the integral images. The integral is one row and one
                        // column larger than the mask, so the corners (y+th, x+tw) stay in range
                        // for every result cell.
                        double wsum = sd[(y + th) * sw + (x + tw)] - sd[y * sw + (x + tw)] - sd[(y + th) * sw + x] + sd[y * sw + x];
                        double wsq = sq[(y + th) * cw + (x + tw)] - sq[y * cw + (x + tw)] - sq[(y + th) * cw + x] + sq[y * cw + x];
                        double wmean = wsum / pixN;
                        if (Math.Sqrt(Math.Max(wsq / pixN - wmean * wmean, 0)) < stdTmpl * 0.6
                            || Math.Abs(wmean - mTmpl) > 0.25) { rowp[x] = 0; continue; }
                        // Peak is not reset per template, so it holds the best score over all
                        // templates at this scale. Once any template clears the threshold, later
                        // templates also go on to hit extraction.
                        if (any == false || sc > peak) peak = Math.Max(peak, sc);
                        any = true;
                    }
                }
                if (peakOnly || peak < _threshold) continue;
                // Local maxima: scores that equal their dilated neighbourhood.
                using var nms = new Mat();
                // A score is a local maximum when it equals the maximum over a window half the
                // template size (at least 3). Equal neighbours each yield a hit, and Nms merges
                // them.
                using var ker = new Mat(Math.Max(3, th / 2), Math.Max(3, tw / 2), MatType.CV_8U, Scalar.All(1));
                Cv2.Dilate(res, nms, ker);
                float* pn = (float*)nms.DataPointer;
                int stepN = (int)(nms.Step() / 4);
                for (int y = 0; y < resRows; y++)
                    for (int x = 0; x < resCols; x++)
                    {
                        float sc = *(pr + (long)y * stepR + x);
                        if (sc < _threshold || sc < *(pn + (long)y * stepN + x)) continue;
                        hits.Add(new Hit(x, y, tw, th, sc));
                    }
            }
        }
        return (Nms(hits), peak);
    }

    public Detection Detect(Mat roiGray)
    {
        _frame++;
        using Mat mask = BrightMask(roiGray);
        Cv2.MinMaxLoc(mask, out _, out double maskPeak);
        // Nothing bright enough in the frame: no match at any size, skip the template pass.
        if (maskPeak < 0.5) { _streak = 0; return new Detection(0, 0, new List<Hit>(), Scale); }
        (List<Hit> found, double best) = Match(mask, Scale);

        found = Verify(roiGray, found);
        double scale = Scale;
        int sweepEvery = Confirmed ? SweepEveryConfirmed : SweepEveryUnconfirmed;
        // _frame is incremented first, so periodic sweeps run on frames 1, 1+every, and so on.
        // After any hit, each of the next 8 empty frames sweeps.
        if (found.Count == 0 && (_burst > 0 || _frame % sweepEvery == 1))
        {
            (double s, List<Hit> sh, double b) = Sweep(roiGray, mask);
            if (sh.Count > 0) { scale = s; best = b; found = sh; }
        }
        _burst = found.Count > 0 ? Burst : Math.Max(0, _burst - 1);
        Vote(found.Count > 0 ? scale : 0);
        _integSrc = null; // the mask leaves with the frame
        return new Detection(found.Count, best, found, scale);
    }

    private void Vote(double s)
    {
        if (s == 0) { _streak = 0; return; }
        // The 0.051 tolerance counts adjacent 0.05 rungs as agreeing: 1.50 then 1.55 extends the
        // streak, while 1.50 then 1.60 restarts it. Agreement is measured against the streak's
        // first scale.
        if (_streak > 0 && Math.Abs(s - _streakScale) <= 0.051) _streak++;
        else { _streakScale = s; _streak = 1; }
        // Three agreeing frames adopt the scale. A confirmed scale moves only when the new one
        // differs by more than the tolerance.
        if (_streak >= 3 && (!Confirmed || Math.Abs(s - Scale) > 0.051))
        { Scale = s; Confirmed = true; _learned = s; }
    }

    private double _streakScale;
    private Mat? _sum, _sqsum, _integSrc;
    private int _frame, _burst, _streak;

    /// <returns>(Scale, found, Best) of the sweep peak; empty list if nothing cleared the bar.</returns>
    private (double Scale, List<Hit> Found, double Best) Sweep(Mat gray, Mat mask)
    {
        // Half-size copy of the mask for the larger rungs.
        using var half = new Mat();
        Cv2.Resize(mask, half, default, 0.5, 0.5, InterpolationFlags.Area);
        // Rank the coarse rungs by peak only; rungs from 1.2 up match on the half-size mask at
        // half the scale. Then descend around the top two rungs in 0.05 steps and keep the best
        // verified result.
        var ranking = new List<(double Peak, double S)>();
        foreach (double s in CoarseScales)
        {
            if (s < _minScale - 0.05) continue;
            // From 1.2 up, matching at s/2 on the half-size mask stands in for s on the full mask,
            // so 1.6 runs as 0.8. Rounding keeps the cache keys few.
            double peak = s >= 1.2
                ? Match(half, Math.Round(s / 2, 3), peakOnly: true).Peak
                : Match(mask, s, peakOnly: true).Peak;
            ranking.Add((peak, s));
        }
        // Ties prefer the larger scale.
        ranking = ranking.OrderByDescending(r => r.Peak).ThenByDescending(r => r.S).ToList();
        var result = (0.0, new List<Hit>(), 0.0);
        // Coarse peaks may sit up to 0.15 below the threshold. The ranking is empty when every
        // rung lies under the minimum scale.
        if (ranking.Count == 0 || ranking[0].Peak < _threshold - 0.15) return result;
        foreach ((double _, double s) in ranking.Take(2))
        {
            foreach (double k in new[] { Math.Round(s - 0.05, 2), s, Math.Round(s + 0.05, 2) })
            {
                if (k < _minScale) continue;
                (List<Hit> found, double b) = Match(mask, k);
                found = Verify(gray, found);
                // A refined scale wins only if its hits survive verification and its score beats
                // the best so far. If none does, scale 0 comes back with an empty list.
                if (found.Count > 0 && b > result.Item3) result = (k, found, b);
            }
        }
        return result;
    }

    /// <summary>
    /// Keep the hits in the strongest hit's row only when at least three bar-sized bright
    /// components sit at one height 1.2 h .. 3.0 h below it, centred on that row.
    /// </summary>
    public static List<Hit> Verify(Mat gray, List<Hit> hits)
    {
        if (hits.Count == 0) return new List<Hit>();
        Hit top = hits[0];
        foreach (Hit h in hits) if (h.Score > top.Score) top = h;
        double H = top.H;
        List<Hit> row = hits.Where(h => Math.Abs(h.Y - top.Y) <= 0.35 * H).ToList();  // the hit row
        double cx = (row.Min(h => h.X) + row.Max(h => h.X + h.W)) / 2.0;   // the row's centre
        // Band: 1.2 h .. 3.0 h below the anchor, and the row's centre ±4.5 h.
        int r0 = (int)(top.Y + 1.2 * H), r1 = (int)(top.Y + 3.0 * H);
        int c0 = (int)(cx - 4.5 * H), c1 = (int)(cx + 4.5 * H);
        int br0 = Math.Clamp(Math.Max(0, r0), 0, gray.Rows), br1 = Math.Clamp(Math.Max(0, r1), 0, gray.Rows);
        int bc0 = Math.Clamp(Math.Max(0, c0), 0, gray.Cols), bc1 = Math.Clamp(Math.Max(0, c1), 0, gray.Cols);
        // Reject when the clipped band is less than one hit height tall, as for a hit near the
        // bottom edge.
        if (br1 <= br0 || bc1 <= bc0 || br1 - br0 < H) return new List<Hit>();
        using var roi = new Mat(gray, new Rect(bc0, br0, bc1 - bc0, br1 - br0));
        using var binary = new Mat();
        Cv2.Threshold(roi, binary, 175, 1, ThresholdTypes.Binary);
        using var labels = new Mat();
        using var stats = new Mat();
        using var cents = new Mat();
        int n = Cv2.ConnectedComponentsWithStats(binary, labels, stats, cents);
        // Bar-sized components: height 0.45..1.05 h, width <= 0.75 h, area >= 0.08 h².
        var hs = new List<(double Cx, double Cy)>();
        // Label 0 is the background. Stats columns 2, 3 and 4 are width, height and area.
        for (int id = 1; id < n; id++)
        {
            int w = stats.At<int>(id, 2), ht = stats.At<int>(id, 3), a = stats.At<int>(id, 4);
            // For H = 20: height 9..21, width at most 15, area at least 32.
            if (ht < 0.45 * H || ht > 1.05 * H || w > 0.75 * H || a < 0.08 * H * H) continue;
            hs.Add((cents.At<double>(id, 0), cents.At<double>(id, 1)));
        }
        if (hs.Count < 3) return new List<Hit>();
        // Cluster the components around their median centroid height.
        double[] ys = hs.Select(g => g.Cy).OrderBy(v => v).ToArray();
        double med = ys.Length % 2 == 1 ? ys[ys.Length / 2] : (ys[ys.Length / 2 - 1] + ys[ys.Length / 2]) / 2;
        List<(double Cx, double Cy)> cl = hs.Where(g => Math.Abs(g.Cy - med) <= 0.2 * H).ToList();
        if (cl.Count < 3) return new List<Hit>();
        double meanX = cl.Average(g => g.Cx);
        // Centroids are band-relative, so the band's left edge is added before comparing with the
        // row centre.
        if (Math.Abs(meanX + Math.Max(0, c0) - cx) > 1.8 * H) return new List<Hit>();
        return row.OrderBy(h => h.X).ToList();
    }

    /// <summary>Drop hits that land on top of a stronger one (match windows aren't boxes).</summary>
    private static List<Hit> Nms(List<Hit> hits)
    {
        var kept = new List<Hit>();
        foreach (Hit h in hits.OrderByDescending(h => h.Score))
            if (kept.All(k => Math.Abs(h.X - k.X) > k.W * 0.6 || Math.Abs(h.Y - k.Y) > k.H * 0.6))
                kept.Add(h);
        return kept;
    }
}
