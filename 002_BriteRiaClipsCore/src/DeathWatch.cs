using OpenCvSharp;

namespace BriteRia.Clips.Core;

/// <summary>Looks for a stage's templates in its screen area, matching at half scale.</summary>
public sealed class GrayWatch : IDisposable
{
    private const double Half = 0.5;   // templates and area are matched at half scale

    private readonly double _threshold;
    private readonly List<Mat> _templates = [];

    /// <summary>The screen area this stage looks at, in frame pixels, converted the way <see cref="IconWatch"/> reads it.</summary>
    public Rect Area { get; }

    /// <summary>The stage's hold frames, at least one: how many frames in a row the stage has to be seen.</summary>
    public int Frames { get; }

    public GrayWatch(DetectionStage stage, int refHeight, int width, int height)
    {
        Area = IconWatch.AreaOf(stage.Roi, width, height);
        _threshold = stage.Threshold;
        Frames = Math.Max(1, stage.Frames);
        foreach (var t in stage.Templates)
        {
            // Templates are sized for a half-height frame so they meet the half-scale area in
            // Score.
            var sized = IconWatch.Sized(t, refHeight, (int)Math.Round(height * Half));
            Cv2.MeanStdDev(sized, out _, out var std);
            // A standard deviation under one gray level counts as flat; templates that would not
            // fit the halved area are dropped.
            if (std.Val0 < 1.0 || sized.Rows > Area.Height * Half || sized.Cols > Area.Width * Half) { sized.Dispose(); continue; }
            _templates.Add(sized);
        }
    }

    public bool Usable => _templates.Count > 0;

    /// <summary>The best MatchTemplate peak over the templates on the <c>areaGray</c> given, at half scale.</summary>
    public double Score(Mat areaGray)
    {
        using var half = new Mat();
        Cv2.Resize(areaGray, half, default, Half, Half, InterpolationFlags.Area);
        var score = 0.0;
        foreach (var t in _templates)
        {
            // Rounding in the resize can leave the halved area smaller than the constructor
            // assumed; MatchTemplate needs the template to fit.
            if (t.Rows > half.Rows || t.Cols > half.Cols) continue;
            using var res = new Mat();
            Cv2.MatchTemplate(half, t, res, TemplateMatchModes.CCoeffNormed);
            Cv2.PatchNaNs(res);
            Cv2.MinMaxLoc(res, out _, out double best);
            if (best <= 1.0001) score = Math.Max(score, best);
        }
        return score;
    }

    /// <summary>Whether the stage is in a frame: the stage's area cropped and scored against its templates.</summary>
    public bool Seen(Mat full)
    {
        // Wraps the area of full without copying.
        using var area = new Mat(full, Area);
        return Score(area) >= _threshold;
    }

    public void Dispose()
    {
        foreach (var t in _templates) t.Dispose();
        _templates.Clear();
    }
}

/// <summary>
/// The deaths watch: an icon run opens a possible death, which the confirm stage then has to show for its frames
/// before it is reported. A hold stage seen on screen keeps the run open; a run with neither icon nor hold for
/// <see cref="ReleaseS"/> seconds is dropped. Without a confirm stage every icon run is reported as a death.
/// </summary>
/// <remarks>Fed full frames.</remarks>
public sealed class DeathWatch : IDisposable
{
    /// <summary>
    /// A new icon run that starts no more than this after the last hit, while a death is still open, does not reopen it.
    /// </summary>
    public const double ReanchorS = 12.0;

    /// <summary>An open run with no icon or hold sighting for this long is reported as dropped.</summary>
    public const double ReleaseS = 75.0;

    /// <summary>Which event the watch's report belongs to.</summary>
    public enum Kind
    {
        /// <summary>An icon run opened a possible death (only with a confirm stage).</summary>
        Opened,
        /// <summary>The open run expired without the confirm stage showing.</summary>
        Dropped,
        /// <summary>A confirmed death, or an icon run when there is no confirm stage; reported at the run's first icon hit.</summary>
        Death,
    }

    private readonly IconWatch _icon;
    private readonly GrayWatch? _confirm;
    private readonly GrayWatch? _hold;
    private readonly double _iconThreshold;
    private int _confirmSeen;
    private double? _open;
    private double _runGap;
    private bool _iconWas;
    private double _lastSeen = double.NegativeInfinity;

    public DeathWatch(DetectionEvent ev, int refHeight, int width, int height)
    {
        // With a confirm stage the icon watch reports every run (gap 0); repeats are then handled
        // by ReanchorS here.
        _icon = new IconWatch(ev, refHeight, width, height, ev.Confirm is null ? 45 : 0);
        _iconThreshold = ev.Threshold;
        if (ev.Confirm is { } confirm) _confirm = new GrayWatch(confirm, refHeight, width, height);
        // A hold stage only matters with a confirm stage.
        if (ev.Confirm is not null && ev.Hold is { } hold) _hold = new GrayWatch(hold, refHeight, width, height);
    }

    /// <summary>
    /// A missing stage counts as usable; a present one with no usable template makes the whole
    /// watch unusable.
    /// </summary>
    public bool Usable => _icon.Usable && (_confirm?.Usable ?? true) && (_hold?.Usable ?? true);

    public bool Confirmed => _confirm is not null;

    /// <summary>The first hit time of the run currently waiting for confirmation; null when none is open.</summary>
    public double? Open => _open;

    public (Kind kind, double t)? Feed(double t, Mat full)
    {
        bool hit;
        // Scored once here and handed to the icon watch as a decided hit, so the icon area is
        // matched once per frame.
        using (var area = new Mat(full, _icon.Area)) hit = _icon.Score(area) >= _iconThreshold;
        var first = _icon.Feed(t, hit);
        if (_confirm is null) return first is { } at ? (Kind.Death, at) : null;

        if (hit)
        {
            // Gap from the last icon or hold sighting to this run's first hit; the first run sees
            // +infinity.
            if (!_iconWas) _runGap = t - _lastSeen;
            _iconWas = true;
            _lastSeen = t;
            // The confirm stage is counted only on frames without the icon.
            _confirmSeen = 0;
            // An icon run starting within ReanchorS of the last sighting keeps the open death and
            // its time; a later one replaces it with its own start, and the replaced one gets no
            // Dropped report.
            if (first is not { } start || (_open is not null && _runGap <= ReanchorS)) return null;
            _open = start;
            return (Kind.Opened, start);
        }

        _iconWas = false;
        // Nothing open: neither stage is scored.
        if (_open is not { } opened) return null;
        // The hold stage is checked first; while it shows, confirm frames do not count and the
        // release timer restarts.
        if (_hold?.Seen(full) ?? false)
        {
            _lastSeen = t;
            _confirmSeen = 0;
            return null;
        }
        _confirmSeen = _confirm.Seen(full) ? _confirmSeen + 1 : 0;
        // The death is reported at the run's first icon hit, not when the confirm screen appears.
        if (_confirmSeen >= _confirm.Frames)
        {
            _open = null;
            return (Kind.Death, opened);
        }
        // E.g. last sighting at 100 s: the run is dropped on the first frame after 175 s.
        if (t - _lastSeen > ReleaseS)
        {
            _open = null;
            return (Kind.Dropped, opened);
        }
        return null;
    }

    public void Dispose()
    {
        _icon.Dispose();
        _confirm?.Dispose();
        _hold?.Dispose();
    }
}
