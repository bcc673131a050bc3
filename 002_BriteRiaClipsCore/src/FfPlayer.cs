using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace BriteRia.Clips.Core;

/// <summary>
/// Playback through ffmpeg. ffmpeg decodes and scales the picture, in
/// vulkan (libplacebo) or on the cpu, and writes raw frames over a named
/// pipe straight into our pinned buffers; the timing is done here.
/// 
/// Spare ffmpeg processes are kept ready for the size the players need,
/// so a new player does not wait for a process start. Spares are stopped
/// a few seconds after no player is in use. DRALANIX_FFPLAYER_SPARES sets the
/// number of spares, 1 to 6.
/// </summary>
public sealed partial class FfPlayer : IDisposable
{
    private enum Mode
    {
        Vk,
        Cpu
    }

    private static readonly TimeSpan IdleKill =
        TimeSpan.FromSeconds(double.TryParse(
            Environment.GetEnvironmentVariable("DRALANIX_FFPLAYER_IDLE"),
            out var k) ? k : 20.0);

    private sealed class Proc
    {
        public required Process P;
        public required string Key;
        public required NamedPipeServerStream Pipe;
        public required Task Connected;
        public readonly long Born = Environment.TickCount64;
        public readonly List<string> Err = [];

        public string ErrText
        {
            get { lock (Err) return string.Join(" | ", Err); }
        }

        public int Next;
        public bool Used;
        public bool Killed;
        public double CpuAtEnd = -1;
    }

    // A seek this many frames ahead of where the running process is can
    // be answered by reading on instead of starting another process.
    private const int ReuseFrames = 48;

    private static readonly object PoolGate = new();
    private static Mode _mode = Environment.GetEnvironmentVariable("DRALANIX_FFPLAYER_MODE")?.Trim()
        .ToLowerInvariant() == "cpu" ? Mode.Cpu : Mode.Vk;

    private static readonly int SpareCount =
        int.TryParse(Environment.GetEnvironmentVariable("DRALANIX_FFPLAYER_SPARES"), out var n)
            ? Math.Clamp(n, 1, 6) : 2;

    private static readonly List<Proc> Spares = [];
    private static readonly List<Proc> All = [];
    private static string _spareKey = "";
    private static int _active;
    private static long _lastUse;
    private static System.Threading.Timer? _reaper;
    private static long _pipeSeq;

    /// <summary>
    /// What the player is using, "vk" or "cpu": for the status line and
    /// the cost log.
    /// </summary>
    public static string ModeName => _mode == Mode.Cpu ? "cpu" : "vk";

    public static bool Usable(Settings s) => s.Ffmpeg.Length > 0 && File.Exists(s.Ffmpeg);

    private static (int w, int h) OutSize(ProbeInfo info, int maxW, int maxH)
    {
        int w = info.Width > 0 ? info.Width : 2560;
        int h = info.Height > 0 ? info.Height : 1440;
        // Rounds to an even number and never below 2.
        static int Even(double v) => Math.Max(2, (int)Math.Round(v / 2) * 2);
        // Never scales up, and a bound under 16 is treated as 16. A 1920x1080 clip fitted into
        // 1000x1000 scales by 1000/1920, giving 1000x562: 562.5 is rounded to an even 562.
        double sc = Math.Min(1, Math.Min(Math.Max(16, maxW) / (double)w, Math.Max(16, maxH) / (double)h));
        return (Even(w * sc), Even(h * sc));
    }

    /// <param name="pipe">pipe name the picture comes over</param>
    private static List<string> Args(Mode mode, int w, int h, string pipe)
    {
        var v = new List<string>
        {
            "-hide_banner", "-nostdin", "-loglevel", "error", "-y"
        };
        // sabotage for testing: "vk" breaks the vulkan path with a device
        // that cannot be created, "all" breaks both paths
        var br = Environment.GetEnvironmentVariable("DRALANIX_FFPLAYER_BREAK");
        if (br == "all" || br == "vk" && mode == Mode.Vk)
            v.AddRange(["-init_hw_device", "vulkan=broken:99"]);
        // Both paths hand over the same byte order: vulkan puts out rgba with red and blue swapped
        // by the shader, cpu puts out bgra.
        if (mode == Mode.Vk) v.AddRange(["-init_hw_device", "vulkan=vk",
            "-filter_hw_device", "vk", "-hwaccel", "vulkan",
            "-hwaccel_device", "vk", "-hwaccel_output_format", "vulkan"]);
        // -safe 0 and the whitelist let the concat list read on stdin name any file path.
        v.AddRange(["-copyts", "-protocol_whitelist", "file,pipe", "-f", "concat", "-safe", "0", "-i", "pipe:0",
            "-map", "0:v:0", "-an", "-sn", "-dn"]);
        // vulkan: libplacebo scales and the swap-rb.glsl shader swaps red
        // and blue; cpu: the scale filter puts out bgra directly
        v.AddRange(["-vf",
            mode == Mode.Vk
                ? $"{SelectOpt},libplacebo=w={w}:h={h}:format=rgba:custom_shader_path='{SwapShader()}',hwdownload,format=rgba"
                : $"{SelectOpt},scale={w}:{h}:flags=bicubic,format=bgra"]);
        // passthrough: every decoded picture goes out once, none are
        // duplicated or dropped to fit a frame rate
        v.AddRange(["-fps_mode", "passthrough", "-f", "rawvideo", pipe]);
        return v;
    }

    // drops the pictures with negative timestamps
    private const string SelectOpt = "select=gte(t\\,-0.0002)";

    private static Proc Spawn(Settings s, Mode mode, int w, int h)
    {
        // The process id and counter keep each pipe name unique across app instances and spawns.
        var pipe = $"wxpclips_{Environment.ProcessId}_play_{Interlocked.Increment(ref _pipeSeq)}";
        // The inbound buffer is 16 MiB, about four 1280x720 pictures.
        var ps = new NamedPipeServerStream(pipe, PipeDirection.In, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous, 16 << 20, 0);
        // The pipe is listening before ffmpeg starts, so ffmpeg finds it when it opens its output.
        var connected = ps.WaitForConnectionAsync();
        Process proc;
        try { proc = Ff.Start(s.Ffmpeg, Args(mode, w, h, $@"\\.\pipe\{pipe}"), true, false, true); }
        catch { ps.Dispose(); throw; }
        var p = new Proc { P = proc, Key = Key(mode, w, h), Pipe = ps, Connected = connected };
        proc.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is { Length: > 0 } t)
                lock (p.Err) { p.Err.Add(t); if (p.Err.Count > 12) p.Err.RemoveAt(0); }
        };
        proc.BeginErrorReadLine();
        lock (PoolGate) All.Add(p);
        return p;
    }

    private static string Key(Mode mode, int w, int h) => $"{mode}|{w}x{h}";

    // the red/blue swap is a shader file that libplacebo reads from disk;
    // it is written again when missing or changed
    private static string SwapShader()
    {
        var p = Path.Combine(Paths.DataDir, "player", "swap-rb.glsl");
        const string text = "//!HOOK OUTPUT\n//!BIND HOOKED\n//!DESC swap red and blue\n"
                            + "vec4 hook() { return HOOKED_texOff(0).bgra; }\n";
        try
        {
            if (!File.Exists(p) || File.ReadAllText(p) != text)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(p)!);
                File.WriteAllText(p, text);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("ffmpeg player: shader not written: " + ex.Message);
        }

        // forward slashes, and the colon and quotes escaped for the
        // filter string
        return p.Replace('\\', '/').Replace(":", "\\:").Replace("'", "'\\''");
    }

    /// <summary>
    /// A spare for this mode and size, or a new process. Spares for
    /// another size are stopped; taking a spare starts its replacement in
    /// the background.
    /// </summary>
    private static Proc? Take(Settings s, int w, int h)
    {
        Proc? p = null;
        Mode mode;
        lock (PoolGate)
        {
            mode = _mode;
            var key = Key(mode, w, h);
            // Only one size is kept in spare: a new size stops the spares of the old one.
            if (_spareKey != key) DropSpares();
            _spareKey = key;
            _lastUse = Environment.TickCount64;
            for (int i = 0; i < Spares.Count; i++)
                if (!Spares[i].P.HasExited) { p = Spares[i]; Spares.RemoveAt(i); break; }
        }

        if (p != null) TopUp(s, w, h);
        p ??= Spawn(s, mode, w, h);
        return p;
    }

    private static int _topping;

    // spawned off the caller's thread: starting a process takes a while
    private static void TopUp(Settings s, int w, int h)
    {
        // one top-up at a time
        if (Interlocked.Exchange(ref _topping, 1) == 1) return;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            while (true)
            {
                Mode mode;
                lock (PoolGate)
                {
                    mode = _mode;
                    Spares.RemoveAll(x => x.P.HasExited);
                    // The loop also stops when the size changes meanwhile. A later TopUp call
                    // starts it again.
                    if (Spares.Count >= SpareCount || _spareKey != Key(mode, w, h))
                    { Volatile.Write(ref _topping, 0); break; }
                }

                Proc p;
                try { p = Spawn(s, mode, w, h); }
                catch (Exception ex)
                {
                    Log.Warn("ffmpeg player: spare not started: " + ex.Message);
                    Volatile.Write(ref _topping, 0);
                    break;
                }
                lock (PoolGate)
                {
                    // The key may have changed during the spawn, which runs outside the lock. Such
                    // a process is stopped instead of kept.
                    if (_spareKey == p.Key) Spares.Add(p);
                    else Kill(p);
                }
            }
        });
        EnsureReaper();
    }

    private static void DropSpares()
    {
        foreach (var p in Spares) Kill(p);
        Spares.Clear();
    }

    private static void EnsureReaper()
    {
        lock (PoolGate)
            _reaper ??= new System.Threading.Timer(_ =>
            {
                lock (PoolGate)
                {
                    // Spares are stopped only when no player claims them and the last use is at
                    // least 3 s old.
                    if (Spares.Count == 0 || _active > 0
                        || Environment.TickCount64 - _lastUse < 3000) return;
                    Log.Info($"ffmpeg player: {Spares.Count} spare process(es) stopped (no player in use)");
                    DropSpares();
                }
            }, null, 1000, 1000);
    }

    private static void Kill(Proc p)
    {
        if (p.Killed) return;
        // Marked at once, so the worker and HoldForDrag treat the process as gone before it has
        // exited. The wait of up to 2 s runs off this thread.
        p.Killed = true;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                if (!p.P.HasExited) p.P.Kill();
                p.P.WaitForExit(2000);
                // Kept so Cost can still count the processor time once the process has ended.
                p.CpuAtEnd = p.P.TotalProcessorTime.TotalSeconds;
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception
                                           or NotSupportedException) { }

            try { p.Pipe.Dispose(); }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        });
    }

    /// <summary>
    /// Gets the spares ready in advance, the first player then starts on a
    /// spare instead of waiting for a process start.
    /// </summary>
    public static void Warm(Settings s, int maxW, int maxH, ProbeInfo? likely = null)
    {
        if (!Usable(s)) return;
        // With no probe, 2560x1440 is assumed.
        var (w, h) = OutSize(likely ?? new ProbeInfo(0, 2560, 1440, false, "", null), maxW, maxH);
        lock (PoolGate)
        {
            var key = Key(_mode, w, h);
            if (_spareKey != key) DropSpares();
            _spareKey = key;
            // Dated 7 s ahead, so warmed spares live about 10 s even if no player opens.
            _lastUse = Environment.TickCount64 + 7000;
        }

        TopUp(s, w, h);
    }

    /// <summary>
    /// What the processes cost: processor seconds and memory, and how many
    /// there are: for the cost log.
    /// </summary>
    public static (double cpuSeconds, long bytes, int count, int all, string breakdown) Cost()
    {
        double cpu = 0;
        long bytes = 0;
        int n = 0, all;
        var parts = new List<string>();
        lock (PoolGate)
        {
            all = All.Count;
            foreach (var p in All)
                try
                {
                    if (!p.P.HasExited)
                    {
                        p.P.Refresh();
                        cpu += p.P.TotalProcessorTime.TotalSeconds;
                        bytes += p.P.PrivateMemorySize64;
                        parts.Add($"{(p.Used ? "used" : "spare")} {p.P.PrivateMemorySize64 / 1048576} MB");
                        n++;
                    }
                    else
                    {
                        // Processes that have ended still add their processor time.
                        cpu += p.CpuAtEnd >= 0 ? p.CpuAtEnd : p.P.TotalProcessorTime.TotalSeconds;
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException
                                               or System.ComponentModel.Win32Exception or NotSupportedException) { }
        }

        return (cpu, bytes, n, all, string.Join(", ", parts));
    }

    /// <summary>
    /// How many of the ffmpeg processes started for the players are still
    /// running.
    /// </summary>
    public static int LiveProcesses()
    {
        lock (PoolGate) return All.Count(p => { try { return !p.P.HasExited; } catch (InvalidOperationException) { return false; } });
    }

    /// <summary>A frame came in from ffmpeg, delivered on the worker thread.</summary>
    public event Action? FrameReady;

    public event Action? Ended;
    public event Action? Failed;

    public double Duration => _duration;
    public int Width => _w;
    public int Height => _h;

    public long Frames => Interlocked.Read(ref _frames);

    /// <summary>The player's state, for diagnostics.</summary>
    public string Diag
    {
        get
        {
            var p = _cur;
            return $"ffmpeg/{ModeName} pid={(p == null ? "-" : p.P.Id.ToString())} next={(p != null ? p.Next : -1)} "
                   + $"dropped={Interlocked.Read(ref _dropped)} frames={Frames} "
                   + $"read {_readFrames} pictures, {(_readFrames > 0 ? _readTicks * 1000.0 / Stopwatch.Frequency / _readFrames : 0):F1} ms and {(_readFrames > 0 ? _reads / _readFrames : 0)} reads each";
        }
    }

    public static FfPlayer? Open(Settings s, string path, ProbeInfo info, int maxW, int maxH)
    {
        if (!Usable(s) || info.Duration <= 0) return null;
        return new FfPlayer(s, path, info, maxW, maxH);
    }

    private double[] _pts = [];
    private readonly object _gate = new();
    private readonly byte[][] _buf;
    private readonly nint[] _ptr;
    private int _latest = -1;
    private int _reading = -1;
    private int _pending = -1;
    private int _pendingIdx = -1;
    private int _shownIdx = -1;
    private long _frames;
    private long _copied;
    private long _dropped;
    private long _readTicks, _readFrames, _reads;

    // the clock: playing time = _anchorT + stopwatch elapsed
    private readonly Stopwatch _anchorClock = new();
    private double _anchorT;
    private double _wantT;
    private long _wantSeq, _doneSeq, _landedSeq;
    private int _restarts;
    private long _seekTick, _prevSeekTick = -10_000;
    private bool _playing, _starting, _ended, _activeClaim;
    private bool _disposed;
    private double _pausedAt;
    private long _lastActive = Environment.TickCount64;
    private Task<double[]> _ptsTask = null!;
    private readonly AutoResetEvent _wake = new(false);
    private readonly string _path;
    private readonly double _duration;
    private readonly Settings _s;
    private readonly int _w, _h, _size;
    private Proc? _cur;

    private FfPlayer(Settings s, string path, ProbeInfo info, int maxW, int maxH)
    {
        _s = s;
        _path = Path.GetFullPath(path);
        _duration = info.Duration;
        (_w, _h) = OutSize(info, maxW, maxH);
        // Four bytes per pixel: 1280x720 gives 3,686,400 bytes per buffer.
        _size = _w * _h * 4;
        // Pinned, so the addresses in _ptr stay valid for the life of the player.
        _buf = Enumerable.Range(0, 4).Select(_ => GC.AllocateUninitializedArray<byte>(_size, pinned: true)).ToArray();
        _ptr = _buf.Select(b => Marshal.UnsafeAddrOfPinnedArrayElement(b, 0)).ToArray();
        Claim();
        // _wantSeq 1 against _doneSeq 0 leaves one request open, so the worker's first pass seeks
        // to zero and shows the opening picture.
        _wantSeq = 1;
        _worker = new Thread(Work) { IsBackground = true, Name = "ffplayer" };
        _worker.Start();
    }

    private void Claim()
    {
        lock (PoolGate)
        {
            _lastUse = Environment.TickCount64;
            // A player counts at most once in _active, however often it claims.
            if (!_activeClaim) { _activeClaim = true; _active++; }
        }
    }

    private void Unclaim()
    {
        lock (PoolGate)
        {
            _lastUse = Environment.TickCount64;
            if (_activeClaim) { _activeClaim = false; _active--; }
        }
    }

    private double Clock => _anchorT + _anchorClock.Elapsed.TotalSeconds;

    // ---- public API, main thread ------------------------------------

    public double Position
    {
        get
        {
            // While a seek or start is landing, the requested time is reported, not the clock.
            lock (_gate) return _playing && !_starting ? Math.Min(_duration, Clock) : _pausedAt;
        }
    }

    public bool Playing
    {
        get
        {
            lock (_gate) return _playing;
        }
    }

    public bool AtEnd
    {
        get
        {
            lock (_gate) return _ended;
        }
    }

    public void Play()
    {
        lock (_gate)
        {
            if (_playing || _disposed) return;
            _playing = true;
            _lastActive = Environment.TickCount64;
            // a process still running on this file carries straight on
            // from the pause; after the end, with no live process or with
            // a seek not yet answered, playback starts again
            bool unanswered = _landedSeq != _wantSeq;
            // An open seek is not asked again: its landing starts the clock.
            if (unanswered || _cur == null || _cur.Killed || _cur.P.HasExited || _ended)
            {
                _starting = true;
                if (!unanswered) Request(_ended ? Math.Max(0, _duration - 0.001) : _pausedAt);
            }
            else
            {
                _starting = false;
                Anchor(_pausedAt);
            }

            _ended = false;
        }

        // PoolGate is taken only after _gate is released; this code never holds the two together.
        Claim();
        _wake.Set();
    }

    public void Pause()
    {
        lock (_gate)
        {
            if (!_playing || _disposed) return;
            // While starting, _pausedAt already holds the target and the clock is not anchored to
            // it.
            if (!_starting) _pausedAt = Math.Min(_duration, Clock);
            _starting = false;
            _playing = false;
            _lastActive = Environment.TickCount64;
        }

        _wake.Set();
    }

    /// <summary>
    /// Frame-accurate seek; the last picture stays until the new one
    /// lands. Dragging does not ask for every step in between: requests
    /// close together wait, and only the last one jumps.
    /// </summary>
    public void Seek(double t)
    {
        t = Math.Clamp(t, 0, _duration);
        lock (_gate)
        {
            if (_disposed) return;
            _pausedAt = t;
            _ended = false;
            if (_playing) _starting = true;
            Request(t);
            _prevSeekTick = _seekTick;
            _seekTick = Environment.TickCount64;
            _lastActive = Environment.TickCount64;
        }

        Claim();
        _wake.Set();
    }

    private void Request(double t)
    {
        _wantT = t;
        _wantSeq++;
    }

    private void Anchor(double t)
    {
        _anchorT = t;
        _anchorClock.Restart();
    }

    /// <summary>
    /// Hands the newest picture to <paramref name="use"/> while holding
    /// its buffer, so the worker does not write into it meanwhile. False
    /// when there is no picture, or no new one unless
    /// <paramref name="again"/> is set.
    /// </summary>
    public bool CopyLatest(Action<nint, int, int, int> use, bool again = false)
    {
        int buf;
        long seq;
        lock (_gate)
        {
            // The buffer is marked as being read under the lock, so FreeBuffer never hands it to
            // the worker while use runs.
            if (_disposed || _latest < 0 || (_frames == _copied && !again)) return false;
            buf = _reading = _latest;
            seq = _frames;
        }

        try
        {
            use(_ptr[buf], _w, _h, _w * 4);
        }
        finally
        {
            lock (_gate)
            {
                _reading = -1;
                // The count taken before use is stored. A picture published during use still
                // differs from it and is returned by the next call.
                _copied = seq;
            }
        }

        return true;
    }

    private int FreeBuffer()
    {
        // Four buffers against at most three in use (shown, being copied, pending) means a free
        // one is always found.
        lock (_gate)
            for (int i = 0; i < _buf.Length; i++)
                if (i != _latest && i != _reading && i != _pending) return i;
        return 0;
    }

    private void Publish(int buf, int idx)
    {
        lock (_gate)
        {
            _latest = buf;
            _shownIdx = idx;
            _frames++;
            // A pending picture that is shown no longer holds its buffer.
            if (_pending == buf) _pending = -1;
        }

        // Raised outside the lock, on the worker thread.
        FrameReady?.Invoke();
    }

    // ---- worker thread ----------------------------------------------

    private readonly Thread _worker;
    private TimerHandle? _timer;
    private bool _timerTried;

    /// <summary>
    /// Reads one picture off the pipe into its buffer. False when the
    /// process ended, never connected or the pipe broke.
    /// </summary>
    private bool ReadFrame(Proc p, int buf)
    {
        var b = _buf[buf];
        var s = p.Pipe;
        // wait up to ten seconds for ffmpeg to connect
        long deadline = Environment.TickCount64 + 10000;
        while (!p.Connected.IsCompleted)
        {
            // A process that has exited gets one last 100 ms wait, as its connection may have
            // completed just before it ended.
            if (p.Killed || (p.P.HasExited && !p.Connected.Wait(100))
                || Environment.TickCount64 > deadline)
                return false;
            p.Connected.Wait(20);
        }

        if (!p.Connected.IsCompletedSuccessfully) return false;

        // a read returns whatever has arrived, so read until the whole
        // picture is in
        int got = 0, n;
        long t = Stopwatch.GetTimestamp();
        try
        {
            while (got < _size)
            {
                n = s.Read(b, got, _size - got);
                // Zero means ffmpeg closed its end of the pipe.
                if (n <= 0) return false;
                got += n;
                _reads++;
            }
        }
        catch (Exception ex)
            when (ex is IOException or ObjectDisposedException or InvalidOperationException) { return false; }
        finally
        {
            _readTicks += Stopwatch.GetTimestamp() - t;
            _readFrames++;
        }

        return true;
    }

    private void Work()
    {
        try
        {
            // the frame times are listed alongside and only waited for
            // once a seek or a shown frame needs them
            _ptsTask = Task.Run(FramePts);
            while (true)
            {
                if (_pts.Length == 0)
                {
                    bool idle;
                    // Until the opening request at zero has been served and nothing has been
                    // shown, the frame list is not awaited, so the first picture does not wait on
                    // ffprobe. An empty list then fails the player.
                    lock (_gate) idle = _wantT == 0 && _wantSeq == 1 && _doneSeq == 0;
                    if (!idle || _frames > 0)
                    {
                        _pts = _ptsTask.GetAwaiter().GetResult();
                        if (_pts.Length == 0) throw new InvalidOperationException("no video frames listed");
                    }
                }

                long seq;
                bool playing, starting;
                lock (_gate)
                {
                    if (_disposed) return;
                    seq = _wantSeq;
                    playing = _playing;
                    starting = _starting;
                }

                if (seq != Interlocked.Read(ref _doneSeq))
                {
                    // while the slider is dragged, wait for the last request
                    if (HoldForDrag())
                    {
                        _wake.WaitOne(15);
                        continue;
                    }

                    if (!DoSeek()) return;
                    continue;
                }

                if (playing && !starting && _cur is { Killed: false } c)
                {
                    PlayStep(c);
                    continue;
                }

                IdleCheck(playing);
                _wake.WaitOne(250);
            }
        }
        catch (Exception ex)
        {
            Log.Warn("ffmpeg player failed on " + Path.GetFileName(_path) + ": " + ex.Message);
            // After Dispose no failure is reported.
            lock (_gate) { if (_disposed) return; }
            Failed?.Invoke();
        }
        finally
        {
            // The worker stops the process and the timer on every way out.
            if (_cur != null) Kill(_cur);
            _cur = null;
            _timer?.Dispose();
        }
    }

    /// <summary>
    /// True while a drag sends seeks close together, the running process
    /// cannot answer the newest one from where it is, and no more than
    /// one spare is ready: the request then waits for the next one
    /// instead of using up a process.
    /// </summary>
    private bool HoldForDrag()
    {
        long tick = Environment.TickCount64;
        double t;
        int shown, pending;
        lock (_gate)
        {
            // Only a drag is held: the newest seek less than 100 ms old and the one before it at
            // most 150 ms earlier. With seeks at 0, 80 and 160 ms, the request waits at 170 ms and
            // jumps at 260 ms. The first seek never holds, because _prevSeekTick starts far back.
            if (tick - _seekTick >= 100 || _seekTick - _prevSeekTick > 150) return false;
            t = _wantT;
        }

        if (_pts.Length == 0) return false;
        int idx = IndexAt(t);
        lock (_gate)
        {
            shown = _shownIdx;
            pending = _pending >= 0 ? _pendingIdx : -1;
        }

        var p = _cur;
        // With Next at 100, a target of frame 130 is 30 frames ahead, under ReuseFrames, so the
        // process reads on to it. Frame 90 is behind and needs another process.
        if (p is { Killed: false } && !p.P.HasExited
                                   && (idx == shown || idx == pending
                                        || (idx >= p.Next && idx - p.Next < ReuseFrames)))
            return false; // this is picked up in place

        lock (PoolGate)
            return Spares.Count(x => !x.Killed && !x.P.HasExited) <= 1;
    }

    private void IdleCheck(bool playing)
    {
        // Nothing to do while playing, or when there is neither a process nor a claim to release.
        if (playing || _cur == null && !_activeClaim) return;
        long idle;
        lock (_gate) idle = Environment.TickCount64 - _lastActive;
        if (idle < IdleKill.TotalMilliseconds) return;
        if (_cur != null) Log.Info($"ffmpeg player: paused {idle / 1000} s, process stopped");
        if (_cur != null) Kill(_cur);
        _cur = null;
        lock (_gate)
            if (_pending >= 0) _pending = -1;
        // Releasing the claim lets the reaper stop the spares.
        Unclaim();
    }

    private bool Landed(long seq, int buf, int idx)
    {
        lock (_gate)
        {
            _landedSeq = seq;
            // Only the newest request starts the clock, from its target time, so playback times
            // from the picture just landed.
            if (_starting && _wantSeq == seq)
            {
                _starting = false;
                Anchor(_pausedAt);
            }
        }

        if (buf >= 0) Publish(buf, idx);
        return true;
    }

    /// <summary>
    /// One picture for playback: reads it off the pipe if nothing is
    /// already waiting from the last step, and shows it once it is due.
    /// </summary>
    private void PlayStep(Proc cur)
    {
        int idx, buf;
        lock (_gate)
        {
            idx = _pendingIdx;
            buf = _pending;
        }

        if (buf < 0)
        {
            buf = FreeBuffer();
            if (cur.Next >= _pts.Length || !ReadFrame(cur, buf))
            {
                // a process that stops before the last frames is started
                // again once from where it stopped
                if (cur.Next < _pts.Length - 2 && !cur.Killed)
                {
                    // Restarts are counted and reset by every picture read, so two stops in a row
                    // with no picture between them fail the player. With 300 frames, a stop at
                    // frame 120 restarts from the clock, while a stop at 298 or 299 counts as the
                    // end.
                    if (++_restarts > 1)
                        throw new InvalidOperationException(
                            $"ffmpeg stopped at frame {cur.Next} of {_pts.Length}: {cur.ErrText}");
                    Log.Warn($"ffmpeg player: ffmpeg stopped at frame {cur.Next} of {_pts.Length} ({cur.ErrText}); again from there");
                    Kill(cur);
                    _cur = null;
                    lock (_gate)
                    {
                        _pausedAt = Math.Min(_duration, Clock);
                        _starting = true;
                        Request(_pausedAt);
                    }

                    return;
                }

                lock (_gate)
                {
                    // With a newer request or a pause meanwhile, this is not the end: the loop
                    // serves that instead.
                    if (_wantSeq != _doneSeq || !_playing) return;
                    _playing = false;
                    _ended = true;
                    _pausedAt = _duration;
                    _lastActive = Environment.TickCount64;
                }

                Kill(cur);
                _cur = null;
                Ended?.Invoke();
                return;
            }

            idx = cur.Next++;
            _restarts = 0;
            lock (_gate)
            {
                // Held as pending, so a picture read but not yet due survives a return for a pause
                // or seek and is shown on the next step.
                _pending = buf;
                _pendingIdx = idx;
            }
        }

        while (true)
        {
            double now;
            lock (_gate)
            {
                if (!_playing || _starting || _wantSeq != _doneSeq || _disposed) return;
                now = Clock;
            }

            // the clock has passed the next picture too: drop this one and
            // take the next off the pipe
            if (idx + 1 < _pts.Length && now >= _pts[idx + 1])
            {
                // With frame times 0, 0.0333 and 0.0667 and the clock at 0.04, frame 0 is dropped.
                // Frame 1 is then already 6.7 ms late and shows at once. Clearing _pending frees
                // the buffer for the next read.
                Interlocked.Increment(ref _dropped);
                lock (_gate) _pending = -1;
                return;
            }

            double wait = _pts[idx] - now;
            // Pictures within half a millisecond of due are shown rather than waited for.
            if (wait <= 0.0005)
            {
                Publish(buf, idx);
                return;
            }

            // Waits at most 100 ms at a time, then checks the state again.
            WaitFor(Math.Min(wait, 0.1));
        }
    }

    /// <summary>
    /// Sleeps on a high-resolution waitable timer, woken early by a
    /// request; without the timer it waits on the wake event alone.
    /// </summary>
    private void WaitFor(double seconds)
    {
        // Tried once: if the timer cannot be made, every wait uses the event.
        if (!_timerTried)
        {
            _timerTried = true;
            var h = Native.CreateWaitableTimerExW(IntPtr.Zero, null, 0x2, 0x1F0003);
            if (h != IntPtr.Zero) _timer = new TimerHandle(h);
        }

        var timer = _timer;
        if (timer != null)
        {
            // Negative means relative, in 100 ns units: 0.0125 s gives -125,000.
            long due = -(long)(seconds * 10_000_000);
            if (Native.SetWaitableTimer(timer.SafeWaitHandle.DangerousGetHandle(), ref due, 0,
                    IntPtr.Zero, IntPtr.Zero, false))
            {
                WaitHandle.WaitAny([_wake, timer]);
                return;
            }
        }

        _wake.WaitOne(TimeSpan.FromSeconds(seconds));
    }

    private int IndexAt(double t)
    {
        // Returns the last frame whose time is at or before t, with half a millisecond of slack.
        // With times 0, 0.0333 and 0.0667, t = 0.0332 searches 0.0337 and gives frame 1; a t
        // before the first frame gives 0 and one past the last gives the last. The list must not
        // be empty: Math.Clamp throws when the maximum is below the minimum.
        int i = Array.BinarySearch(_pts, t + 0.0005);
        if (i < 0) i = ~i - 1;
        return Math.Clamp(i, 0, _pts.Length - 1);
    }

    /// <summary>
    /// The presentation time of each frame, taken from the packets, which
    /// ffprobe lists without decoding the file.
    /// </summary>
    private double[] FramePts()
    {
        var r = Ff.Run(_s.Ffprobe,
            ["-v", "error", "-select_streams", "v:0", "-show_entries", "packet=pts_time", "-of", "csv=p=0", _path],
            30, false);
        var pts = new List<double>();
        // Lines that do not parse as numbers are skipped; csv output may end a line with a comma.
        foreach (var line in Encoding.UTF8.GetString(r.Stdout).Split('\n', StringSplitOptions.RemoveEmptyEntries))
            if (double.TryParse(line.Trim().TrimEnd(','), NumberStyles.Float, CultureInfo.InvariantCulture, out var t))
                pts.Add(t);
        pts.Sort(); // packets come in decode order
        return [.. pts];
    }

    // ---- teardown ----------------------------------------------------

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _playing = false;
        }

        // Dispose leaves the process to the worker: the flag and the wake make it leave its loop,
        // and its finally stops the process.
        FrameReady = null;
        Ended = null;
        Failed = null;
        Unclaim();
        _wake.Set();
    }

    private sealed class TimerHandle : WaitHandle
    {
        public TimerHandle(IntPtr h) => SafeWaitHandle = new SafeWaitHandle(h, true);
    }
}
