namespace BriteRia.Clips.Core;

/// <summary>
/// The one background pass that turns a Pending clip into a finished one.
/// Lowest priority, one clip at a time, and cancelled while the caller reports busy.
/// </summary>
public sealed partial class Finisher
{
    private const int MaxEncodeFailures = 3;
    /// <summary>
    /// Attempt n waits Backoff[min(n-1, 2)]: 1 min after the first failure, 5 min after the second,
    /// 20 min after every later one.
    /// </summary>
    private static readonly TimeSpan[] Backoff = [TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(20)];

    private readonly Settings _s;
    private readonly Func<Library> _lib;
    private readonly Func<bool> _busy;
    private readonly AutoResetEvent _wake = new(false);

    private readonly object _gate = new();
    private readonly Dictionary<string, double> _working = new();
    /// <summary>
    /// enc counts encode failures only, n counts every failure, next is the earliest time the clip
    /// may be tried again.
    /// </summary>
    private readonly Dictionary<string, (int enc, int n, DateTime next)> _retry = new();
    public (double? Progress, DateTime? RetryAt) StateOf(Clip c)
    { lock (_gate) return (_working.TryGetValue(c.Id, out var p) ? p : null,
                            _retry.TryGetValue(c.Id, out var r) && r.next > DateTime.Now ? r.next : null); }
    private CancellationTokenSource? _runCts;
    public event Action<Clip>? Finished;
    public event Action? Changed;

    public Finisher(Settings s, Func<Library> lib, Func<bool> busy)
    { _s = s; _lib = lib; _busy = busy; new Thread(Bg.Guard(Loop)) { IsBackground = true, Name = "finisher", Priority = ThreadPriority.Lowest }.Start(); }

    public void Kick() => _wake.Set();
    public void Pause() { lock (_gate) _runCts?.Cancel(); }

    private void Loop()
    {
        while (true)
        {
            // Wakes on Kick or every 20 s, so retries whose back-off has passed get picked up
            // without a Kick.
            _wake.WaitOne(TimeSpan.FromSeconds(20));
            try { Drain(); }
            catch (Exception ex) { Log.Error("finisher pass failed", ex); }
        }
    }

    private void Drain()
    {
        using var _ = Bg.Work();
        while (!_busy())
        {
            var lib = _lib();
            var c = lib.PendingClips().FirstOrDefault(c => !IsWorking(c) && Due(c));
            if (c == null) break;
            using var cts = new CancellationTokenSource();
            // Published under _gate so Pause can cancel the clip being run.
            lock (_gate) _runCts = cts;
            // Only a run that failed because it was cancelled ends the pass; a plain failure moves
            // on to the next due clip.
            try { if (!Run(lib, c, true, cts.Token) && cts.IsCancellationRequested) return; }
            finally { lock (_gate) _runCts = null; }
            Thread.Sleep(500);
        }
    }

    private bool IsWorking(Clip c) { lock (_gate) return _working.ContainsKey(c.Id); }
    private bool Due(Clip c) { lock (_gate) return !_retry.TryGetValue(c.Id, out var r) || DateTime.Now >= r.next; }

    /// <summary>
    /// Finishes one clip right away on the calling thread, without cancellation.
    /// Waits for the background pass if it is already working on this clip.
    /// </summary>
    public bool FinishNow(Clip clip)
    {
        if (!clip.Pending) return true;
        while (IsWorking(clip)) Thread.Sleep(100);
        // Pending is checked again because the background pass may have finished the clip while
        // this thread waited.
        return !clip.Pending || Run(_lib(), clip, false, CancellationToken.None);
    }

    /// <summary>Progress callback in microseconds; records the fraction done and
    /// raises <see cref="Changed"/> at most every 500 ms.</summary>
    private Action<long>? Progress(Clip clip)
    {
        long last = 0;
        return us =>
        {
            // Example: 15,000,000 µs into a 30 s clip gives 0.5.
            double p = clip.Duration > 0 ? Math.Clamp(us / 1e6 / clip.Duration, 0, 1) : 0;
            lock (_gate) _working[clip.Id] = p;
            long now = Environment.TickCount64;
            if (now - last < 500) return;
            last = now;
            Changed?.Invoke();
        };
    }

    /// <summary>Records a failed attempt and schedules the next one with a back-off.
    /// Returns false once the clip has reached the encode failure limit.</summary>
    private bool Failed(Clip clip, bool encode, string why)
    {
        lock (_gate)
        {
            // A clip with no entry starts from zero counts.
            _retry.TryGetValue(clip.Id, out var r);
            r.enc += encode ? 1 : 0; r.n++;

            r.next = DateTime.Now + Backoff[Math.Min(r.n - 1, Backoff.Length - 1)];
            _retry[clip.Id] = r;

            Log.Warn($"finishing {Path.GetFileName(clip.Path)} put off ({why}); attempt {r.n}, next after {r.next:HH:mm}");
            // Non-encode failures never reach the limit and keep retrying every 20 minutes.
            return r.enc < MaxEncodeFailures;
        }
    }
}
