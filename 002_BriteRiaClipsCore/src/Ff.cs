/*
 * Runs ffmpeg and ffprobe as child processes and turns their output into results: media probes,
 * single PNG frames, monitor captures, the list of working encoders and the arguments for each
 * encoder. Start tries to add each child to one job object set to kill on close, so assigned
 * children die with this process. Run counts live runs for Working and hands off to RunOne. RunOne
 * drains both output pipes while it waits, and on timeout or cancellation it kills the whole
 * process tree. AvailableEncoders test-encodes each candidate, and CachedEncoders saves that list
 * in a two-line file keyed on the executable, the candidate order and a GPU stamp.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BriteRia.Clips.Core;

public static class Ff {
    /// <summary>
    /// Built once, when the type is first used, and never closed here, so the kill-on-close limit
    /// takes effect when the handle is released at process exit.
    /// </summary>
    private static readonly nint Job = CreateKillOnCloseJob();

    private static nint CreateKillOnCloseJob() {
        nint job = Native.CreateJobObject(0, null);
        // 0x2000 = JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE
        Native.JobExtendedLimit info = new() { Basic = { LimitFlags = 0x2000u } };
        // 9 = JobObjectExtendedLimitInformation
        Native.SetInformationJobObject(job, 9,
            ref info, Marshal.SizeOf<Native.JobExtendedLimit>());
        return job;
    }

    public static Process Start(string exe, IEnumerable<string> args,
        bool stdin = false, bool stdout = true, bool stderr = true) {
        // Setting a stderr encoding without redirecting stderr makes Process.Start throw, hence
        // null when stderr is false; UseShellExecute must be false for any redirection.
        ProcessStartInfo psi = new(exe) {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = stdin,
            RedirectStandardOutput = stdout,
            RedirectStandardError = stderr,
            StandardErrorEncoding = stderr ? Encoding.UTF8 : null,
        };
        // ArgumentList quotes each entry on its own, so a path containing spaces reaches the child
        // as one argument.
        foreach (string a in args) {
            psi.ArgumentList.Add(a);
        }
        Process p = Process.Start(psi) ?? throw new InvalidOperationException(Loc.T("error.start_failed", exe));
        // p.Handle throws InvalidOperationException if the child has already exited; such a child
        // is simply left out of the job.
        try {
            Native.AssignProcessToJobObject(Job, p.Handle);
        } catch (InvalidOperationException) {
        }
        return p;
    }

    /// <summary>
    /// Maps the GPU scheduling levels that BoostPriority tries to the names it returns.
    /// </summary>
    private static readonly Dictionary<int, string> GpuPriorityNames = new()
        { [5] = "realtime", [4] = "high", [3] = "above normal" };
    /// <summary>
    /// Number of Run calls in flight; changed only through Interlocked, so concurrent runs on
    /// different threads count correctly.
    /// </summary>
    private static int _running;
    /// True while any background ffmpeg/ffprobe run is alive.
    public static bool Working => Volatile.Read(ref _running) > 0;

    public static RunResult Run(string exe, IEnumerable<string> args, double timeoutS = 60,
        bool lowPriority = false, CancellationToken cancel = default, Action<long>? onTime = null) {
        // The decrement sits in finally, so a throw from RunOne cannot leave Working stuck at
        // true.
        Interlocked.Increment(ref _running);
        try {
            return RunOne(exe, args, timeoutS, lowPriority, cancel, onTime);
        } finally {
            Interlocked.Decrement(ref _running);
        }
    }

    private static RunResult RunOne(string exe, IEnumerable<string> args, double timeoutS,
        bool lowPriority, CancellationToken cancel, Action<long>? onTime) {
        using Process p = Start(exe, args);
        if (lowPriority) {
            try {
                p.PriorityClass = ProcessPriorityClass.Idle;
            } catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) {
            }
        }
        using CancellationTokenRegistration reg = cancel.Register(() => {
            // Kills the whole tree on cancellation. The registration is declared after the
            // process, so it is disposed first and the callback cannot fire on a disposed Process.
            try {
                p.Kill(true);
            } catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) {
            }
        });
        // Stdout and stderr are drained at the same time; otherwise a child filling one pipe would
        // block and WaitForExit would run until the timeout. With onTime set, stdout is read as
        // progress lines instead of being kept.
        Task<byte[]> stdout = Task.Run(() => {
            if (onTime != null) {
                while (p.StandardOutput.ReadLine() is string l) {
                    if (ProgressTime(l) is long t) {
                        onTime(t);
                    }
                }
                // In progress mode the raw output is dropped, so the caller gets an empty Stdout.
                return Array.Empty<byte>();
            }
            using MemoryStream ms = new();
            p.StandardOutput.BaseStream.CopyTo(ms);
            return ms.ToArray();
        });
        Task<string> stderr = p.StandardError.ReadToEndAsync();
        // After a kill, the wait without a timeout both reaps the child, so ExitCode can be read,
        // and lets the redirected streams reach end of file.
        if (!p.WaitForExit(TimeSpan.FromSeconds(timeoutS))) {
            try {
                p.Kill(true);
            } catch (InvalidOperationException) {
            }
            p.WaitForExit();
        }
        int code = p.ExitCode;
        // The pipes close once the child has exited, so these blocking waits end after the readers
        // hit end of stream.
        byte[] output = stdout.GetAwaiter().GetResult();
        return new RunResult(code, output, stderr.GetAwaiter().GetResult());
    }

    /// Microseconds from an ffmpeg -progress "out_time_us=" line, else null.
    public static long? ProgressTime(string line) {
        // For "out_time_us=1500000" the key matches and 1500000 is returned. "out_time_us=N/A"
        // fails to parse and gives null, as does a line with no '=' or one starting with '='.
        int eq = line.IndexOf('=');
        if (eq <= 0 || line[..eq] != "out_time_us"
            || !long.TryParse(line[(eq + 1)..], out long us) || us < 0) {
            return null;
        }
        return us;
    }

    /// Returns "" when not granted — caller should ignore it.
    public static string BoostPriority(int pid) {
        // 0x0600 = PROCESS_SET_INFORMATION | PROCESS_QUERY_INFORMATION
        nint h = Native.OpenProcess(0x0600u, false, pid);
        // OpenProcess returns 0 on failure.
        if (h == 0) {
            return ""; // protected or gone
        }
        try {
            // 0x8000 = ABOVE_NORMAL_PRIORITY_CLASS
            Native.SetPriorityClass(h, 0x8000u);
            // Tries the GPU levels from highest to lowest and returns the name of the first one
            // accepted (status 0). The result reflects only the GPU call, not SetPriorityClass.
            foreach (int level in new[] { 5, 4, 3 }) {
                if (Native.D3DKMTSetProcessSchedulingPriorityClass(h, level) == 0) {
                    return GpuPriorityNames[level];
                }
            }
            return "";
        } finally {
            // Runs on every path, including the early return from inside the loop.
            Native.CloseHandle(h);
        }
    }

    /// <summary>
    /// Preference order. AvailableEncoders keeps this order, and it is part of the cache key, so
    /// reordering it invalidates saved caches.
    /// </summary>
    private static readonly string[] EncoderOrder =
        ["av1_nvenc", "h264_nvenc", "hevc_nvenc", "av1_amf", "h264_amf", "hevc_amf", "h264_mf"];

    public const string CpuEncoder = "h264_mf";

    /// <summary>Encoders that work on THIS machine, best first. Builds differ.</summary>
    public static List<string> AvailableEncoders(string ffmpeg) {
        // The -encoders listing shows what the build was compiled with. A listed hardware encoder
        // can still fail on this machine, so each match is test-encoded.
        string names = Encoding.UTF8.GetString(
            Run(ffmpeg, ["-hide_banner", "-encoders"], 10).Stdout);
        List<string> working = new();
        foreach (string enc in EncoderOrder) {
            // real regex word boundary
            if (!Regex.IsMatch(names, "\\b" + enc + "\\b")) {
                continue;
            }
            // The CPU encoder is tested with the real flags from EncoderArgs (quality 21, 144
            // fps), so the production arguments themselves are checked. GPU encoders get only -c:v
            // on a smaller source.
            List<string> codec = enc == CpuEncoder
                ? ["-f", "lavfi", "-i", "color=s=1280x720:r=288:d=0.1",
                   "-frames:v", "1", ..EncoderArgs(enc, 21, 144)]
                : ["-f", "lavfi", "-i", "color=s=640x360:d=0.1",
                   "-frames:v", "1", "-c:v", enc];
            // Encodes one frame into the null muxer; only the exit code decides. Only a failing
            // CPU encoder is logged, and any other failure is skipped without a message.
            RunResult t = Run(ffmpeg, ["-hide_banner", "-loglevel", "error",
                ..codec, "-f", "null", "-"], 15);
            if (t.ExitCode != 0) {
                if (enc == CpuEncoder) {
                    Log.Warn($"CPU encoder {enc} unavailable rc={t.ExitCode}: {t.Stderr.Trim()}");
                }
                continue;
            }
            working.Add(enc);
        }
        return working;
    }

    /// <summary>AvailableEncoders runs one driver probe per encoder, once per launch
    /// otherwise. The list only changes when the build, the encoder order or the GPU
    /// does, so a small cache keyed on those lets restarts skip it. Any doubt ->
    /// live probe.</summary>
    public static List<string> CachedEncoders(string ffmpeg, string current) {
        string key;
        try {
            FileInfo fi = new(ffmpeg);
            // ResolveLinkTarget(true) follows a chain of links to the final file and returns null
            // for a plain file. Size and write time are then taken from the real binary.
            if (fi.ResolveLinkTarget(true) is FileInfo target) {
                fi = target; // through a link to the real file
            }
            key = ($"{fi.FullName}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}|" +
                  $"{string.Join(",", EncoderOrder)}|{SystemInfo.GpuStamp()}")
                .ReplaceLineEndings(";");
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException) {
            // If the key cannot be built, the result is probed live and nothing is cached.
            return AvailableEncoders(ffmpeg);
        }
        try {
            // A missing file throws FileNotFoundException, an IOException, and falls through to a
            // live probe. Example: a cache of just "h264_mf", or one lacking current (such as
            // "hevc_nvenc"), is rejected and probed again.
            string[] lines = File.ReadAllLines(EncoderCacheFile);
            // 7 days, not forever: the stamp can miss a driver swap or reinstall;
            // this is what the user pays when that happens.
            if (DateTime.UtcNow - File.GetLastWriteTimeUtc(EncoderCacheFile)
                    < TimeSpan.FromDays(7) && lines.Length == 2 && lines[0] == key
                && lines[1].Split(',', StringSplitOptions.RemoveEmptyEntries) is { Length: > 0 } cached
                // a cache claiming ONLY the CPU encoder hid every GPU one: a
                // probe that ran before the drivers came back
                && cached.Any(e => e != CpuEncoder) && cached.Contains(current)) {
                return cached.ToList();
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
        }
        // A fresh result holding only the CPU encoder is still saved, but the next launch rejects
        // it and probes again.
        List<string> fresh = AvailableEncoders(ffmpeg);
        try {
            Directory.CreateDirectory(Paths.DataDir);
            // temp + move: a power cut between open and write must not brick the
            // next launch with a truncated cache.
            string tmp = EncoderCacheFile + ".tmp";
            File.WriteAllLines(tmp, [key, string.Join(",", fresh)]);
            File.Move(tmp, EncoderCacheFile, overwrite: true);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            Log.Warn("encoder list not saved: " + ex.Message);
        }
        return fresh;
    }

    private static string EncoderCacheFile => Path.Combine(Paths.DataDir, "encoders.txt");

    /// <summary>
    /// Empty ffprobe output is parsed as "{}", giving zeros instead of a JsonException.
    /// </summary>
    public static ProbeInfo Probe(string ffprobe, string path) {
        RunResult r = Run(ffprobe, [
            "-v", "error", "-show_entries", "format=duration:stream=codec_type,width,height,r_frame_rate,color_space:stream_tags=handler_name,title",
            "-of", "json", path], 30);
        try {
            using JsonDocument doc = JsonDocument.Parse(
                r.Stdout.Length > 0 ? r.Stdout : "{}"u8.ToArray());
            JsonElement root = doc.RootElement;
            double dur = 0;
            if (root.TryGetProperty("format", out JsonElement f) && f.TryGetProperty("duration", out JsonElement d)) {
                // ffprobe's JSON gives duration as a string. It is parsed with the invariant
                // culture, and a failed parse leaves 0.
                double.TryParse(d.GetString(), System.Globalization.CultureInfo.InvariantCulture, out dur);
            }
            int w = 0, h = 0;
            bool audio = false;
            string cs = "";
            List<string> tracks = new();
            if (root.TryGetProperty("streams", out JsonElement streams)) {
                foreach (JsonElement s in streams.EnumerateArray()) {
                    // Gives "" when the stream has no tags or no such key, so callers never see
                    // null.
                    string tag(string k) {
                        return s.TryGetProperty("tags", out JsonElement t)
                            && t.TryGetProperty(k, out JsonElement v) ? v.GetString() ?? "" : "";
                    }
                    string? kind = s.TryGetProperty("codec_type", out JsonElement t) ? t.GetString() : "";
                    if (kind == "audio") {
                        audio = true;
                        // "SoundHandler" is the muxer's default handler_name, not a track name
                        tracks.Add(tag("handler_name") is {Length: > 0} handler
                            and not "SoundHandler" ? handler : tag("title") ?? "");
                    }
                    // Size and color space come from the first video stream that leaves a nonzero
                    // width. If the first one reports width 0, a later one can fill them in.
                    if (kind == "video" && w == 0) {
                        w = s.TryGetProperty("width", out JsonElement wj) ? wj.GetInt32() : 0;
                        h = s.TryGetProperty("height", out JsonElement hj) ? hj.GetInt32() : 0;
                        cs = s.TryGetProperty("color_space", out JsonElement c) ? c.GetString() ?? "" : "";
                    }
                }
            }
            return new ProbeInfo(dur, w, h, audio, cs, tracks);
        } catch (JsonException) {
            // Malformed JSON gives zeros and a null track list, not an empty one.
            return new ProbeInfo(0, 0, 0, false, "", null);
        }
    }

    /// <summary>
    /// csv=p=0 prints the bare value. "1.400000" gives 1.4, while "N/A" or empty output gives null.
    /// </summary>
    public static double? StartTime(string ffprobe, string path) {
        RunResult r = Run(ffprobe, [
            "-v", "error", "-show_entries", "format=start_time", "-of", "csv=p=0", path], 30);
        string s = Encoding.UTF8.GetString(r.Stdout).Trim();
        return double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double v)
            ? v : null;
    }

    /// <summary>
    /// -ss placed before -i seeks the input. t is written with three decimals (12.3456 becomes
    /// "12.346"). Only the presence of bytes is checked, not the exit code.
    /// </summary>
    public static byte[]? FrameAt(string ffmpeg, string path, double t) {
        RunResult r = Run(ffmpeg, [
            "-hide_banner", "-loglevel", "error", "-ss", Inv(t, 3), "-i", path,
            "-frames:v", "1", "-f", "image2pipe", "-c:v", "png", "-"], 30);
        return r.Stdout.Length > 0 ? r.Stdout : null;
    }

    /// <summary>
    /// ddagrab frames live in GPU memory, so hwdownload,format=bgra copies them to system memory
    /// before the PNG encode. Success needs exit code 0 and some bytes.
    /// </summary>
    public static byte[]? GrabMonitor(string ffmpeg, int idx) {
        RunResult r = Run(ffmpeg, ["-hide_banner", "-loglevel", "error", "-f", "lavfi",
            "-i", $"ddagrab=output_idx={idx}:framerate=10:draw_mouse=0",
            "-frames:v", "1", "-vf", "hwdownload,format=bgra",
            "-f", "image2pipe", "-c:v", "png", "-"], 10);
        return r.ExitCode == 0 && r.Stdout.Length > 0 ? r.Stdout : null;
    }

    /// <summary>
    /// GOP equals fps, at least 1, so there is one keyframe per second at that rate. Media
    /// Foundation quality is clamp(119 - 3q, 1, 100): q 21 gives 56, q 6 gives 100 (clamped from
    /// 101), q 40 gives 1.
    /// </summary>
    public static List<string> EncoderArgs(string encoder, int quality, int fps) {
        string gop = Math.Max(1, fps).ToString();
        // AV1 on NVENC uses cq = quality + 11, so 21 becomes 32. H.264 and HEVC use quality
        // unchanged.
        if (encoder.EndsWith("_nvenc")) {
            // -g: the written output GOP, for the trim keyframe count; forced-idr:
            // full decodability for a plain -c:v copy (non-IDR keyframes break
            // seek-only tools: "non-existing SPS 0 referenced" / "PPS id out of
            // range").
            return ["-c:v", encoder, "-preset", "p4", "-tune", "hq", "-rc", "vbr", "-b:v", "0",
                "-g", gop, "-forced-idr", "1",
                ..encoder.StartsWith("av1")
                    ? ["-cq", (quality + 11).ToString(), "-highbitdepth", "1",
                       "-temporal-aq", "1"]
                    : (IEnumerable<string>)["-cq", quality.ToString()]];
        }
        // AMF constant-QP: P frames use quality + 2, so quality 21 gives qp_i 21 and qp_p 23.
        if (encoder.EndsWith("_amf")) {
            return ["-c:v", encoder, "-quality", "balanced", "-rc", "cqp",
                "-qp_i", quality.ToString(), "-qp_p", (quality + 2).ToString(), "-g", gop];
        }
        // bitrate mode was rejected (rapid motion is exactly what it starves).
        return [..MfArgs("quality", Math.Clamp(119 - 3 * quality, 1, 100).ToString()),
            "-g", gop];
    }

    /// <summary>Media Foundation has no CRF: "quality" mode takes a 1-100 value,
    /// any other rate-control mode takes the value as the bitrate.</summary>
    public static List<string> MfArgs(string mode, string value) {
        List<string> a = ["-c:v", "h264_mf",
            // -hw_encoding 0: no silent hardware fallback while the name says CPU;
            // 100 = H.264 High (77 Main, 66 Baseline).
            "-hw_encoding", "0", "-profile:v", "100"];
        a.Add("-rate_control");
        a.Add(mode);
        // Quality mode sends value as -quality; any other mode sends it as -b:v.
        a.AddRange(mode == "quality" ? ["-quality", value] : ["-b:v", value]);
        a.Add("-fpsmax");
        a.Add("172");
        return a;
    }

    /// <summary>
    /// The invariant culture always writes '.' as the decimal point whatever the user's locale,
    /// which ffmpeg needs; Inv(2.5, 3) gives "2.500".
    /// </summary>
    public static string Inv(double v, int decimals) {
        return v.ToString("F" + decimals, System.Globalization.CultureInfo.InvariantCulture);
    }
}
