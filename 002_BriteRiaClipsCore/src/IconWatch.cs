using OpenCvSharp;

namespace BriteRia.Clips.Core;

/// <summary>
/// Turns per-frame icon hits into runs: a run is reported once, at its first hit's time, after
/// ConfirmFrames hits in a row and only if that time is at least minGapS after the last report.
/// </summary>
public sealed class IconWatch : IDisposable
{
    private readonly int _confirm;
    private readonly double _minGapS;
    private readonly double _threshold;
    private int _seen;
    private int _gone;
    private double _firstT;
    private bool _active;
    private double _lastReport = double.NegativeInfinity;
    private readonly List<(Mat tmpl, double std)> _masks = [];

    /// <summary>The event's region of interest in the frames this watch is fed, clipped to the frame.</summary>
    public Rect Area { get; }

    public IconWatch(DetectionEvent ev, int refHeight, int width, int height, double minGapS = 45.0)
    {
        _minGapS = minGapS;
        Area = AreaOf(ev.Roi, width, height);
        _threshold = ev.Threshold;
        // A ConfirmFrames of zero or less acts as one.
        _confirm = Math.Max(1, ev.ConfirmFrames);
        foreach (var t in ev.Templates)
        {
            using var sized = Sized(t, refHeight, height);
            var mask = Detector.BrightMask(sized);
            Cv2.MeanStdDev(mask, out _, out var std);
            // A flat mask gives no usable CCoeffNormed peak, and MatchTemplate needs the template
            // to fit inside the area, so both are dropped.
            if (std.Val0 < 0.001 || mask.Rows > Area.Height || mask.Cols > Area.Width) { mask.Dispose(); continue; }
            _masks.Add((mask, std.Val0));
        }
    }

    /// <summary>A region of interest in frame pixels, clipped to the frame.</summary>
    internal static Rect AreaOf(IList<double> roi, int width, int height)
    {
        var (x, y, w, h) = Detector.RoiRect(roi, width, height);
        // Only width and height are clipped: x=1800, w=200 in a 1920-wide frame gives w=120.
        return new Rect(x, y, Math.Min(w, width - x), Math.Min(h, height - y));
    }

    /// <summary>The template resampled to this run's screen height.</summary>
    internal static Mat Sized(Mat t, int refHeight, int height)
    {
        // E.g. refHeight 1440, height 1080: scale 0.75, and a 40x40 template becomes 30x30; no
        // side goes below 5 px.
        var scale = refHeight > 0 ? height / (double)refHeight : 1.0;
        var size = new Size(Math.Max(5, (int)Math.Round(t.Cols * scale)), Math.Max(5, (int)Math.Round(t.Rows * scale)));
        var sized = new Mat();
        Cv2.Resize(t, sized, size, 0, 0, scale < 1 ? InterpolationFlags.Area : InterpolationFlags.Cubic);
        return sized;
    }

    public bool Usable => _masks.Count > 0;

    /// <summary>The best template match on the bright mask of the watch region; 0 when nothing bright is there.</summary>
    public double Score(Mat areaGray)
    {
        using var bright = Detector.BrightMask(areaGray);
        Cv2.MinMaxLoc(bright, out _, out double maxB);
        // Nothing in the bright mask reaches 0.5, so the area scores 0 without matching.
        if (maxB < 0.5) return 0;
        var score = 0.0;
        foreach (var (tmpl, _) in _masks)
        {
            using var res = new Mat();
            Cv2.MatchTemplate(bright, tmpl, res, TemplateMatchModes.CCoeffNormed);
            // Flat windows give NaN; patched to 0 so they cannot win.
            Cv2.PatchNaNs(res);
            Cv2.MinMaxLoc(res, out _, out double best);
            // Peaks beyond 1 plus rounding slack are not taken as matches.
            if (best <= 1.0001) score = Math.Max(score, best);
        }
        return score;
    }

    /// <summary>The time of a run's first hit, returned once per run of hits and only if the watch was silent for a while; null otherwise.</summary>
    public double? Feed(double t, Mat areaGray) => Feed(t, Score(areaGray) >= _threshold);

    /// <summary>
    /// The same for a frame whose hit was already decided by the caller.
    /// </summary>
    public double? Feed(double t, bool on)
    {
        if (!on)
        {
            _seen = 0;
            if (++_gone >= GoneChecks) _active = false;   // three calls in a row: the run is over, the next hit announces again
            return null;
        }
        _gone = 0;
        if (_seen++ == 0) _firstT = t;
        // With _confirm 3 and hits at 10, 10.5 and 11 s, the third call settles the run and 10 is
        // the value reported.
        if (_active || _seen < _confirm) return null;
        _active = true;
        // A run refused here still sets _active, so it is not reported later in its run;
        // _lastReport keeps the previous time.
        if (_firstT - _lastReport < _minGapS) return null;
        _lastReport = _firstT;
        return _firstT;
    }

    public void Dispose()
    {
        foreach (var (tmpl, _) in _masks) tmpl.Dispose();
        _masks.Clear();
    }

    /// <summary>How many consecutive misses end a run.</summary>
    private const int GoneChecks = 3;
}
