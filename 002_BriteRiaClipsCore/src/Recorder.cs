using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace BriteRia.Clips.Core;

/// <summary>ffmpeg records the screen and audio into a ring of mp4 fragments and writes grayscale
/// detection frames. ddagrab captures a monitor through DXGI, wgc through Windows Graphics Capture.
/// The mp4 fragments arrive over a named pipe, the detection frames on stdout, progress on stderr.
/// With NVENC the frames are tagged on the GPU, AMF takes them untouched, and other encoders get
/// them downloaded to RAM first.</summary>
public sealed partial class Recorder(Settings s, int outputIdx, nint hmonitor, string capture,
   int width, int height, Action<double, byte[]> onFrame, Action<string> onError)
{
   /// <summary>Image frames handed to the detector per second.</summary>
   public const int DetectFps = 10;
   const int StatsSecs = 30;               // period of ffmpeg's progress lines on stderr
   const double StallSecs = 3;             // no new frame this long means the capture hung
   /// <summary>Tags frames as BT.601 matrix, limited range, BT.709 primaries and transfer.</summary>
   const string Bt601 = "setparams=colorspace=bt470bg:range=tv:color_primaries=bt709:color_trc=bt709";
   private readonly Settings _s = s;
   readonly int _outputIdx = outputIdx;
   readonly nint _hmonitor = hmonitor;
   readonly int _width = width, _height = height;
   readonly Action<double, byte[]> _onFrame = onFrame;
   readonly Action<string> _onError = onError;
   /// <summary>
   /// Only the exact value "ram" keeps the ring in memory; any other value uses files in _dir.
   /// </summary>
   readonly bool _ram = s.BufferMode == "ram";
   readonly string _dir = string.IsNullOrEmpty(s.BufferDir)
      ? Path.Combine(Paths.DataDir, "buffer") : s.BufferDir;
   readonly string _tmp = Path.Combine(Paths.DataDir, "ram_tmp");
   /// <summary>
   /// Example: BeforeS 20, AfterS 10 and ManualSecs 30 give max(20 + 45 + 10, 30) + 12 = 87
   /// seconds. A negative ManualSecs counts as 0.
   /// </summary>
   readonly double _ringSecs = RingSeconds(s);
   private NamedPipeServerStream? _pipe;
   private double? _base;                  // ring base (= stream time of the first fragment)
   private Process? _proc;
   private AudioTrack? _mixSource;         // output without our own process, mixed in place of game and system
   private long _audioStart;               // Stopwatch timestamp, start of audio = start of video
   private volatile bool _stopping, _stalled;
   private long _lastFrameTicks;
   /// <summary>Detection frames received since the start.</summary>
   public int FramesSeen;
   /// <summary>
   /// Written by the detection reader and read through StreamTime from other threads.
   /// </summary>
   double _streamTime;
   int _cuts;                                        // cuts in progress

   /// <summary>Ring of the mp4 fragments of the last seconds.</summary>
   public FragmentRing? Ring { get; private set; }
   /// <summary>The recording carries audio.</summary>
   public bool HasAudio => Tracks.Count > 0;
   IEnumerable<AudioTrack> Inputs
   {
      get
      {
         if (_mixSource is null) return Tracks;
         var all = new List<AudioTrack>(Tracks.Count + 1);
         CollectionsMarshal.SetCount(all, 1 + Tracks.Count);
         var span = CollectionsMarshal.AsSpan(all);
         var index = 0;
         var source = CollectionsMarshal.AsSpan(Tracks);
         source.CopyTo(span.Slice(index, source.Length)); index += source.Length;
         // The mix source goes last, so its ffmpeg input index is Tracks.Count + 1. Cmd refers to
         // it as entry Tracks.Count of the mix list, so this order must match the -i list.
         span[index] = _mixSource;
         return all;
      }
   }

   /// <summary>Source captured: "ddagrab" or "wgc".</summary>
   public string Capture { get; } = capture;
   /// <summary>An lavfi source used instead of the screen capture.</summary>
   public string? SourceOverride { get; init; }
   /// <summary>Output frames per second reported by ffmpeg.</summary>
   public double CaptureFps { get; private set; }
   /// <summary>Seconds of the video stream after the first audio sample = left padding of audio.</summary>
   public double VideoStart { get; private set; }
   /// <summary>Stream timestamp (sec) of the last detection frame.</summary>
   public double StreamTime => Volatile.Read(ref _streamTime);
   /// <summary>Audio sources, one input each.</summary>
   public List<AudioTrack> Tracks { get; } = [];
   /// <summary>Metadata titles, parallel with the output audio tracks ("Mix" then the tracks).</summary>
   public List<string> AudioTitles { get; } = [];

   /// <summary>Gives a detection frame buffer back to the pool.</summary>
   public void ReturnFrame(byte[] buf)
   {
      // Only buffers of exactly one detection frame are kept, and at most 8; others are left to
      // the GC.
      if (buf.Length == _width * _height && _framePool.Count < 8) _framePool.Add(buf);
   }

   readonly List<string> _errTail = [];      // the last stderr lines
   readonly ConcurrentBag<byte[]> _framePool = [];
   string _pipeName = "";

   /// <summary>Seconds kept in the ring.</summary>
   public static double RingSeconds(Settings s)
      => Math.Max(s.BeforeS + KillTracker.MaxEvent + s.AfterS, Math.Max(s.ManualSecs, 0)) + 12;

   /// <summary>Marks a clip that reads the ring; Stop waits for it.</summary>
   public void BeginCut() => Interlocked.Increment(ref _cuts);

   /// <summary>Ends a clip started with BeginCut.</summary>
   public void EndCut() => Interlocked.Decrement(ref _cuts);

   /// <summary>Filters between the capture and the encoder.</summary>
   public static string EncChain(string encoder)
      => encoder.EndsWith("_nvenc") ? Bt601
         : encoder.EndsWith("_amf") ? "null"
         : "hwdownload,format=bgra," + Bt601;

   List<string> Cmd()
   {
      var s = _s;
      var src = SourceOverride
         ?? (Capture == "wgc"
            ? $"gfxcapture=hmonitor={(long)_hmonitor}:max_framerate={s.Fps * 2}:capture_cursor=0"
            : $"ddagrab=output_idx={_outputIdx}:framerate={s.Fps}:draw_mouse=0");
      // The watermark is drawn on the GPU before the encoder; the detection frames are
      // downloaded at a low rate as grayscale
      var mark = Marked && _mark is { } m ? m.GpuFilter() + "," : "";
      // The detection branch does no scaling, so a detection frame is one gray byte per pixel at
      // the capture size. ReadFrames reads exactly width * height bytes, e.g. 2,073,600 for
      // 1920x1080. Any other size would shift every later frame.
      var graph = $"[0:v]split=2[e0][d0];[e0]{mark}{EncChain(s.Encoder)}[enc];" +
         $"[d0]fps={DetectFps},hwdownload,format=bgra,format=gray[det]";

      List<string> inputs = ["-hide_banner", "-loglevel", "error", "-y", "-progress", "pipe:2",
         "-stats_period", StatsSecs.ToString(), "-f", "lavfi", "-i", src];
      foreach (var t in Inputs)
         inputs.AddRange(["-f", t.SampleFormat, "-ar", t.Rate.ToString(),
            "-ac", t.Channels.ToString(), "-i", t.PipePath]);

      // A single track is mapped as it is; several get a mix first, then each on its own
      var maps = new List<string>();
      if (Tracks.Count == 1) maps.AddRange(["-map", "1:a"]);
      else if (Tracks.Count > 1)
      {
         // A track left out of the mix is still recorded on its own track
         List<int> mixed = [.. Tracks.Select((t, i) => (t, i))
            .Where(x => x.t.Key switch
               {"Game" => s.MixGame, "System" => s.MixSystem, "Mic" => s.MixMic, _ => true})
            .Select(x => x.i)];
         // When nothing is selected for the mix, all tracks are mixed, so [amix] always exists.
         if (mixed.Count == 0) mixed = [.. Enumerable.Range(0, Tracks.Count)];
         // True only when both Game and System are in the mix; then the mix source replaces the
         // two.
         var gameAndSystem = mixed.Any(i => Tracks[i].Key == "Game") && mixed.Any(i => Tracks[i].Key == "System");
         // Game and system both in the mix: the output without our own sounds takes their place
         if (_mixSource is not null && gameAndSystem)
            mixed = [Tracks.Count, .. mixed.Where(i => Tracks[i].Key is not ("Game" or "System"))];
         // Every mixed input is brought to 48 kHz float stereo so amix gets one format.
         graph += string.Concat(mixed.Select(i => $";[{i + 1}:a]aresample=48000,aformat=sample_fmts=fltp:" +
            $"channel_layouts=stereo[m{i}]"));
         // amix needs at least two inputs, so a single one passes through anull. normalize=0 keeps
         // each input's level instead of dividing by the input count.
         graph += ";" + string.Concat(mixed.Select(i => $"[m{i}]"))
            + (mixed.Count == 1 ? "anull[amix]" : $"amix=inputs={mixed.Count}:normalize=0[amix]");
         maps.AddRange(["-map", "[amix]"]);
         // Output audio order is the mix, then every track in Tracks order. The mix source is
         // never mapped alone. AudioTitles is built in the same order and count, so the two must
         // change together.
         for (var i = 0; i < Tracks.Count; i++) maps.AddRange(["-map", $"{i + 1}:a"]);
      }
      // The video is mapped first, so it is stream 0 of the fragments and of the clips.
      List<string> args = [.. inputs, "-filter_complex", graph, "-map", "[enc]", .. maps];
      if (Tracks.Count > 0)
      {
         // The fragments carry the titles already: clips remux the same byte ranges and keep their metadata
         args.AddRange(["-c:a", "aac", "-b:a", "192k",
            .. TitleArgs(AudioTitles)]);
      }
      args.AddRange(Ff.EncoderArgs(s.Encoder, s.Quality, s.Fps));
      // A keyframe every second, each one starting a new fragment in the pipe;
      // the detection frames go to stdout
      args.AddRange(["-force_key_frames", "expr:gte(t,n_forced*1)",
         "-f", "mp4", "-movflags", "+frag_keyframe+empty_moov+default_base_moof+skip_trailer",
         @"\\.\pipe\" + _pipeName,
         "-map", "[det]", "-f", "rawvideo", "pipe:1"]);
      return args;
   }

   /// <summary>Metadata titles of the output audio tracks.</summary>
   public static List<string> TitleArgs(IReadOnlyList<string> titles)
      => [.. titles.SelectMany((t, j) => new[] { $"-metadata:s:a:{j}", "handler_name=" + t })];

   void OpenTracks()
   {
      // With a game running, its sound and the rest of the output are separate tracks;
      // otherwise the output without our own process, or the whole output device.
      if (!_s.Audio) return;
      try
      {
         var self = Environment.ProcessId;
         // When WXPC_SELF_IN_MIX is "1", both the mix source and the own-process loopback are
         // skipped.
         var selfInMix = Environment.GetEnvironmentVariable("WXPC_SELF_IN_MIX") == "1";
         if (GamePid() is { } pid)
         {
            try
            {
               Tracks.Add(AudioTrack.Process("Game", pid, true));
               Tracks.Add(AudioTrack.Process("System", pid, false));
               // MixHasGameAndSystem repeats the selection Cmd makes, including its fall back to
               // every track when none is picked, so a change to one needs the other. A game pid
               // equal to our own gets no separate mix source.
               if (pid != self && !selfInMix && MixHasGameAndSystem(_s))
               {
                  try { _mixSource = AudioTrack.Process("Mix", self, false); }
                  catch (Exception e) { Log.Warn("mix without our own sounds unavailable (" + e.Message + "): save cues may be heard in clips"); }
               }
            }
            catch (Exception e)
            {
               // A failure after Game was added disposes it too, so the fall back starts from no
               // tracks.
               foreach (var d in Tracks) d.Dispose();
               Tracks.Clear();
               Log.Warn("separate game sound unavailable (" + e.Message + "): one track of the output device");
            }
         }
         // This applies only without a chosen output device; a chosen device goes straight to its
         // loopback below.
         if (Tracks.Count == 0 && string.IsNullOrEmpty(_s.AudioDevice) && !selfInMix)
         {
            try { Tracks.Add(AudioTrack.Process("System", self, false)); }
            catch (Exception e) { Log.Warn("process loopback unavailable (" + e.Message + "): the output device as one track"); }
         }
         if (Tracks.Count == 0) Tracks.Add(AudioTrack.DeviceLoopback("System", _s.AudioDevice));
      }
      catch (Exception e)
      {
         // Inputs also covers the mix source.
         foreach (var d in Inputs) d.Dispose();
         Tracks.Clear();
         _mixSource = null;
         // Not an error: the recording goes on without sound, and the session says it is silent.
         Log.Warn(Loc.T("log.no_audio", e.Message));
         // Returning here also leaves the microphone out.
         return;
      }
      // The microphone is a track of its own
      if (_s.RecordMic)
      {
         // A failing microphone keeps the other tracks.
         try { Tracks.Add(AudioTrack.Microphone(_s.MicDevice)); }
         catch (Exception e) { Log.Warn("microphone not recorded: " + e.Message); }
      }
      AudioTitles.Clear();
      AudioTitles.Add("Mix");
      // With one track, the output has a single stream mapped straight from it and titled "Mix".
      // With several, it gets "Mix" plus one title per track, matching the maps in Cmd.
      if (Tracks.Count > 1) AudioTitles.AddRange(Tracks.Select(t => t.Key));
      // The process id and tick count keep pipe names apart across processes and restarts.
      var tag = $"{Environment.ProcessId}_{Environment.TickCount64}";
      // The pipes must exist before Cmd reads PipePath for the -i arguments.
      foreach (var t in Inputs) t.CreatePipe("wxpclips_" + tag + "_a_" + t.Key);
      Log.Info("audio tracks: " + string.Join(", ", Inputs.Select(t => t.Key + " = " + t.Source +
         $" ({t.Rate} Hz {t.SampleFormat})")));
   }

   /// <summary>True when the mix will hold both the game and the system sound.</summary>
   static bool MixHasGameAndSystem(Settings s)
      => (s.MixGame && s.MixSystem)
         || (!s.MixGame && !s.MixSystem && !(s.MixMic && s.RecordMic));

   /// <summary>The game's process id: WXPC_GAME_PID ("self" or a number), else the first running game exe.</summary>
   int? GamePid()
   {
      var fromEnv = Environment.GetEnvironmentVariable("WXPC_GAME_PID");
      if (fromEnv == "self") return Environment.ProcessId;
      if (int.TryParse(fromEnv, out var fixedPid)) return fixedPid;
      foreach (var exe in _s.GameExesList)
      {
         var procs = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe));
         try
         {
            if (procs.Length > 0) return procs[0].Id;
         }
         finally
         {
            // Every Process object is disposed, the returned one too; its Id is read before the
            // finally runs.
            foreach (var p in procs) p.Dispose();
         }
      }
      return null;
   }

   /// <summary>Starts recording the screen and audio.</summary>
   public void Start()
   {
      Directory.CreateDirectory(_tmp);
      Ring = new FragmentRing(_ringSecs, _ram ? null : _dir);
      _pipeName = $"wxpclips_{Environment.ProcessId}_mp4_{Environment.TickCount64}";
      // The server pipe exists before ffmpeg starts, so ffmpeg can open it as its mp4 output. It
      // allows one instance with 4 MiB buffers.
      _pipe = new NamedPipeServerStream(_pipeName,
         PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.None, 1 << 22, 1 << 22);
      // The connection is awaited on its own thread, because ffmpeg is only launched further down.
      new Thread(Bg.Guard(ReadPipe)) { IsBackground = true, Name = "mp4-ring" }.Start();
      OpenTracks();
      Marked = GpuMark.Use(_s);
      SiteMark.BeforeRecording();
      // Cmd reads Marked and _mark, so both are set before it.
      _mark = Marked ? Watermark.For(_s, _width, _height) : null;
      var args = Cmd();
      Log.Info("ffmpeg " + string.Join(" ", args.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a)));
      // Taken just before the tracks and ffmpeg start, because VideoStart is measured against this
      // instant.
      _audioStart = Stopwatch.GetTimestamp();
      foreach (var t in Inputs) t.Start(_audioStart);
      _proc = Ff.Start(_s.Ffmpeg, args, false, true, true);
      // Set before the watchdog starts. Left at zero, it would read as a stall on the first check.
      _lastFrameTicks = Environment.TickCount64;
      // stdout must be drained, because ffmpeg blocks once the pipe fills and the watchdog would
      // take that as a hang.
      new Thread(Bg.Guard(ReadFrames)) { IsBackground = true, Name = "det-reader", Priority = ThreadPriority.AboveNormal }.Start();
      new Thread(Bg.Guard(Watchdog)) { IsBackground = true, Name = "ff-watchdog" }.Start();
      new Thread(Bg.Guard(ReadErr)) { IsBackground = true, Name = "ff-stderr" }.Start();
   }

   /// <summary>Splits the mp4 stream from ffmpeg into fragments and stores them in the ring.</summary>
   void ReadPipe()
   {
      var pipe = _pipe!;
      try { pipe.WaitForConnection(); }
      catch (Exception e) when (e is IOException or ObjectDisposedException) { return; }
      var splitter = new Mp4Splitter();
      var buf = new byte[1 << 20];
      try
      {
         int n;
         while ((n = pipe.Read(buf, 0, buf.Length)) > 0)
            foreach (var (time, image) in splitter.Feed(buf.AsSpan(0, n)))
            {
               if (Ring is not { } ring) return;          // buffer stopped
               // The first fragment's time becomes the base, so ring times start at 0. CutParams
               // reports 0 until then.
               _base ??= time;
               // The init is replaced only when the splitter holds a new one; the reference check
               // skips the assignment on every other fragment.
               if (!ReferenceEquals(ring.Init, splitter.Init)) ring.Init = splitter.Init;
               ring.Add(time - _base.Value, image);
            }
      }
      catch (Exception e) when (e is IOException or InvalidDataException or ObjectDisposedException)
      {
         Log.Error("recording stream broken", e);
         // Killing ffmpeg ends ReadFrames, which then reports the error. During Stop this is
         // skipped.
         if (!_stopping) KillProc();
      }
      finally { pipe.Dispose(); }
   }

   void Watchdog()
   {
      // ffmpeg can stay alive while its capture hangs
      while (!_stopping && _proc is { HasExited: false })
      {
         Thread.Sleep(500);
         // The check runs every 500 ms, so a hang shows after 3 to 3.5 s.
         if ((Environment.TickCount64 - Interlocked.Read(ref _lastFrameTicks)) / 1000.0 > StallSecs && !_stopping)
         {
            // For wgc without a game in front, the timer restarts instead. _stalled is set before
            // the kill so ReadFrames reports a lost capture rather than ffmpeg's stderr.
            if (Capture == "wgc" && !GameInFront())
               Interlocked.Exchange(ref _lastFrameTicks, Environment.TickCount64);
            else { _stalled = true; KillProc(); return; }
         }
      }
   }

   /// <summary>True while a game exe is in the foreground; otherwise wgc may write no frames
   /// without being hung.</summary>
   bool GameInFront()
   {
      var exe = SystemInfo.ForegroundExe().exe;
      return _s.GameExesList.Any(g => string.Equals(g, exe, StringComparison.OrdinalIgnoreCase));
   }

   void ReadFrames()
   {
      var p = _proc!;
      var stream = p.StandardOutput.BaseStream;
      int size = _width * _height;
      long n = 0;
      try
      {
         while (true)
         {
            var buf = _framePool.TryTake(out var r) ? r : new byte[size];
            int off = 0;
            while (off < size)
            {
               int k = stream.Read(buf, off, size - off);
               if (k <= 0) break;
               off += k;
            }
            // A partial frame at the end of the stream is dropped and its buffer goes back to the
            // pool.
            if (off < size) { ReturnFrame(buf); break; }
            // Stream time counts frames at DetectFps, so frame 25 is 2.5 s.
            var t = n / (double)DetectFps;
            if (HasAudio)
            {
               // This is wall seconds since the audio start minus this frame's stream time. Frame
               // 10 (t = 1.0) arriving 1.4 s after the audio start gives 0.4. Later frames can
               // only add delivery delay, so the smallest value is kept.
               var v = (Stopwatch.GetTimestamp() - _audioStart) / (double)Stopwatch.Frequency - t;
               if (n == 0 || v < VideoStart) VideoStart = v;   // smallest delay seen
               if (n == 50) Log.Info($"video starts {VideoStart * 1000:F0} ms after the audio");
            }
            Volatile.Write(ref _streamTime, t);
            Interlocked.Exchange(ref _lastFrameTicks, Environment.TickCount64);
            Interlocked.Increment(ref FramesSeen);
            if (n == 0)
            {
               // Raise ffmpeg's GPU priority once it produces frames
               var gpu = Ff.BoostPriority(p.Id);
               Log.Info("ffmpeg GPU priority: " + (gpu.Length > 0 ? gpu : "not changed"));
            }
            // The buffer belongs to the callback from here on and comes back through ReturnFrame.
            _onFrame(t, buf);
            n++;
         }
      }
      catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException) { }
      if (_stopping) return;
      // Waiting for the exit lets the exit code and the stderr tail be complete.
      try { p.WaitForExit(5000); } catch (InvalidOperationException) { }
      string tail;
      lock (_errTail) tail = string.Join(" | ", _errTail);
      if (_stalled)
      {
         Log.Warn($"capture stalled {(Environment.TickCount64 - Interlocked.Read(ref _lastFrameTicks)) / 1000.0:F1}s; " +
            $"ffmpeg stderr: {(tail.Length > 0 ? tail : "-")}");
         _onError(Loc.T("log.capture_lost"));
         return;
      }
      lock (_errTail) tail = _errTail.Count > 0
         ? string.Join("\n", _errTail)
         : Loc.T("log.exit_code", SafeExitCode(p));
      _onError(Loc.T("log.rec_stopped", tail));
   }

   /// <summary>The exit code, or "?" while ffmpeg has not exited.</summary>
   static string SafeExitCode(Process p)
   {
      try { return p.ExitCode.ToString(); }
      catch (InvalidOperationException) { return "?"; }
   }

   void KillProc()
   {
      try { _proc?.Kill(entireProcessTree: true); }
      catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
   }

   /// <summary>Stops the recording and clears the ring.</summary>
   public void Stop()
   {
      // Set first so the reader threads and the watchdog treat the coming kill and pipe close as a
      // stop, not a failure.
      _stopping = true;
      foreach (var t in Inputs) t.Dispose();
      if (_proc is { } p)
      {
         KillProc();
         try { p.WaitForExit(5000); } catch (InvalidOperationException) { }
      }
      Interlocked.Exchange(ref _proc, null)?.Dispose();
      // Disposing also ends a ReadPipe still waiting for a connection.
      try { _pipe?.Dispose(); } catch (IOException) { }
      // A clip in progress still reads the ring: wait for it a little
      var end = Environment.TickCount64 + 3000;
      // Waits up to 3 seconds for cuts counted by BeginCut and EndCut.
      while (Volatile.Read(ref _cuts) > 0 && Environment.TickCount64 < end)
         Thread.Sleep(50);
      if (Volatile.Read(ref _cuts) > 0) Log.Warn("recording stopped with a clip still being cut");
      Ring?.Clear();
      Ring = null;
      _framePool.Clear();
      Bg.ReleaseMemory();
   }

   /// <summary>True while ffmpeg records.</summary>
   public bool Running => _proc is { HasExited: false };
   /// <summary>The ring is kept in RAM instead of files.</summary>
   public bool InRam => _ram;
   /// <summary>A watermark is drawn on the video; decided at each start.</summary>
   public bool Marked { get; private set; }
   volatile bool _gpuLost;
   /// <summary>The GPU capture was lost.</summary>
   public bool GpuLost => _gpuLost;
   Watermark.Placement? _mark;

   /// <summary>What a cut of the ring needs: video base, audio shift and track titles.</summary>
   public (double videoBase, double? shift, List<string> titles) CutParams()
      => (_base ?? 0, HasAudio ? AudioShift : null, AudioTitles.ToList());

   /// <summary>Subtracted from the measured video start to get the audio shift.</summary>
   const double DetectorDelay = 0.136;
   /// <summary>
   /// Example: VideoStart 0.4 s and AudioOffsetMs 50 give max(0, 0.4 - 0.136) - 0.05 = 0.214 s. A
   /// large AudioOffsetMs makes the shift negative.
   /// </summary>
   double AudioShift => HasAudio
      ? Math.Max(0, VideoStart - DetectorDelay) - _s.AudioOffsetMs / 1000.0 : 0;

   /// <summary>Cuts start..end of the ring into a clip file; returns the clip's start in stream time.</summary>
   public double? SaveClip(double start, double end, string outPath, double timeoutS = 15, bool faststart = true)
   {
      if (Ring is not { } ring) return null;
      var withAudio = HasAudio;
      var shift = AudioShift;
      // The audio is cut shift seconds beyond the video, so the ring must reach that far before
      // cutting.
      var need = end + Math.Max(0, shift);
      var until = Environment.TickCount64 + (long)(timeoutS * 1000);
      while ((ring.LastT ?? -1) < need && Environment.TickCount64 < until && Running)
         Thread.Sleep(200);
      if (ring.LastT is not { } last) { Log.Error($"cut impossible: empty ring (start={start:F1} end={end:F1} now={StreamTime:F1})", null); return null; }
      // A keyframe every second makes each fragment about one second long, so the buffer ends near
      // LastT + 1. Example: LastT 100 and shift 0.2 cap end at 100.8.
      end = Math.Min(end, last + 1 - Math.Max(0, shift));   // never beyond the end of the buffer
      if (end <= start) return null;
      return Cut(_s, ring, _base ?? 0, withAudio ? shift : null, AudioTitles,
         start, end, outPath, _tmp, faststart);
   }

   /// <summary>Writes start..end of the ring to a clip by stream copy; with an audio shift the
   /// audio is trimmed or delayed and encoded again.</summary>
   /// <returns>Stream time of the clip start, null if the cut failed.</returns>
   public static double? Cut(Settings s, FragmentRing ring, double baseT, double? shift,
      IReadOnlyList<string> titles, double start, double end, string outPath, string tmpDir,
      bool faststart = true)
   {
      var tmp = Path.Combine(tmpDir, $"cut_{Environment.ProcessId}_{Environment.TickCount64}.mp4");
      try
      {
         var shift0 = shift ?? 0;
         // The extra shift seconds are written so the shifted audio still covers the video up to
         // end.
         if (ring.WriteClip(start, end + Math.Max(0, shift0), tmp) is not { } cut) return null;
         var (segT, videoT) = cut;
         Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);
         List<string> args = ["-hide_banner", "-loglevel", "error", "-y", "-i", tmp];
         if (shift is not null)
         {
            // Video start in the recording clock, from the clip or else from the fragments;
            // the audio must start as much before it
            var v = videoT ?? segT + baseT;
            if (Environment.GetEnvironmentVariable("WXPC_CUT_CHECK") == "1")
               Log.Info($"cut start time: fragments {v:F4}, ffprobe {Ff.StartTime(s.Ffprobe, tmp):F4}");
            // Example: segT 50, baseT 2, shift 0.2 and v 52.05 give a lead of 0.15, so 0.15 s of
            // audio is trimmed. A negative lead instead delays every channel by -lead in
            // milliseconds.
            var lead = segT + baseT + shift0 - v;
            var trim = lead >= 0 ? $"atrim=start={Ff.Inv(lead, 4)},asetpts=PTS-STARTPTS"
               : "asetpts=PTS-STARTPTS,adelay=" + Ff.Inv(-lead * 1000, 0) + ":all=1";
            // At least one audio stream is filtered even with no titles, and each stream gets the
            // same trim.
            var n = Math.Max(1, titles.Count);
            args.AddRange(["-filter_complex",
               string.Join(";", Enumerable.Range(0, n).Select(j => $"[0:a:{j}]{trim}[a{j}]")),
               "-map", "0:v:0"]);
            args.AddRange(Enumerable.Range(0, n).SelectMany(j => new[] { "-map", $"[a{j}]" }));
            args.Add("-c:v");
            args.Add("copy");
            args.Add("-c:a");
            args.Add("aac");
            args.Add("-b:a");
            args.Add("192k");
            args.AddRange(TitleArgs(titles.Count > 0 ? titles : ["Mix"]));
         }
         else args.AddRange(["-map", "0:v:0", "-c", "copy"]);
         // The clip begins at segT, the first fragment written, so its length is end - segT and
         // the caller gets segT back rather than start. Example: segT 40 and end 60 give -t 20.
         args.AddRange(["-t", Ff.Inv(end - segT, 3), "-avoid_negative_ts", "make_zero"]);
         // faststart moves the index to the front of the file
         if (faststart) args.AddRange(["-movflags", "+faststart"]);
         var r = Ff.Run(s.Ffmpeg, [.. args, outPath], timeoutS: 60);
         // A zero-length output counts as a failure even with exit code 0.
         var ok = r.ExitCode == 0 && File.Exists(outPath) && new FileInfo(outPath).Length > 0;
         // This takes the last 500 characters of stderr, or all of it when shorter.
         if (!ok) Log.Error($"cut failed rc=" + r.ExitCode + ": " + r.Stderr[^Math.Min(500, r.Stderr.Length)..], null);
         return ok ? segT : null;
      }
      finally { try { File.Delete(tmp); } catch (IOException) { } }
   }
}
