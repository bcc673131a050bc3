using System.ComponentModel;
using System.IO;
using System.Text;

namespace BriteRia.Clips.Core;

/// <summary>
/// One answer for "does hw ffmpeg apply the watermark?", used by the recorder when it decides whether the live clip
/// gets one. A test frame through <c>overlay_d3d11</c> and the hardware encoder decides it; the answer is kept for this
/// run and cached on disk per ffmpeg build, GPU driver and encoder.
///
/// Only <see cref="Ok"/> watermarks while recording.
/// </summary>
public static class GpuMark
{
    /// <summary>Path works.</summary>
    public const string Ok = "ok";
    /// <summary><c>overlay_d3d11</c> is not in this build.</summary>
    public const string NoFilter = "ffmpeg";
    /// <summary>The encoder is not a hardware one (NVENC or AMF).</summary>
    public const string NoEncoder = "encoder";
    /// <summary>Filter advertised, a frame did not come out (or the probe itself failed).</summary>
    public const string Failed = "failed";
    /// <summary>Turned off by <c>WXPC_GPU_MARK=0</c> or for the rest of this run.</summary>
    public const string Off = "off";
    /// <summary>Marked unsafe for this ffmpeg build and driver after it misbehaved while recording.</summary>
    public const string Unstable = "unstable";

    /// <summary>Why this run refused, null while it still may. Set once the recorder has seen a path misbehave.</summary>
    private static string? _off;

    /// <summary>
    /// Guards Known and _off; the probe itself runs outside it, so a slow ffmpeg never blocks Peek.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// This run's answers by key, filled from the probe or the disk cache.
    /// </summary>
    private static readonly Dictionary<string, string> Known = new();

    private static string CacheFile => Path.Combine(Paths.DataDir, "gpu_mark.txt");

    /// <summary>Whether the live recorder may watermark in the graph being built right now.</summary>
    public static bool Use(Settings s) =>
        s.Watermark && s.WatermarkWhen == "record" && Check(s.Ffmpeg, s.Encoder) == Ok;

    /// <summary>
    /// The answer known from this run or the disk cache, without probing; null when there is none yet.
    /// </summary>
    public static string? Peek(string ffmpeg, string encoder)
    {
        // The switch and Disable win over any cached answer, even an "ok" stored on disk.
        var forced = Forced();
        if (forced is not null) return forced;
        var key = Key(ffmpeg, encoder);
        lock (Gate)
        {
            // Without a key nothing is memoised, so Check probes again on every call.
            if (key is null) return null;
            if (Known.TryGetValue(key, out var hit)) return hit;
            var disk = FromDisk(key);
            // A disk hit is kept in Known, so the file is read at most once per key per run.
            if (disk is not null) return Known[key] = disk;
        }
        return null;
    }

    /// <summary>
    /// The answer, probing if nothing here or on disk has one. Memoised across processes per encoder build
    /// (<c>data/gpu_mark.txt</c>), so the probe happens at most once per ffmpeg or driver change.
    /// </summary>
    public static string Check(string ffmpeg, string encoder)
    {
        var have = Peek(ffmpeg, encoder);
        if (have is not null) return have;
        var key = Key(ffmpeg, encoder);
        // Callers racing past Peek may each probe; the last result stored stays.
        var result = Probe(ffmpeg, encoder);
        lock (Gate)
        {
            if (key is not null)
            {
                Known[key] = result;
                // Failed stays in memory only, so the next run probes again.
                if (result != Failed) ToDisk(key, result);
            }
        }
        Log.Info($"watermark while recording with {encoder}: " + (result == Ok ? "available" : $"not available ({result})"));
        return result;
    }

    /// <summary>
    /// Turns watermarking while recording off for the rest of this run; the first reason given is kept.
    /// </summary>
    public static void Disable(string why)
    {
        lock (Gate)
        {
            if (_off is not null) return;
            _off = why;
        }
        Log.Warn($"watermark while recording turned off for this run: {why}; marks are added on export instead");
    }

    /// <summary>
    /// Not for the rest of this run but for <b>this</b> ffmpeg + driver + encoder: the answer is stored as
    /// <see cref="Unstable"/> on disk until one of them changes. Falls back to <see cref="Disable"/> when no key can be made.
    /// </summary>
    public static void MarkUnstable(string ffmpeg, string encoder, string why)
    {
        var key = Key(ffmpeg, encoder);
        if (key is null) { Disable(why); return; }
        lock (Gate)
        {
            // Kept in Known as well, so this run stops at once without rereading the disk.
            Known[key] = Unstable;
            ToDisk(key, Unstable);
        }
        Log.Warn($"watermark while recording turned off for {encoder} until ffmpeg or the GPU driver changes: {why}; marks are added on export instead");
    }

    private static string? Forced()
    {
        // Read on every call, not cached.
        if (Environment.GetEnvironmentVariable("WXPC_GPU_MARK") == "0") return Off;
        lock (Gate) return _off is null ? null : Off;
    }

    private static string Probe(string ffmpeg, string encoder)
    {
        // Hardware is decided by the encoder name's suffix, e.g. "h264_nvenc" or "hevc_amf".
        if (!encoder.EndsWith("_nvenc") && !encoder.EndsWith("_amf")) return NoEncoder;
        try
        {
            var filters = Encoding.UTF8.GetString(Ff.Run(ffmpeg, ["-hide_banner", "-filters"], 10).Stdout);
            // The padding spaces stop a longer filter name that contains this one from counting.
            if (!filters.Contains(" overlay_d3d11 ")) return NoFilter;
            // One 0.1 s gray BGRA frame at 1280x720 through hwupload, the GPU watermark filter and
            // Recorder.EncChain.
            const int Width = 1280, Height = 720;
            var args = new List<string>
            {
                "-hide_banner", "-loglevel", "error",
                "-init_hw_device", "d3d11va=d", "-filter_hw_device", "d",
                "-f", "lavfi", "-i", $"color=c=gray:s={Width}x{Height}:d=0.1,format=bgra",
                "-frames:v", "1",
                "-vf", $"hwupload,{Watermark.GpuFilter(Width, Height, Watermark.File)},{Recorder.EncChain(encoder)}"
            };
            args.AddRange(Ff.EncoderArgs(encoder, 23, 60));
            args.AddRange(["-f", "null", "-"]);
            var r = Ff.Run(ffmpeg, args, 20);
            if (r.ExitCode == 0) return Ok;
            // Only the last 400 characters of stderr are logged; Math.Min keeps a shorter or empty
            // stderr in range.
            Log.Warn($"watermark while recording: test frame failed rc={r.ExitCode}: " + r.Stderr[^Math.Min(400, r.Stderr.Length)..].Trim());
            return Failed;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or Win32Exception)
        {
            Log.Warn("watermark while recording: probe failed: " + ex.Message);
            return Failed;
        }
    }

    /// <summary>ffmpeg file + driver stamp + encoder: what the cached answer is valid for. Null when the file can't be read.</summary>
    private static string? Key(string ffmpeg, string encoder)
    {
        try
        {
            var file = new FileInfo(ffmpeg);
            if (!file.Exists) return null;
            // A link is followed to its final target, so the stamp describes the binary that actually runs.
            if (file.ResolveLinkTarget(true) is FileInfo real) file = real;
            // Replacing the binary changes its length or write time, and a driver update changes
            // the GPU stamp, so either gives a new key and a fresh probe.
            return $"{file.FullName}|{file.Length}|{file.LastWriteTimeUtc.Ticks}|{encoder}|{SystemInfo.GpuStamp()}"
                .ReplaceLineEndings(";").Replace('\t', ' ');   // one line per entry, and FromDisk splits on '\t'
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    private static string? FromDisk(string key)
    {
        try
        {
            // A missing file reports a write time in 1601, so it counts as stale; a file not
            // rewritten for 7 days is ignored whole.
            if (DateTime.UtcNow - File.GetLastWriteTimeUtc(CacheFile) > TimeSpan.FromDays(7)) return null;
            foreach (var line in File.ReadAllLines(CacheFile))
            {
                var p = line.Split('\t');
                // Tabs are stripped from keys, so a valid entry splits into exactly two fields.
                if (p.Length == 2 && p[0] == key) return p[1];
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return null;
    }

    private static void ToDisk(string key, string result)
    {
        try
        {
            Directory.CreateDirectory(Paths.DataDir);
            // A stale cache is dropped whole; otherwise any old entry for this key goes and at
            // most 7 others stay, so the file never passes 8 lines.
            var lines = File.Exists(CacheFile) && DateTime.UtcNow - File.GetLastWriteTimeUtc(CacheFile) < TimeSpan.FromDays(7)
                ? File.ReadAllLines(CacheFile).Where(l => !l.StartsWith(key + "\t")).TakeLast(7).ToList()
                : [];
            lines.Add(key + "\t" + result);
            // Write-then-rename, so a reader never sees a half-written file.
            var tmp = CacheFile + ".tmp";
            File.WriteAllLines(tmp, lines);
            File.Move(tmp, CacheFile, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed save leaves the answer in Known for this run only.
            Log.Warn("watermark probe not saved: " + ex.Message);
        }
    }
}
