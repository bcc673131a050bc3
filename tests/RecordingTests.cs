using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Text.Json.Nodes;
using BriteRia.Clips.Core;
using NAudio.Wave;
using OpenCvSharp;
using Xunit;

namespace BriteRia.Clips.Tests;

public class RecordingTests
{
    /// <summary>
    /// Recorder's own ffmpeg command, with the two Windows-only parts swapped for what Linux has:
    /// the named pipe is the Unix socket .NET serves it on, and the frames are in memory already
    /// (SourceOverride), so there is no GPU frame to download. Progress comes every half second
    /// rather than every 30 s.
    /// </summary>
    static string RecorderFfmpeg(string dir) => Script(dir, "ffmpeg-rec", $$"""
        args=(); prev=
        for a in "$@"; do
          case "$a" in
            '\\.\pipe\'*) a="unix:${TMPDIR:-/tmp}/CoreFxPipe_${a#'\\.\pipe\'}" ;;
            *hwdownload,format=bgra*) a="${a//hwdownload,format=bgra/format=yuv420p}" ;;
          esac
          [ "$prev" = -stats_period ] && a=0.5
          args+=("$a"); prev=$1; shift
        done
        exec "{{TestEnv.Ffmpeg}}" "${args[@]}"
        """);

    static string Script(string dir, string name, string body)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, "#!/usr/bin/env bash\n" + body + "\n");
#pragma warning disable CA1416 // the tests run on Linux
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
#pragma warning restore CA1416
        return path;
    }

    static string Run(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, exe + " failed: " + err.Result);
        return output.Trim();
    }

    /// <summary>key_frame of a file's first video frame: "1" for a keyframe.</summary>
    static string FirstFrame(string path) => Run("ffprobe", "-v", "error", "-select_streams", "v:0",
        "-read_intervals", "%+#1", "-show_entries", "frame=key_frame", "-of", "csv=p=0", path);

    static void WaitFor(Func<bool> done, int ms = 15000)
    {
        var end = Environment.TickCount64 + ms;
        while (!done()) { Assert.True(Environment.TickCount64 < end, "timed out"); Thread.Sleep(50); }
    }

    [Fact]
    public void RecorderKeepsTheCaptureInItsRingAndSavesTheLastSeconds()
    {
        var dir = TestEnv.Dir("rec-live");
        // Sound is on, but WASAPI can't be opened here: the recording goes on silently.
        var s = new Settings { Ffmpeg = RecorderFfmpeg(dir), BufferMode = "ram", Fps = 30, Audio = true };
        var errors = new List<string>();
        Recorder? rec = null;
        rec = new Recorder(s, 0, 0, "ddagrab", 160, 90, (_, buf) => rec!.ReturnFrame(buf), errors.Add)
        { SourceOverride = "testsrc2=s=160x90:r=30,realtime" };
        rec.Start();
        try
        {
            WaitFor(() => rec.StreamTime >= 3 && rec.CaptureFps > 0);
            var clip = Path.Combine(dir, "last.mp4");

            // 1.3..2.5 starts at the keyframe at 1 s, so the clip runs 1.5 s from there (and the
            // encoder's B-frame delay: the stand-in encodes with libx264).
            Assert.Equal(1.0, rec.SaveClip(1.3, 2.5, clip));
            Assert.Equal("1", FirstFrame(clip));
            Assert.InRange(Ff.Probe("ffprobe", clip).Duration, 1.5, 1.7);
            Assert.InRange(rec.CaptureFps, 5, 40);
            Assert.False(rec.GpuLost);
            Assert.False(rec.HasAudio);
        }
        finally { rec.Stop(); }
        Assert.Null(rec.Ring);
        Assert.Empty(errors);
    }

    [Fact]
    public async Task RecorderStopsWithFfmpegsErrorLinesAndNotesALostGpu()
    {
        var dir = TestEnv.Dir("rec-err");
        // What ffmpeg's stderr carries when the GPU goes away mid-capture: progress, then errors.
        var ffmpeg = Script(dir, "ffmpeg-lost", """
            printf 'frame=120\nfps=59.94\nbitrate=N/A\nout_time_us=2000000\nspeed=   0x\nprogress=continue\n' >&2
            echo '[ddagrab @ 0x55d0] AcquireNextFrame failed: DXGI_ERROR_DEVICE_REMOVED' >&2
            echo 'Error while filtering: Generic error in an external library' >&2
            sleep 1; exit 1
            """);
        var s = new Settings { Ffmpeg = ffmpeg, BufferMode = "ram" };
        var stopped = new TaskCompletionSource<string>();
        var rec = new Recorder(s, 0, 0, "ddagrab", 160, 90, (_, _) => { }, m => stopped.TrySetResult(m));
        rec.Start();
        var reason = await stopped.Task.WaitAsync(TimeSpan.FromSeconds(10));
        rec.Stop();

        Assert.Equal(Loc.T("log.rec_stopped", "[ddagrab @ 0x55d0] AcquireNextFrame failed: DXGI_ERROR_DEVICE_REMOVED\n"
            + "Error while filtering: Generic error in an external library"), reason);
        Assert.Equal(59.94, rec.CaptureFps);
        Assert.True(rec.GpuLost);
    }

    /// <summary>A capture that delivers what the test hands it (WASAPI is Windows-only).</summary>
    sealed class FakeCapture : IWaveIn
    {
        public WaveFormat WaveFormat { get; set; } = new(48000, 16, 2);
        public event EventHandler<WaveInEventArgs>? DataAvailable;
        public event EventHandler<StoppedEventArgs>? RecordingStopped { add { } remove { } }
        public bool Stopped;
        public void StartRecording() { }
        public void StopRecording() => Stopped = true;
        public void Dispose() { }
        public void Send(byte[] pcm) => DataAvailable?.Invoke(this, new WaveInEventArgs(pcm, pcm.Length));
    }

    [Fact]
    public async Task AudioTrackHandsTheSoundToFfmpegsPipeAndPadsSilenceWhileTheCaptureIsQuiet()
    {
        var cap = new FakeCapture();
        var track = (AudioTrack)Activator.CreateInstance(typeof(AudioTrack), BindingFlags.NonPublic | BindingFlags.Instance,
            null, ["System", "test", cap], null)!;
        var name = "brc_audio_" + Guid.NewGuid().ToString("N")[..8];
        track.CreatePipe(name);
        track.Start(Stopwatch.GetTimestamp());
        using var pipe = new NamedPipeClientStream(".", name, PipeDirection.In);
        pipe.Connect(5000);
        var sound = Enumerable.Repeat((byte)7, 4800 * 4).ToArray();     // 0.1 s of 16-bit stereo
        cap.Send(sound);

        // Half a second comes through: the sound, and silence around it as the clock runs on.
        var got = new byte[sound.Length * 5];
        await pipe.ReadExactlyAsync(got).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        int at = Array.IndexOf(got, (byte)7);
        Assert.True(at >= 0, "the sound never came");
        Assert.Equal(sound, got[at..(at + sound.Length)]);
        Assert.All(got[..at].Concat(got[(at + sound.Length)..]), b => Assert.Equal(0, b));
        Assert.True(track.Padded >= 4 * 4800, $"padded {track.Padded} frames");

        track.Stop();
        Assert.True(cap.Stopped);
        track.Dispose();
    }

    /// <summary>A recording's fragments in a ring, the way Recorder's ReadPipe stores them:
    /// 6 s of video with a keyframe every second and one audio track titled Mix.</summary>
    static (FragmentRing Ring, double Base) Recording(string dir)
    {
        var mp4 = Path.Combine(dir, "rec.mp4");
        Run("ffmpeg", ["-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", "testsrc2=s=160x90:r=30:d=6",
            "-f", "lavfi", "-i", "sine=frequency=440:sample_rate=48000:duration=6", "-map", "0:v", "-map", "1:a",
            "-c:a", "aac", "-b:a", "96k", .. Recorder.TitleArgs(["Mix"]), "-c:v", "libx264", "-preset", "ultrafast",
            "-pix_fmt", "yuv420p", "-force_key_frames", "expr:gte(t,n_forced*1)",
            "-f", "mp4", "-movflags", "+frag_keyframe+empty_moov+default_base_moof+skip_trailer", mp4]);
        var ring = new FragmentRing(60, Path.Combine(dir, "buffer"));
        var splitter = new Mp4Splitter();
        double? baseT = null;
        var bytes = File.ReadAllBytes(mp4);
        // Fed in pieces that split boxes, as the pipe delivers them.
        for (int off = 0; off < bytes.Length; off += 7000)
            foreach (var (t, frag) in splitter.Feed(bytes.AsSpan(off, Math.Min(7000, bytes.Length - off))))
            {
                baseT ??= t;
                ring.Init = splitter.Init;
                ring.Add(t - baseT.Value, frag);
            }
        return (ring, baseT!.Value);
    }

    [Fact]
    public async Task AfterGameCutsAPinnedBookmarkIntoTheLibraryOnceThePcIsIdle()
    {
        var dir = TestEnv.Dir("after-game");
        var s = new Settings { Ffmpeg = TestEnv.Ffmpeg, ClipsDir = Path.Combine(dir, "clips") };
        var lib = new Library(s.ClipsDir);
        var (ring, baseT) = Recording(dir);
        // The bookmark pins its window; the recording then ends and its ring is cleared.
        var pin = ring.Pin(2.4, 4.5);
        ring.Clear();

        bool busy = true;
        int asked = 0;
        var after = new AfterGame(s, () => { Interlocked.Increment(ref asked); return Volatile.Read(ref busy); });
        var saved = new TaskCompletionSource<Clip>();
        after.ClipSaved += c => saved.TrySetResult(c);
        after.AddBookmark(new AfterGame.Bookmark(pin, baseT, 0.1, ["Mix"], 2.4, 4.5, lib, "S1", DateTime.Now, true));
        after.Kick();
        WaitFor(() => Volatile.Read(ref asked) > 0);
        Assert.Equal(1, after.Waiting);           // the recorder is busy: nothing cut

        Volatile.Write(ref busy, false);
        after.Kick();
        var clip = await saved.Task.WaitAsync(TimeSpan.FromSeconds(20));

        Assert.Equal(0, after.Waiting);
        Assert.Equal([clip.Path], lib.Clips.Select(c => c.Path));
        Assert.Equal(("MANUAL", "manual", "S1"), (clip.Tag, clip.Source, clip.Session));
        // From the keyframe near 2 s (the muxer puts keyframes after the first one about 21 ms
        // late) to 4.5 s, with the audio shifted and still titled.
        Assert.InRange(clip.Duration, 2.4, 2.55);
        Assert.Equal("1", FirstFrame(clip.Path));
        Assert.Equal(["Mix"], Ff.Probe(s.Ffprobe, clip.Path).Audio);
        WaitFor(() => Directory.GetFiles(Path.Combine(dir, "buffer")).Length == 0);   // the pin lets its fragments go
    }

    [Fact]
    public void AFolderRingCutWhileTheRecordingTrimsItStillReadsEveryFragmentItTook()
    {
        // Half a second kept, a fragment every tenth of one: each Add trims the oldest file.
        var ring = new FragmentRing(0.5, Path.Combine(TestEnv.Dir("ring-trim"), "buffer")) { Init = new byte[16] };
        var frag = new byte[1 << 18];
        ring.Add(0, frag);
        var stop = false;
        var adding = Task.Run(() => { for (double t = 0.1; !Volatile.Read(ref stop); t += 0.1) ring.Add(t, frag); });
        var dst = Path.Combine(TestEnv.Dir("ring-trim-clip"), "clip.mp4");
        try
        {
            for (var end = Environment.TickCount64 + 1500; Environment.TickCount64 < end;)
                Assert.NotNull(ring.WriteClip(0, double.MaxValue, dst));
        }
        finally { Volatile.Write(ref stop, true); adding.Wait(); }
    }

    // A kill banner as the detector expects one: icons in a row (a bright hollow square each)
    // with a line of text-like bars under them.
    static Mat Banner(int icons, bool bars = true)
    {
        var m = new Mat(360, 640, MatType.CV_8UC1, Scalar.All(0x20));
        for (int i = 0; i < icons; i++)
        {
            int x = 296 - 20 * (icons - 1) + 40 * i;
            m.Rectangle(new OpenCvSharp.Rect(x, 120, 24, 24), Scalar.All(255), -1);
            m.Rectangle(new OpenCvSharp.Rect(x + 5, 125, 14, 14), Scalar.All(0x20), -1);
        }
        if (bars)
            foreach (var x in new[] { 288, 305, 322 })
                m.Rectangle(new OpenCvSharp.Rect(x, 160, 6, 16), Scalar.All(255), -1);
        return m;
    }

    [X64Fact]
    public void DetectorFindsTheBannerIconsAndTheTrackerMakesOneTripleOfThem()
    {
        var s = new Settings();
        using var one = Banner(1);
        var template = new Mat(one, new OpenCvSharp.Rect(294, 118, 28, 28)).Clone();
        var det = new Detector([template], s.Threshold, 360, 360, 1.0);
        var (rx, ry, rw, rh) = Detector.RoiRect(s.Roi, 640, 360);
        Detection Detect(Mat frame) { using var roi = new Mat(frame, new OpenCvSharp.Rect(rx, ry, rw, rh)); return det.Detect(roi); }

        using (var noBars = Banner(3, bars: false)) Assert.Equal(0, Detect(noBars).Count);

        // One icon for a second, then two, then three: the feed filling up in one fight.
        var tracker = new KillTracker(2, 2, s.MergeGapS, s.ConfirmFrames);
        var closed = new List<KillEvent>();
        var frames = new[] { Banner(0), Banner(1), Banner(2), Banner(3) };
        for (int n = 0; n < 100; n++)
        {
            var d = Detect(frames[n < 10 || n >= 40 ? 0 : n / 10]);
            if (n == 35) Assert.Equal([256 - rx, 296 - rx, 336 - rx], d.Hits.Select(h => h.X + 2));
            closed.AddRange(tracker.Feed(n / 10.0, d.Count, d.Hits));
        }
        foreach (var f in frames) f.Dispose();

        var ev = Assert.Single(closed);
        Assert.Equal((3, "TRIPLE"), (ev.Kills, ev.Tag));
        Assert.Equal([1.0, 2.0, 3.0], ev.KillTimes);
        Assert.Equal((0.0, 5.0), (ev.Start, ev.End));
        Assert.Null(tracker.Current);
    }

    [X64Fact]
    public void DeathWatchOpensOnTheIconAndReportsTheDeathOnceTheConfirmScreenShows()
    {
        // The death icon: a bright cross in the middle; the confirm screen: a striped banner below.
        using var icon = new Mat(360, 640, MatType.CV_8UC1, Scalar.All(0x20));
        icon.Line(new OpenCvSharp.Point(302, 172), new OpenCvSharp.Point(318, 188), Scalar.All(255), 4);
        icon.Line(new OpenCvSharp.Point(318, 172), new OpenCvSharp.Point(302, 188), Scalar.All(255), 4);
        using var screen = new Mat(360, 640, MatType.CV_8UC1, Scalar.All(0x20));
        for (int x = 220; x < 320; x += 10)
            screen.Rectangle(new OpenCvSharp.Rect(x, 270, 5, 30), Scalar.All(200), -1);
        using var empty = new Mat(360, 640, MatType.CV_8UC1, Scalar.All(0x20));
        string Png(Mat m, int x, int y, int w, int h)
        {
            using var crop = new Mat(m, new OpenCvSharp.Rect(x, y, w, h));
            return Convert.ToBase64String(crop.ImEncode(".png"));
        }
        var ev = SiteApi.ParseEvent(JsonNode.Parse($$"""
            { "key": "death", "templates": [{ "png": "{{Png(icon, 298, 168, 24, 24)}}" }],
              "roi": [0.4, 0.4, 0.2, 0.2], "threshold": 0.8, "confirm_frames": 2, "clip_before": 5,
              "confirm": { "templates": [{ "png": "{{Png(screen, 216, 266, 108, 38)}}" }],
                           "roi": [0.3, 0.7, 0.4, 0.2], "threshold": 0.8, "frames": 2 } }
            """)!);
        Assert.Equal((DetectionEvent.DeathKey, 5.0), (ev.Key, ev.ClipBefore));

        using var watch = new DeathWatch(ev, 360, 640, 360);
        Assert.True(watch.Usable && watch.Confirmed);
        var seen = new[] { empty, icon, icon, empty, screen, screen }
            .Select((f, i) => watch.Feed(10 + i, f)).ToList();

        Assert.Equal(new (DeathWatch.Kind, double)?[] { null, null, (DeathWatch.Kind.Opened, 11.0), null, null,
            (DeathWatch.Kind.Death, 11.0) }, seen);
        Assert.Null(watch.Open);
    }
}
