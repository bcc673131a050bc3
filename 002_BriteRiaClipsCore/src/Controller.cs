namespace BriteRia.Clips.Core;

using System.Linq;
using OpenCvSharp;

/// The app-wide "should we be recording" decision, independent of any UI.
/// Its inputs are settings, a library handle and a detection source; it
/// reports lifecycle and detection events of the running session for UI.
public sealed class Controller : IDisposable
{
    /// <summary>
    /// A tick every 1.5 s, so with GonePolls = 2 an auto recording ends about 3 s after the game is
    /// last seen.
    /// </summary>
    private const int PollMs = 1500;
    private const int GonePolls = 2;
    /// <summary>
    /// Seconds after a failed or interrupted start before auto mode may start again.
    /// </summary>
    private const double RestartCooldown = 0.5;

    private readonly Settings _s;
    private readonly IDetectionSource _source;
    private Library _lib;
    private readonly SynchronizationContext _ui;
    private readonly Timer _timer;

    private int _gone;
    private bool _restarting;
    private bool _forceDda;
    private Timer? _restartTimer;
    private bool _locked;
    private DateTime _stoppingSince;
    private string _mode = "";
    public string Detail { get; private set; } = "";
    public event Action<RecState, string>? StateChanged;
    public event Action<int, string>? Kill;
    public event Action<Clip>? ClipSaved;
    public event Action<Mat, Detection>? Preview;
    public LiveSession? Session { get; private set; }
    public string Mode => _mode;
    public RecState State { get; private set; }
    public DateTime StartedAt { get; private set; }
    public event Action<bool, string>? DetectionState;
    public event Action<string, string>? LogMsg;
    public event Action? FfmpegMissing;
    private DateTime _lastFail = DateTime.MinValue;
    /// Groups the tries of one recording so recovery clips sit together.
    private string _sessionId = "";

    public Controller(Settings s, Library lib, SynchronizationContext ui, IDetectionSource source)
    {
        _s = s; _source = source; _lib = lib; _ui = ui;
        // Run ticks on a background thread and hop to the UI context to act.
        _timer = new Timer(_ => _ui.Post(_ => Poll(), null), null, 0, PollMs);
    }

    public bool Recording => Session != null;

    /// Lock hook. Locking ends a running session; un-locking falls through
    /// to the normal poll decision.
    public bool Locked
    {
        get => _locked;
        set
        {
            _locked = value;
            // Locking while recording only stops; Stop leaves the session in Stopping, and a later
            // poll shows the locked state.
            if (value && Session != null) { Stop(); return; }
            Poll();
        }
    }

    public void SetLibrary(Library lib) => _lib = lib;

    public void SetAuto(bool on)
    {
        _s.AutoRecord = on; _s.Save();
        // Only an auto-started session ends here; a manual recording keeps running.
        if (!on && _mode == "auto") Stop();
        Poll();
    }

    public void StartManual()
    {
        if (Session != null || _locked) return;
        var outs = SystemInfo.ListOutputs();
        var win = SystemInfo.FindGameWindow(_s.GameExesList);
        var o = PickOutput(outs, win);
        if (o == null) { LogMsg?.Invoke(Loc.T("log.no_monitor"), "err"); return; }
        StartSession(o, "manual");
    }

    public void Stop()
    {
        // Clearing these makes a pending RestartManual bail out and makes the next recording a new
        // session group.
        _restarting = false;
        _sessionId = "";
        if (Session == null) { Poll(); return; }
        var sess = Session;
        // Detached before it stops, so this session's Stopped event no longer matches Session and
        // does not schedule a recovery.
        Session = null; _mode = "";
        Set(RecState.Stopping, Loc.T("state.stopping"));
        // Stopping happens off the UI context; the Stopping state holds off new starts in Poll for
        // up to 30 s.
        new Thread(Bg.Guard(sess.Stop)) { IsBackground = true, Name = "session-stop" }.Start();
    }

    public void SaveManual()
    {
        if (Session == null) return;
        Session.SaveManual();
        LogMsg?.Invoke(Loc.T("log.saving_manual"), "info");
    }

    /// Final say on a pending after-game clip; handed to each new session.
    public AfterGame? After { get; set; }
    /// 'Mark the last seconds as a clip'. False when there is no session or
    /// the session declines.
    public bool Bookmark() => Session?.Bookmark() ?? false;

    public void Shutdown()
    {
        // Timers go first so no tick can start a session while this one is stopped synchronously.
        _timer.Dispose();
        _restartTimer?.Dispose();
        var sess = Session; Session = null;
        sess?.Stop();
        After?.Flush();
    }

    public void Dispose() => Shutdown();

    /// <summary>
    /// Order: the configured monitor index if it is non-negative and present, then the monitor
    /// holding the game window, then the primary output.
    /// </summary>
    private Output PickOutput(List<Output> outs, GameWindow? game)
    {
        if (_s.Monitor >= 0)
        {
            var forced = outs.FirstOrDefault(o => o.Idx == _s.Monitor);
            if (forced != null) return forced;
        }
        if (game != null)
        {
            var o = SystemInfo.OutputForWindow(game.Hwnd, outs);
            if (o != null) return o;
        }
        return SystemInfo.PrimaryOutput(outs);
    }

    private void StartSession(Output o, string mode)
    {
        if (!FfmpegSetup.Usable(_s.Ffmpeg))
        {
            // Auto mode retries every poll, so only manual starts log this; FfmpegMissing fires
            // either way.
            if (mode != "auto") LogMsg?.Invoke(Loc.T("log.ffmpeg_wait"), "warn");
            FfmpegMissing?.Invoke();
            return;
        }
        // The id survives restarts so recovery clips share one group; only a fresh start makes a
        // new one.
        if (_sessionId.Length == 0) _sessionId = Library.NewSessionId();
        LiveSession sess;
        // After a WGC fallback the capture is forced to "dda"; an empty string leaves the choice
        // to the session.
        try { sess = new LiveSession(_s, _lib, o, _forceDda ? "dda" : "", _sessionId, _source, After); }
        catch (Exception e) { _lastFail = DateTime.Now; Log.Error("start failed", e); LogMsg?.Invoke(Loc.T("log.start_failed", e.Message), "err"); Poll(); return; }
        sess.Kill += (k, tag) => _ui.Post(_ => Kill?.Invoke(k, tag), null);
        sess.ClipSaved += c => _ui.Post(_ => ClipSaved?.Invoke(c), null);
        sess.LogMsg += (t, l) => _ui.Post(_ => LogMsg?.Invoke(t, l), null);
        // Not posted: it runs on the session's thread. With no subscriber the frame is disposed
        // here; otherwise the handler owns it.
        sess.Preview += (m, d) => { var preview = Preview; if (preview != null) preview.Invoke(m, d); else m.Dispose(); };
        sess.ScaleLearned += (h, sc) => _ui.Post(_ => OnScale(h, sc), null);
        // Late reports from a session that is no longer current are dropped.
        sess.DetectionState += (ok, why) => _ui.Post(_ => { if (Session == sess) DetectionState?.Invoke(ok, why); }, null);
        sess.Stopped += reason => _ui.Post(_ => OnStopped(sess, reason), null);
        // Set before Start; if Start throws, this is undone and the session aborted, and _lastFail
        // delays the next auto try.
        Session = sess; _mode = mode;
        try { sess.Start(); }
        catch (Exception e) { Session = null; _mode = ""; sess.Abort(); _lastFail = DateTime.Now; Log.Error("start failed", e); LogMsg?.Invoke(Loc.T("log.start_failed", e.Message), "err"); Poll(); return; }
        StartedAt = DateTime.Now; _gone = 0;
        Set(RecState.Recording, Loc.T(mode == "auto" ? "state.recording_auto" : "state.recording", o.Idx + 1, o.Width, o.Height));
    }

    /// Session ended on its own. Recording resumes per the current settings
    /// after a short delay: restarted for manual, re-polled for auto.
    private void OnStopped(LiveSession sess, string reason)
    {
        // Only the current session triggers recovery; one ended through Stop is already detached.
        if (Session == sess)
        {
            // Checked in order, so a GPU loss wins over the no-frames cases and the WGC fallback
            // applies only when no GPU mark was involved.
            if (sess.Rec.Marked && sess.Rec.GpuLost)
            {
                GpuMark.MarkUnstable(_s.Ffmpeg, _s.Encoder, "GPU device lost: " + reason.ReplaceLineEndings(" "));
                LogMsg?.Invoke(Loc.T("log.gpu_mark_unstable"), "warn");
            }
            else if (sess.Rec.Marked && sess.Rec.FramesSeen == 0 && reason != Loc.T("log.capture_lost"))
            {
                // Only a session that produced nothing proves the GPU path
                // dead; a lost capture after frames flowed does not.
                GpuMark.Disable(reason.Length > 0 ? reason.ReplaceLineEndings(" ") : "no frames");
                LogMsg?.Invoke(Loc.T("log.gpu_mark_off"), "warn");
            }
            // WGC handed us a feed, but nothing ever reached the recorder:
            // DDA next time.
            else if (sess.Rec.Capture == "wgc" && sess.Rec.FramesSeen == 0 && !_forceDda)
            {
                _forceDda = true;
                LogMsg?.Invoke(Loc.T("log.wgc_fallback"), "warn");
            }
            var was = _mode;
            Session = null; _mode = "";
            // Makes auto mode wait out RestartCooldown before starting again.
            _lastFail = DateTime.Now;
            LogMsg?.Invoke(Loc.T("log.interrupted"), "warn");
            _restarting = true;
            var delay = 500;
            _restartTimer?.Dispose();
            // One-shot (period -1); the previous timer is disposed first so two restarts cannot
            // both fire.
            _restartTimer = new Timer(_ => _ui.Post(_ => { if (was == "manual") RestartManual(); else RestartAuto(); }, null), null, delay, -1);
        }
        // Also reached when the session was stopped via Stop; Poll then shows Waiting while a
        // restart is pending.
        if (Session == null) { Set(RecState.Idle, ""); Poll(); }
    }

    private void RestartAuto()
    {
        _restarting = false;
        // The group is kept only while the game still runs; otherwise the next auto recording
        // starts a new one.
        if (!SystemInfo.GameRunning(_s.GameExesList)) _sessionId = "";
        Poll();
    }

    private void RestartManual()
    {
        // Skipped if Stop cancelled the restart, a session already started, or a stop is still in
        // progress.
        if (!_restarting || Session != null || State == RecState.Stopping) return;
        _restarting = false;
        StartManual();
    }

    private void OnScale(int height, double scale)
    {
        // Keyed by capture height as text and rounded, e.g. 0.66666 at 1080 is stored as "1080":
        // 0.667.
        _s.Scales[height.ToString()] = Math.Round(scale, 3);
        _s.Save();
        LogMsg?.Invoke(Loc.T("log.scale_learned", height, scale), "ok");
    }

    private void Poll()
    {
        // The game window is only looked up when auto is on or the running session is an auto one.
        var game = _s.AutoRecord || _mode == "auto" ? SystemInfo.FindGameWindow(_s.GameExesList) : null;
        if (Session != null)
        {
            // An auto recording runs until the game has been gone for a few
            // polls in a row.
            if (_mode == "auto")
            {
                // Either a window or a running process resets the count; only consecutive misses
                // add up.
                _gone = game != null || SystemInfo.GameRunning(_s.GameExesList) ? 0 : _gone + 1;
                if (_gone >= GonePolls)
                {
                    LogMsg?.Invoke(Loc.T("log.game_closed"), "info");
                    Stop();
                }
            }
            return;
        }
        // Past 30 s in Stopping, starting proceeds even if the old session has not finished.
        if (State == RecState.Stopping && (DateTime.Now - _stoppingSince).TotalSeconds < 30)
            return; // wait for clean shutdown before restart
        // Kept while a restart is pending so the retry joins the same group.
        if (_sessionId.Length > 0 && !_restarting && !SystemInfo.GameRunning(_s.GameExesList))
            _sessionId = ""; // game actually closed — next one is a new session
        if (_locked) { Set(RecState.Idle, Loc.T("state.locked")); return; }
        if (_restarting) { Set(RecState.Waiting, Loc.T("state.restarting")); return; }
        if (_s.AutoRecord)
        {
            if (game != null && (DateTime.Now - _lastFail).TotalSeconds > RestartCooldown)
            {
                var o = PickOutput(SystemInfo.ListOutputs(), game);
                if (o != null) { StartSession(o, "auto"); return; }
            }
            Set(RecState.Waiting, Loc.T("state.waiting"));
        }
        else
            Set(RecState.Idle, Loc.T("state.idle"));
    }

    private void Set(RecState state, string detail)
    {
        // Stamped before the equality check, so a repeated Stopping restarts the 30 s wait.
        if (state == RecState.Stopping) _stoppingSince = DateTime.Now;
        // Poll calls this every tick; listeners are only told about real changes.
        if (state == State && detail == Detail) return;
        State = state; Detail = detail;
        StateChanged?.Invoke(state, detail);
    }
}
