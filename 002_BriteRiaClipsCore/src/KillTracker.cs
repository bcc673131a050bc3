namespace BriteRia.Clips.Core;

/// <summary>
/// Shapes the numbers read out of the killfeed into KILL / DOUBLE / TRIPLE /
/// QUADRA events.
/// </summary>
/// <remarks>
/// Plain logic, no OpenCV or capture, so it is tested without either.
/// <para>
/// A count must be read the same several times in a row before it counts.
/// A count that drops and comes back within the notification's lifetime, on
/// the same spots in the row, is the same kills returning and adds nothing.
/// </para>
/// </remarks>
public sealed class KillTracker
{
    private double _before, _after;

    /// <summary>One continuous stretch of kills.</summary>
    public KillEvent? Current { get; private set; }

    public const double MaxEvent = 45;

    /// <summary>
    /// How long a kill notification stays in the feed; a row that comes back
    /// within it is the same kills.
    /// </summary>
    public const double Notification = 4.5;

    private readonly double _gap;
    private readonly int _confirm;

    public KillTracker(double before, double after, double mergeGap, int confirm = 2)
    {
        _before = before;
        _after = after;
        // With before 5, after 3 and mergeGap 6, the window is 8.
        _gap = Gap(_before, _after, mergeGap);
        // Kept at least 1, so a count can always be confirmed.
        _confirm = Math.Max(1, confirm);
        _row = [];
    }

    /// <summary>
    /// The merge window, never shorter than the clip's lead-in and tail
    /// together.
    /// </summary>
    public static double Gap(double before, double after, double mergeGap) =>
        Math.Max(mergeGap, before + after);

    private int _stable;
    private int _cand, _candN;
    private double _candT;
    private int _peak;
    private double _peakT;
    private double[] _row;
    private double _slack;
    private bool _gone;
    private int _upN;
    private double _upT;

    /// <summary>
    /// Reports the kill count read at one moment, in clock time, and returns
    /// the events that closed.
    /// </summary>
    /// <param name="hits">
    /// The sprites behind the count, one per kill, used to tell a returning
    /// row from new kills.
    /// </param>
    public List<KillEvent> Feed(double t, int count,
        IReadOnlyList<Hit>? hits = null)
    {
        var closed = new List<KillEvent>();

        // A change of count starts a new run, stamped with the time it was first seen.
        if (count == _cand) _candN++; else (_cand, _candN, _candT) = (count, 1, t);
        // Records the first sighting of a rise above the confirmed count, before it is confirmed.
        if (count > Math.Max(_stable, _upN)) (_upN, _upT) = (count, t);

        // The check is for equality, so a run confirms once and not again on every later frame.
        if (_candN == _confirm && _cand != _stable)
        {
            _stable = _cand;
            // The peak's time goes back to when the confirmed count was first
            // seen, if that was within a second of its confirming run.
            var stamp = _upN == _stable && _upT >= _candT - 1 ? _upT : _candT;
            _upN = 0;
            if (_stable == 0) _gone = true;
            // If the row never left the feed, the count is measured from the peak. After it left,
            // a reappearance counts as the same kills only within Notification of the peak, and
            // only if the count grew or the sprites sit on their old spots.
            var returned = _peak > 0
                        && (!_gone || _candT - _peakT < Notification
                            && (_stable > _peak || OnRow(hits)));
            if (returned && _stable > 0) _gone = false;
            // If the peak was 2 and is still shown, a confirmed 3 adds 1. If the row's return is
            // rejected, a confirmed 2 adds 2.
            var delta = _stable - (returned ? _peak : 0);
            if (delta > 0)
            {
                (_peak, _peakT) = (_stable, stamp);
                _gone = false;
                // Sprite centres are stored, with half the widest sprite as tolerance, for OnRow
                // to compare later rows against.
                _row = hits is { Count: > 0 }
                    ? hits.Select(h => h.X + h.W / 2.0).ToArray() : [];
                _slack = hits is { Count: > 0 } ? hits.Max(h => h.W) / 2.0 : 0;
                Current ??= new KillEvent(_candT);
                Current.Kills += delta;
                Current.LastKill = _candT;
                // Every new kill gets the same confirming time, so a delta of 2 adds two equal
                // times.
                for (var i = 0; i < delta; i++) Current.KillTimes.Add(_candT);
            }
        }

        // Closed once the merge window passes without a kill, or the event
        // runs longer than MaxEvent.
        if (Current != null && (t - Current.LastKill > _gap
            || t - Current.FirstKill > MaxEvent))
            closed.Add(Close());

        return closed;
    }

    /// <summary>Closes whatever is still open.</summary>
    public List<KillEvent> Flush() => Current != null ? [Close()] : [];

    /// <summary>Whether the hits sit on the row's old spots, within a kill's width.</summary>
    private bool OnRow(IReadOnlyList<Hit>? hits) =>
        hits is not { Count: > 0 } || _row.Length == 0
        || hits.All(h => _row.Any(x => Math.Abs(h.X + h.W / 2.0 - x) <= _slack));

    private KillEvent Close()
    {
        var ev = Current!;
        Current = null;
        // The lead-in is clamped at zero. The end is not clamped.
        ev.Start = Math.Max(0, ev.FirstKill - _before);
        ev.End = ev.LastKill + _after;
        ev.Before = _before;
        ev.After = _after;
        return ev;
    }
}
