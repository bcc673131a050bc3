using System.Collections.Concurrent;
using System.Diagnostics;
using OpenCvSharp;

namespace BriteRia.Clips.Core;

/// <summary>
/// One display being recorded: capture → detect → save. Raises <see cref="Preview"/> for the
/// frames it reads and <see cref="Kill"/> per accepted kill, which an embedder routes to a UI.
/// </summary>
public sealed class LiveSession
{
    private readonly Settings _s;
    private readonly Library _lib;
    private readonly int _width, _height;
    private readonly IDetectionSource _source;
    private volatile Detector? _det;
    private DetectionProfile? _profile;
    private KillTracker _tracker;

    private double _nextFetch;
    private const double FetchRetryS = 30;     // wait between attempts to get a profile

    private (double T, byte[] Gray)? _latest;
    private int _alive;                        // 0|1; Interlocked, read from the worker threads
    private bool Alive => Volatile.Read(ref _alive) == 1;
    private readonly object _cv = new();
    private readonly List<PendingKill> _pending = new();
    // Caption and weapon reads go on one thread, in kill order. The capture worker returns each
    // frame as soon as kills are counted, so this is what keeps the read windows alive.
    private readonly BlockingCollection<Action> _reads = new(24);
    private Thread? _detThread;
    private int _lastKills;
    private double _gameChecked = -1e9;
    private KillCaption? _caption;

    private (DeathWatch Watch, DetectionEvent Ev)? _death;
    private readonly List<(double From, double To)> _away = new();
    private double? _focusFrom, _awayFrom;
    private DeathPin? _deathPin;
    private const int DeathEvery = 10;

    private const long CropCap = 256L << 20;
    private const double CaptionLimit = 3;

    public event Action<Mat, Detection>? Preview;
    public event Action<int, string>? Kill;
    public event Action<Clip>? ClipSaved;
    public event Action<string, string>? LogMsg;
    public static volatile bool PreviewWanted;
    /// <summary>A scale the detector figured out at run time, for the embedder to learn.</summary>
    public event Action<int, double>? ScaleLearned;
    public event Action<string>? Stopped;                      // reason, empty for a manual stop
    /// <summary>The detector turned on, or failed to. Recording never depends on it.</summary>
    public event Action<bool, string>? DetectionState;

    /// <summary>Frame offsets of the weapon reads, counted from the first one.</summary>
    private static readonly int[] HudFrames = Weapons.ReadAfter
        .Select(d => (int)Math.Round((d - Weapons.ReadAfter[0]) * Recorder.DetectFps)).ToArray();
    private static readonly int[] FeedFrames = KillFeed.ReadAfter
        .Select(d => (int)Math.Round(d * Recorder.DetectFps)).ToArray();
    /// <summary>And the captions that say who each kill belongs to.</summary>
    private static readonly int[] CaptionFrames = KillCaption.ReadAfter
        .Select(d => (int)Math.Round(d * Recorder.DetectFps)).ToArray();

    /// <summary>A kill awaiting accounting frames: the caption can only be read when the frame it
    /// falls on passes, and the weapon only after <see cref="Weapons.ReadAfter"/> has. <paramref
    /// name="Earlier"/> is how many phrase lines of the caption come before this kill's, as <see
    /// cref="KillCaption.Judge"/> counts them.</summary>
    private sealed record PendingKill(KillRead Read, int Frame, Rect? Band, int Earlier);

    /// <summary>What the flyout pinned at the moment a death happened.</summary>
    private sealed record DeathPin(FragmentRing Pin, double BaseT, double? Shift,
        List<string> Titles, double Start, double End, bool Marked);

    public Output Output { get; }
    public string SessionId { get; }
    public Recorder Rec { get; }

    public LiveSession(Settings s, Library lib, Output output, string capture, string session,
                       IDetectionSource source, AfterGame? after = null)
    {
        _s = s;
        _lib = lib;
        Output = output;
        SessionId = session;
        _width = output.Width;
        _height = output.Height;
        _source = source;
        _after = after;
        // Quiet mode needs an after-game store, since it hands crops and reads to it.
        _quiet = s.QuietFeed && after != null;
        Rec = new Recorder(s, output.Idx, output.HMonitor,
                           capture.Length > 0 ? capture : s.Capture,
                           _width, _height, OnFrame, OnRecError);
        _gameExes = new HashSet<string>(s.GameExesList, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The newest frame's stream timestamp, so an embedder can cut a clip.</summary>
    public double StreamTime => Rec.StreamTime;
    public bool DetectorConfirmed => _det?.Confirmed ?? false;
    public bool HasDetection => _det != null;
    public double Threshold => _profile?.Kill.Threshold ?? 0;

    public void Start()
    {
        Volatile.Write(ref _alive, 1);
        // The read thread runs at lowest priority, so reads never compete with capture.
        new Thread(Bg.Guard(ReadLoop)) { IsBackground = true, Name = "kill-reads",
                                         Priority = ThreadPriority.Lowest }.Start();
        _detThread = new Thread(Bg.Guard(DetectLoop)) { IsBackground = true, Name = "detector" };
        _detThread.Start();
        // Capture starts last, so OnFrame only fires once both worker threads exist.
        Rec.Start();
        LogMsg?.Invoke(Loc.T(Rec.HasAudio ? "log.session_audio" : "log.session_silent",
            Output.Idx + 1, _width, _height, _s.Fps,
            Rec.Capture == "wgc" ? "WGC" : "DDA"), "info");
    }

    public void Stop()
    {
        // Exchange lets only one caller wind: Stop, or OnRecError, whichever clears _alive first.
        if (Interlocked.Exchange(ref _alive, 0) == 0) return;
        Wind("");
    }

    /// <summary>For a session that never reached its loop, or is being thrown out whole.</summary>
    public void Abort()
    {
        Interlocked.Exchange(ref _alive, 0);
        lock (_cv) Monitor.PulseAll(_cv);
        try { Rec.Stop(); } catch (Exception ex) { Log.Error("abort", ex); }
        _reads.CompleteAdding();
    }

    /// <summary>
    /// The capture and the detector are down. Everything that reads what they buffered has to be
    /// finished before anything is saved, or the single read thread is still crunching an old
    /// kill while the session is being closed.
    /// </summary>
    private void Wind(string reason)
    {
        lock (_cv) Monitor.PulseAll(_cv);
        // Joining the current thread would never return, so the join is skipped when Wind runs on
        // the detector thread. Otherwise the wait is capped at 3 s.
        if (_detThread is { } t && !ReferenceEquals(t, Thread.CurrentThread)) t.Join(3000);
        // A read still waiting for frames it will never get must end now, or draining the queue
        // below waits on it and the process never exits.
        foreach (var p in _pending) { p.Read.Checked.Set(); if (!_quiet) Post(() => Finish(p.Read), p.Read); }
        _pending.Clear();
        // A kill window still waiting for frames that will never come has to be cut at the
        // stream's end before the capture drops.
        double streamEnd = Rec.StreamTime;
        foreach (var ev in _tracker?.Flush() ?? new List<KillEvent>())
        {
            // Clamped so the cut never asks for time past what was captured.
            ev.End = Math.Min(ev.End, streamEnd);
            // block is true here, so the save waits 3 rather than 15.
            SaveEvent(ev, true);
        }
        DropDeath();
        Rec.Stop();
        _reads.CompleteAdding();      // no work added after this, and the drain unblocks
        Stopped?.Invoke(reason);
    }

    /// <summary>
    /// Keeps only the newest frame. A slow detect frame means that frame gets overwritten
    /// before detect looks at it, which is correct for live preview.
    ///
    /// The recorder ignores this (it keeps every frame), so recording is unaffected.
    /// </summary>
    private void OnFrame(double t, byte[] gray)
    {
        lock (_cv)
        {
            // The overwritten frame was never looked at, so it goes straight back to the
            // recorder's pool.
            if (_latest is { } old) Rec.ReturnFrame(old.Gray);
            _latest = (t, gray);
            Monitor.Pulse(_cv);
        }
    }

    private void DetectLoop()
    {
        int n = 0;
        int failures = 0;
        while (Alive)
        {
            (double T, byte[] Gray) f;
            lock (_cv)
            {
                while (Alive && _latest is null) Monitor.Wait(_cv, 500);
                if (!Alive) break;
                f = _latest!.Value;
                // Cleared so the same buffer is never processed twice; from here the loop owns it
                // until the finally returns it.
                _latest = null;
            }
            try { Process(f.T, f.Gray, n++); }
            catch (Exception ex)
            {
                Log.Error("detector frame failed", ex);
                // Only the first failure reaches the UI; the rest go to the log.
                if (failures++ == 0) LogMsg?.Invoke(Loc.T("log.frame_error"), "err");
            }
            finally { Rec.ReturnFrame(f.Gray); }
        }
    }

    private bool EnsureDetector(double t)
    {
        if (_det != null) return true;
        // The next attempt time is set before the fetch, so a failed Get waits FetchRetryS of
        // stream time. A failure at t=12 tries again at t=42 at the earliest. Since _nextFetch
        // starts at 0, the first frame tries at once.
        if (t < _nextFetch) return false;
        _nextFetch = t + FetchRetryS;
        var p = _source.Get(_width, _height);
        if (p is null) { DetectionState?.Invoke(false, _source.LastError); return false; }
        var k = p.Kill;
        _profile = p;
        _tracker = new KillTracker(k.ClipBefore ?? _s.BeforeS, k.ClipAfter ?? _s.AfterS,
                                   _s.MergeGapS, k.ConfirmFrames);
        // _det is volatile and is assigned last, after _profile and _tracker. Other threads test
        // HasDetection, so a non-null _det means the profile and tracker are already set.
        _det = p.NewDetector(k, _s, _height);
        _caption = Weapons.Available ? KillCaption.For(k, SystemInfo.GameLanguage()) : null;
        if (_s.DeathClips && p.Death is { } deathEvent)
        {
            var w = new DeathWatch(deathEvent, p.RefHeight, _width, _height);
            if (w.Usable) _death = (w, deathEvent);
            else w.Dispose();
        }
        if (_s.DeathClips) Log.Info(_death is { } death
            ? $"own-death clips on ({(death.Watch.Confirmed ? "downed screen + respawn screen" : "downed screen alone")})"
            : "own-death clips: the detection profile has no usable death event");
        if (_caption != null)
            Log.Info($"assists and team kills told apart by the caption ({_caption.Lang})");
        DetectionState?.Invoke(true, "");
        return true;
    }


    private void Process(double t, byte[] gray, int n)
    {
        // Read before the gate below: a swallowed kill still has to close a pending window.
        bool focused = SampleFocus(t);
        if (!EnsureDetector(t)) return;
        var det = _det!; var tracker = _tracker;

        // A region cut off the full frame: the kill-banner area is nowhere near 25% of
        // the screen, so scaling the whole frame throws most of it away first.
        var (rx, ry, rw, rh) = Detector.RoiRect(_profile!.Kill.Roi, _width, _height);

        // Mat.FromPixelData wraps the pooled buffer without copying, so full, roi and every
        // sub-Mat cut from them are only valid until the finally in DetectLoop hands gray back to
        // the recorder. Anything kept past this call is cloned first.
        using var full = Mat.FromPixelData(_height, _width, MatType.CV_8UC1, gray);
        using var roi = new Mat(full, new Rect(rx, ry, Math.Min(rw, _width - rx), Math.Min(rh, _height - ry)));
        // An unfocused frame still feeds the tracker, with zero hits, so an open kill window can
        // close. It just never adds kills.
        var d = focused ? det.Detect(roi)
                        : new Detection(0, 0, new List<Hit>(), det.Scale);

        // The death watch looks at the whole screen, not the kill strip. A session that never
        // found a profile carries none.
        if (_death is (var watch, var dEv) && (focused || watch.Open != null) && n % DeathEvery == 0)
        {
            switch (watch.Feed(t, full))
            {
                case (DeathWatch.Kind.Opened, var at): KeepDeath(at, dEv); break;
                case (DeathWatch.Kind.Death, var at): SaveDeath(at, dEv, watch.Confirmed); break;
                case (DeathWatch.Kind.Dropped, _): DropDeath(); break;
            }
        }

        // Read from here too, not from Detect: Detect can return early and miss it.
        if (det.TakeLearned() is { } learned) ScaleLearned?.Invoke(_height, learned);
        foreach (var ev in tracker.Feed(t, d.Count, d.Hits))
        {
            // Before the worker is up, or a cut raised between the two is lost and the RAM session
            // that cut it can exit first.
            Rec.BeginCut();
            // Off the capture thread: concat writes the file in one blocking call, and the
            // capture thread also reads the audio meter. A clip that can't be written must
            // not stall the frames behind it.
            new Thread(Bg.Guard(() => { try { SaveEvent(ev); } finally { Rec.EndCut(); } }))
            { IsBackground = true, Name = "save-clip" }.Start();
        }

        // Only the kills added since the last frame are announced and given reads.
        if (tracker.Current is { } cur && cur.Kills > _lastKills)
        {
            Kill?.Invoke(cur.Kills - _lastKills, cur.Tag);
            if (Weapons.Available)
            {
                Rect? band = _caption != null ? KillCaption.Band(d.Hits, rx, ry, _width, _height) : null;
                for (int k = _lastKills; k < cur.Kills; k++)
                {
                    // A kill with nowhere to read stays open, and that would stall the
                    // death watch behind it until the detector is gone. Mark it done now;
                    // CutForReads fills in what it can.
                    var kr = new KillRead();
                    if (band is null) kr.Checked.Set();
                    lock (cur.Reads) cur.Reads.Add(kr);
                    // Hits ascend by time, so the k'th new kill is the (count-k)'th back.
                    _pending.Add(new PendingKill(kr, n, band, Math.Max(0, d.Count - (cur.Kills - k))));
                }
            }
        }
        // With no current event this resets to 0, so the next event's kills are counted from its
        // first.
        _lastKills = tracker.Current?.Kills ?? 0;
        CutForReads(full, n);

        // Only when someone is watching, and every other frame: encoding a downscaled
        // preview twice a second is what would show up as game stutter.
        if (PreviewWanted && (n % 2 == 0 || d.Count > 0)) Preview?.Invoke(roi.Clone(), d);
    }

    /// <summary>
    /// Cuts a kill's after-windows out of the live frame while they are still there, and finishes
    /// the read when the last window is done.
    /// </summary>
    private void CutForReads(Mat full, int n)
    {
        var hudSpec = _profile?.HudWeapon;
        var spec = _profile?.KillFeed;
        // cut is the last frame offset any window of a kill still needs, so an entry is dropped
        // only once every read has had its frame. Offsets are seconds times ten, rounded: a read
        // 0.8 s after the kill is frame 8.
        int cut = Math.Max(HudFrames[^1], spec is not null ? Math.Max(HudFrames[^1], FeedFrames[^1]) : HudFrames[^1]);
        if (_caption != null) cut = Math.Max(cut, CaptionFrames[^1]);
        // The loop walks backwards so RemoveAt(i) does not skip the next entry.
        for (int i = _pending.Count - 1; i >= 0; i--)
        {
            var (r, frame, band, earlier) = _pending[i];
            int f = n - frame;
            if (band is { } b && _caption is { } cap)
            {
                int ci = Array.IndexOf(CaptionFrames, f);
                // Each caption frame is another try, made only while the kill is still unjudged.
                if (ci >= 0 && !r.Checked.IsSet)
                    PostCaption(r, cap, new Mat(full, b).Clone(), ci, earlier);
            }
            // Each area is needed from a different set of reads, so each is cut where it applies
            // instead of the HUD's set covering the whole frame.
            bool want = !_quiet || _after!.CropBytes < CropCap;
            if (hudSpec is not null && HudFrames.Contains(f) && want)
                lock (r.HudCrops) r.HudCrops.Add(new Mat(full, Weapons.LineRect(hudSpec, _width, _height)).Clone());
            // In quiet mode, feed crops are kept for the after-game pass instead of being read
            // live.
            if (_quiet)
            {
                if (spec is not null && FeedFrames.Contains(f) && want)
                    lock (r.HudCrops) r.FeedCrops.Add(new Mat(full, KillFeed.Area(spec, _width, _height)).Clone());
            }
            else if (spec is not null && FeedFrames.Contains(f))
            {
                bool final = f == FeedFrames[^1];
                var area = new Mat(full, KillFeed.Area(spec, _width, _height)).Clone();
                int height = _height;
                Post(() => {
                    using (area)
                        r.Feed ??= KillFeed.ReadArea(area, height, spec);
                    if (final) Finish(r);
                }, final ? r : null, area);
            }
            else if (spec is null && f == cut)
                Post(() => Finish(r), r);
            if (f >= cut) _pending.RemoveAt(i);
        }
    }

    /// <summary>
    /// Hands a caption crop to the read thread. The reads share one thread in kill order, with
    /// nowhere to wait, so a read that cannot be queued is dropped rather than blocking the
    /// close, and its kill counts as checked.
    /// </summary>
    private void PostCaption(KillRead r, KillCaption cap, Mat band, int i, int earlier)
    {
        int h = _height;
        try
        {
            // TryAdd returns false when all 24 slots are full. It throws InvalidOperationException
            // once CompleteAdding has run; both cases fall through.
            if (_reads.TryAdd(() => {
                using (band)
                {
                    if (r.Checked.IsSet) return;       // judged from an earlier frame already
                    var lines = cap.ReadLines(band, h);
                    var verdict = KillCaption.Decide(cap.Judge(lines, earlier), i);
                    // An undecided read leaves Checked unset, so the next caption frame tries
                    // again.
                    if (verdict == KillCaption.Verdict.Unknown) return;
                    r.Rejected = verdict == KillCaption.Verdict.Reject;
                    if (r.Rejected)
                        Log.Info($"kill caption read {i + 1} at +{KillCaption.ReadAfter[i]:F1}s: " +
                                 string.Join(" | ", lines));
                    r.Checked.Set();
                }
            })) return;
            Log.Warn("kill reads behind: a caption read was skipped");
        }
        catch (InvalidOperationException) { }
        // The crop is disposed here only when it was not queued; a queued job owns and disposes
        // it.
        band.Dispose();
        r.Checked.Set();                        // so this kill's clip is not held back forever
    }

    /// <summary>Runs on the read thread once every frame of a kill's after-windows is read.</summary>
    private void Finish(KillRead r)
    {
        try
        {
            // A weapon the kill feed named is already the kill's own: voting its line against the
            // HUD lets a lagging old read on screen outvote it.
            if (r.Feed?.Weapon is not { Length: > 0 })
            {
                List<Mat> crops;
                // A snapshot taken under the lock, since the detector thread can still be adding
                // crops.
                lock (r.HudCrops) crops = r.HudCrops.ToList();
                r.InHand = Weapons.Vote(crops.Select(c => Weapons.ReadLine(c, _height)));
            }
        }
        finally { r.DropCrops(); r.Done.Set(); }
    }

    /// <summary>
    /// Hands a read to the read thread. When the game ends, the reads still queued are dropped
    /// rather than waited on, which would hold the close behind them. <paramref name="owned"/> is
    /// a frame the read owns, disposed here when the read is not queued.
    /// </summary>
    private void Post(Action job, KillRead? last, IDisposable? owned = null)
    {
        // Adds can race the shutdown drain; a rejected add just drops the read.
        try
        {
            if (_reads.TryAdd(job)) return;
            Log.Warn("kill reads behind: a read was skipped");
        }
        catch (InvalidOperationException) { }
        owned?.Dispose();
        // When the job that would have finished the read is not queued, Done is set here so no one
        // waits on it.
        if (last != null) { last.DropCrops(); last.Done.Set(); }
    }

    private void ReadLoop()
    {
        // GetConsumingEnumerable ends once adding is complete and everything queued has run.
        foreach (var job in _reads.GetConsumingEnumerable())
        {
            try { job(); }
            catch (Exception ex) { Log.Warn("kill read failed: " + ex.Message); }
        }
    }

    // --- which process has the keyboard: someone else's windows are not a kill the player saw


    private readonly HashSet<string> _gameExes;
    private bool _gameRunning;

    private readonly AfterGame? _after;
    private readonly bool _quiet;

    /// <summary>
    /// True when the game is in front, or no game is running. False when another process or this
    /// one has the keyboard, even if the game is still on screen and still the biggest thing in
    /// the frame: the red banner and white feed are detected the same way over a browser.
    /// </summary>
    private bool SampleFocus(double t)
    {
        var (pid, name) = SystemInfo.ForegroundExe();
        // Whether the game runs is checked at most every 3 s of stream time. The -1e9 start forces
        // a check on the first frame.
        if (t - _gameChecked > 3) { _gameChecked = t; _gameRunning = SystemInfo.GameRunning(_gameExes); }
        // This process in front never counts as the game having focus.
        bool focused = pid != Environment.ProcessId && _gameExes.Contains(name);

        lock (_away)
        {
            // Who had the machine over the whole of a feed window. The detector alone has to
            // catch a feed opening and closing between two reads and then prove the player had
            // the game up for all of it, which one dropped frame at close breaks.
            if (_gameRunning) _focusFrom ??= t;
            // An away span opens at the first unfocused sample and stays open until focus returns.
            if (_gameRunning && !focused) { _awayFrom ??= t; return GameActive(); }
            // The span closes when the game regains focus or stops running, and is stored as
            // (from, to).
            if ((focused || !_gameRunning) && _awayFrom is { } from) { _away.Add((from, t)); _awayFrom = null; }
            return GameActive();
        }

        bool GameActive() => pid != Environment.ProcessId && (!_gameRunning || focused);
    }

    /// <summary>Did the game own focus over the whole of [<paramref name="start"/>, <paramref name="end"/>]?</summary>
    private bool? Focused(double start, double end)
    {
        lock (_away)
        {
            // Example: with an away span (10, 12), the window [11, 20] overlaps it and gives
            // false, while [12, 20] does not and gives true. A window starting more than 1 s
            // before focus tracking began gives null.
            if (_focusFrom is not { } f || start < f - 1) return null;   // started before the clock did
            // An away span that is still open and began before the window's end also counts.
            if (_awayFrom is { } a && a < end) return false;
            return !_away.Any(x => x.From < end && x.To > start);
        }
    }

    private void OnRecError(string msg)
    {
        // A recording that cannot write its clip, or that lost its capture outright, ends the
        // session here.
        if (Interlocked.Exchange(ref _alive, 0) == 1)
        {
            LogMsg?.Invoke(msg, msg == Loc.T("log.capture_lost") ? "warn" : "err");
            Wind(msg);
        }
        else LogMsg?.Invoke(msg, "warn");
    }

    private void SaveEvent(KillEvent ev, bool block = false)
    {
        bool keepAssists = _s.RecordAssists;
        // The count is passed to the library even when it is zero.
        int dropped = ev.DropRejected(CaptionLimit, keepAssists);
        _lib.AddAssists(SessionId, dropped);
        if (dropped > 0 && !keepAssists)
        {
            LogMsg?.Invoke(Loc.T("log.assists_skipped", dropped), "info");
            // Nothing but assists: no clip.
            if (ev.Kills == 0) return;
            // A kill-box flurry crossed with an assist is still kills on both sides; only the
            // assist section of it is dropped, not the whole session. <see cref="KillEvent.Split"/>
            // breaks exactly where <see cref="KillTracker"/> would have broken had the assist
            // not reached it, so each kills-only run is saved as the clip it would have been.
            var runs = ev.Split(KillTracker.Gap(ev.Before, ev.After, _s.MergeGapS));
            // Each run is saved on its own through the same path. A single run falls through and
            // saves the event whole.
            if (runs.Count > 1) { foreach (var run in runs) SaveEvent(run, block); return; }
        }
        var tmp = _lib.NewPath(ev.Tag, SessionId);
        // The cut is written under a dot-prefixed name and only moved to the library path once it
        // succeeded.
        var raw = Path.Combine(Path.GetDirectoryName(tmp)!,
                               "." + Path.GetFileNameWithoutExtension(tmp) + ".raw.mp4");
        bool marked = Rec.Marked;
        bool finish = ClipTools.NeedsFinish(_s, marked);
        // The returned value is the clip's actual start, so kill times are made relative to it.
        if (Rec.SaveClip(ev.Start, ev.End, raw, block ? 3 : 15, faststart: !finish) is not { } start)
        {
            LogMsg?.Invoke(Loc.T("log.clip_failed"), "err");
            return;
        }
        File.Move(raw, tmp, overwrite: true);
        var clip = _lib.Add(_s, tmp, ev.Tag, ev.Kills, "live",
                            ev.KillTimes.Select(k => k - start).ToList(),
                            new ClipTools.Made(false, marked), SessionId,
                            hits: _quiet ? null : ev.Hits(CaptionLimit), pending: finish,
                            gameFocused: Focused(start, ev.End), assists: ev.AssistTimes.Count);
        // Reads go to the after-game pass only when every kill has one.
        if (_quiet) lock (ev.Reads)
            if (ev.Reads.Count == ev.Kills) _after!.AddReads(_lib, clip, ev.Reads.ToList(), _height, _profile?.KillFeed);
        ClipSaved?.Invoke(clip);
        LogMsg?.Invoke(Loc.T("log.clip_saved", Tags.Name(ev.Tag),
            clip.Duration, clip.SizeMb), "ok");
    }

    /// <summary>
    /// A RAM recording pinned in full runs to several GB, so that many on its own stand in for the
    /// space reserve. What no longer fits goes through the cut path instead, which is slower but
    /// does not grow.
    /// </summary>
    public const long MaxPinnedBytes = 768L << 20;

    /// <summary>Pins a bookmark's window, or returns false so the caller saves it directly.</summary>
    public bool Bookmark()
    {
        if (!Alive || _after == null || Rec.Ring is not { } r) return false;
        // stop is half a second past now, so the very latest frames get in.
        double end = Rec.StreamTime, start = Math.Max(0, end - _s.ManualSecs), stop = end + 0.5;
        // Once the pinned RAM passes the cap, the later bookmarks are cut now instead of held.
        if (Rec.InRam && _after.PinnedBytes > MaxPinnedBytes)
        {
            Log.Info($"bookmark kept RAM is {_after.PinnedBytes >> 20} MB: this one is cut now");
            SaveManual();
            return true;
        }
        var (baseT, shift, titles) = Rec.CutParams();
        // The pin runs past stop by any positive shift plus 0.01. With stop 100.5 and shift 0.3 it
        // reaches 100.81.
        var pin = r.Pin(start, stop + Math.Max(0, shift ?? 0) + .01);
        _after.AddBookmark(new AfterGame.Bookmark(pin, baseT, shift, titles,
            Start: start, End: stop, _lib, SessionId, DateTime.Now,
            GameFocused: Focused(start, end), Marked: Rec.Marked));
        LogMsg?.Invoke(Loc.T("log.bookmark_saved", _s.ManualSecs), "ok");
        return true;
    }

    private void KeepDeath(double at, DetectionEvent ev)
    {
        DropDeath();                                 // a skipped respawn must not keep the old one saveable
        if (Rec.Ring is not { } ring) return;
        // The defaults are 8 s before and 1 s after, floored at 0: a death at t=5 starts at 0.
        double start = Math.Max(0, at - (ev.ClipBefore ?? 8)), stop = at + (ev.ClipAfter ?? 1);
        var (baseT, shift, titles) = Rec.CutParams();
        var pin = ring.Pin(start, stop + Math.Max(0, shift ?? 0) + .01);
        _deathPin = new DeathPin(pin, baseT, shift, titles, start, stop, Rec.Marked);
    }

    /// <summary>Releases the pinned death window, if there is one.</summary>
    private void DropDeath() { Interlocked.Exchange(ref _deathPin, null)?.Pin.Clear(); }

    private void SaveDeath(double at, DetectionEvent ev, bool confirmed)
    {
        double start = Math.Max(0, at - (ev.ClipBefore ?? 8));
        double end = at + (ev.ClipAfter ?? 1);
        // A confirmed death is saved only from the window kept at Opened. Otherwise it is cut
        // straight from the recorder.
        var kept = confirmed ? Interlocked.Exchange(ref _deathPin, null) : null;
        if (confirmed && kept is null) return;       // respawned past without our detector caring
        // The ring cuts straight off its own segments; everything else has to come off the disk.
        Rec.BeginCut();
        var work = Bg.Work();
        new Thread(Bg.Guard(() => { using (work)
        {
            try
            {
                var tmp = _lib.NewPath("DEATH", SessionId);
                var raw = Path.Combine(Path.GetDirectoryName(tmp)!,
                                       "." + Path.GetFileNameWithoutExtension(tmp) + ".raw.mp4");
                bool marked = kept?.Marked ?? Rec.Marked;
                bool finish = ClipTools.NeedsFinish(_s, marked);
                double? saved;
                if (kept is { } p)
                {
                    var tmpDir = Path.Combine(Paths.DataDir, "ram_tmp");
                    Directory.CreateDirectory(tmpDir);
                    saved = Recorder.Cut(_s, p.Pin, p.BaseT, p.Shift, p.Titles, p.Start, p.End, raw, tmpDir,
                                         faststart: !finish);
                }
                else
                    saved = Rec.SaveClip(start, end, raw, 15, faststart: !finish);
                // What the sidecar is told, like the write above, has to be the time it was cut from.
                var focused = kept is { } k ? Focused(k.Start, k.End)
                            : saved is { } sv ? Focused(sv, end) : null;
                if (saved is not null)
                {
                    File.Move(raw, tmp, overwrite: true);
                    var clip = _lib.Add(_s, tmp, "DEATH", 0, "death", new List<double>(),
                                        new ClipTools.Made(false, marked), SessionId,
                                        pending: finish, gameFocused: focused);
                    ClipSaved?.Invoke(clip);
                    LogMsg?.Invoke(Loc.T("log.death_saved"), "ok");
                }
                else LogMsg?.Invoke(Loc.T("log.clip_failed"), "err");
            }
            finally { kept?.Pin.Clear(); Rec.EndCut(); }
        }})) { IsBackground = true, Name = "save-death" }.Start();
    }

    /// <summary>
    /// The manual hotkey: saves the last <c>ManualSecs</c> of what the recording holds. Off the
    /// calling thread: concat replays the whole window through the disk, which would stall the
    /// capture thread behind it.
    /// </summary>
    public void SaveManual()
    {
        if (!Alive) return;
        double end = Rec.StreamTime;
        double start = Math.Max(0, end - _s.ManualSecs);
        double stop = end + 0.5;     // let the very latest frames in
        // The same guard the normal path takes, or one manual save exits before the worker then
        // cuts the window the live ring is still writing.
        Rec.BeginCut();
        new Thread(Bg.Guard(() => { try
        {
            var tmp = _lib.NewPath("MANUAL", SessionId);
            var raw = Path.Combine(Path.GetDirectoryName(tmp)!,
                                   "." + Path.GetFileNameWithoutExtension(tmp) + ".raw.mp4");
            bool marked = Rec.Marked;
            bool finish = ClipTools.NeedsFinish(_s, marked);
            if (Rec.SaveClip(start, stop, raw, 15, faststart: !finish) is not null)
            {
                File.Move(raw, tmp, overwrite: true);
                var clip = _lib.Add(_s, tmp, "MANUAL", 0, "manual", new List<double>(),
                                    new ClipTools.Made(false, marked), SessionId,
                                    pending: finish, gameFocused: Focused(start, stop));
                ClipSaved?.Invoke(clip);
                LogMsg?.Invoke(Loc.T("log.manual_saved", _s.ManualSecs), "ok");
            }
            else LogMsg?.Invoke(Loc.T("log.manual_failed"), "err");
        } finally { Rec.EndCut(); } })) { IsBackground = true, Name = "save-manual" }.Start();
    }
}
