using System.IO;
using System.Text;

namespace BriteRia.Clips.Core;

/// <summary>
/// ffmpeg editing for clips: trims, watermarks, recompression and montages.
///
/// Formats:
/// - Original: a trim stream copies where it can; a watermark re-encodes at the original size.
/// - Compact and Small: re-encode to at most 1080p60 (Small uses AV1 on NVENC and AMF).
/// </summary>
public static class ClipTools
{
    public static Dictionary<string, (string Name, string Hint)> Formats => new()
    {
        ["compact"] = (Loc.T("format.compact.name"), Loc.T("format.compact.hint")),
        ["small"] = (Loc.T("format.small.name"), Loc.T("format.small.hint")),
        ["original"] = (Loc.T("format.original.name"), Loc.T("format.original.hint")),
    };

    /// <summary>
    /// Quality-driven encoder for Compact and Small, falling back to Media Foundation when neither
    /// NVENC nor AMF is selected.
    /// </summary>
    internal static List<string> CompactEncoder(Settings s, string fmt)
    {
        var small = fmt == "small";
        if (s.Encoder.EndsWith("_nvenc"))
            return ["-c:v", small ? "av1_nvenc" : "h264_nvenc", "-preset", "p5", "-tune", "hq", "-rc", "vbr",
                "-cq", small ? "36" : "28", "-b:v", "0", "-maxrate", small ? "8M" : "12M", "-bufsize", small ? "16M" : "24M"];
        if (s.Encoder.EndsWith("_amf"))
            return ["-c:v", small ? "av1_amf" : "h264_amf", "-quality", "quality", "-rc", "cqp",
                "-qp_i", small ? "30" : "24", "-qp_p", small ? "32" : "26"];
        return Ff.MfArgs("quality", "47");
    }

    /// <summary>Retags an RGB-tagged (gbr) capture with BT.709 primaries and transfer instead of converting it.</summary>
    public static string FixColorTags(ProbeInfo info) =>
        info.ColorSpace == "gbr" ? "setparams=colorspace=bt470bg:range=tv:color_primaries=bt709:color_trc=bt709" : "";

    /// <summary>Encoder settings for a full-length capture: the selected encoder at the chosen quality and bitrate caps,
    /// 60 fps.</summary>
    public static List<string> FullEncoder(Settings s)
    {
        // A quality of 20 gives 18, and anything below 16 floors at 14.
        var enc = Ff.EncoderArgs(s.Encoder, Math.Max(14, s.Quality - 2), 60);
        if (s.Encoder.EndsWith("_nvenc"))
            enc.AddRange(["-maxrate", "200M", "-bufsize", "400M"]);
        return enc;
    }

    public static bool TenBit(List<string> enc) => enc.Contains("-highbitdepth");

    /// <summary>Pixel format the encoder wants: p010le for the ten-bit profiles.</summary>
    public static string EncoderFormat(List<string> enc) => TenBit(enc) ? "format=p010le" : "format=yuv420p";

    /// <summary>
    /// Empty parts are dropped, and an all-empty chain becomes the passthrough filter "null", so
    /// -vf always gets a valid filter. ("a","","b") gives "a,b".
    /// </summary>
    private static string Chain(params string[] parts) => string.Join(",", parts.Where(p => p.Length > 0)) is { Length: > 0 } s ? s : "null";

    /// <summary>
    /// Re-encode src→outPath. start/dur null = whole file. A watermark always re-encodes so it
    /// can be drawn; the rest follows fmt. Returns false, with whatever ffmpeg said in the log.
    /// </summary>
    public static bool Encode(Settings s, string src, string outPath, string fmt,
        double? start = null, double? dur = null, bool watermark = false, bool exact = false, AudioPick? pick = null,
        bool lowPriority = false, CancellationToken cancel = default, Action<long>? onTime = null)
    {
        // The picker needs the audio mixed in a filter graph, which stream copy cannot do.
        if (pick is not null) exact = true;
        // -ss before -i seeks the input, and -t after it limits the output.
        var pre = start is { } st ? new List<string> { "-ss", Ff.Inv(st, 3) } : new();
        var post = dur is { } d ? new List<string> { "-t", Ff.Inv(d, 3) } : new();
        var baseArgs = new List<string> { "-hide_banner", "-loglevel", "error", "-y" };
        var nvenc = s.Encoder.EndsWith("_nvenc");
        // Each candidate writes the same output; the next one is only tried when the one before fails.
        // Plain copy has a single candidate: there is nothing to retry and nothing that depends on the encoder.
        var candidates = new List<List<string>>();
        if (fmt == "original" && !watermark && !exact)
        {
            // -avoid_negative_ts make_zero shifts a copied cut so its timestamps start at zero.
            // The "?" on 0:a lets a clip without audio pass.
            candidates.Add([..baseArgs, ..pre, "-i", src, ..post, "-map", "0:v:0", "-map", "0:a?", "-c", "copy", "-avoid_negative_ts", "make_zero"]);
        }
        else if (!watermark && !exact)
        {
            // Software decoding is only tried once the GPU path fails, so one bad clip costs a retry instead of every encode taking the slow road.
            foreach (var gpu in new[] { true, false })
            {
                var enc = CompactEncoder(s, fmt);
                // On the CUDA path, scale_cuda already outputs nv12 on the GPU, so no pixel format
                // filter is added. Width -2 keeps the aspect even, and 1440p becomes 1080p while
                // 720p stays.
                var chain = Chain("fps='min(source_fps,60)'", nvenc && gpu ? "scale_cuda=w=-2:h='min(1080,ih)':format=nv12" : "scale=w=-2:h='min(1080,ih)'", nvenc && gpu ? "" : EncoderFormat(enc));
                var hw = nvenc && gpu ? new List<string> { "-hwaccel", "cuda", "-hwaccel_output_format", "cuda" } : new List<string>();
                candidates.Add([..baseArgs, ..hw, ..pre, "-i", src, ..post, "-map", "0:v:0", "-map", "0:a?", "-vf", chain, ..enc, "-g", "120", "-c:a", "aac", "-b:a", "160k"]);
            }
        }
        else
        {
            var info = Ff.Probe(s.Ffprobe, src);
            var ix = watermark ? 1 : -1;
            var copy = fmt == "original";
            var th = copy ? info.Height : Math.Min(1080, info.Height);
            // The width follows the aspect ratio, rounded to even. 2560x1440 at 1080 gives 1920
            // and 3440x1440 gives 2580. A zero height keeps the width to avoid dividing by zero.
            var tw = info.Height > 0 ? (int)Math.Round((info.Width * th / (double)info.Height) / 2.0) * 2 : info.Width;
            var enc = copy ? FullEncoder(s) : CompactEncoder(s, fmt);
            // Compact and Small cap at 1080p60; the full copy keeps its resolution and frame rate. Both end in the encoder's pixel format.
            var chain = Chain(FixColorTags(info), copy ? "" : $"fps='min(source_fps,60)',scale={tw}:{th}");
            var mark = watermark ? Watermark.For(s, tw, th) : null;
            var video = mark is not null
                ? $"[0:v]{chain}[v0];{mark.Overlay("v0", ix, "v1", Watermark.MatrixOf(info), TenBit(enc))};[v1]{Chain(EncoderFormat(enc))}[v]"
                : "[0:v]" + Chain(chain, EncoderFormat(enc)) + "[v]";
            var extra = mark is not null ? new List<string> { "-i", mark.File } : new();
            // The full copy stream copies its audio unless an exact pass was asked for, in which case it is re-encoded.
            var audio = copy && !exact ? new List<string> { "-c:a", "copy" } : new List<string> { "-c:a", "aac", "-b:a", "192k" };
            // The "?" keeps sources without audio from failing the map.
            var audioMap = new List<string> { "-map", "0:a?" };
            // The mix takes the place of the first track on [amix]; the source tracks after it keep their own streams.
            var picked = AudioPick.Streams(info.Audio, pick);
            if (picked is not null)
            {
                video += ";" + MixGraph(picked, "amix");
                audioMap = new List<string> { "-map", "[amix]" }.Concat(info.Audio.Select((t, i) => (t, i)).Where(x => x.i > 0)
                    .SelectMany(x => (IEnumerable<string>)["-map", $"0:a:{x.i}"])).Concat(Recorder.TitleArgs(["Mix"])).ToList();
            }
            // Without -hwaccel_output_format, decoded frames come back to system memory, so the
            // software filters in the graph still apply.
            foreach (var gpu in nvenc ? new[] { true, false } : new[] { false })
                candidates.Add([..baseArgs,
                    ..gpu ? new[] { "-hwaccel", "cuda" } : Enumerable.Empty<string>(),
                    ..pre, "-i", src, ..extra, ..post,
                    "-filter_complex", video, "-map", "[v]", ..audioMap,
                    ..enc,
                    ..(copy ? Enumerable.Empty<string>() : new[] { "-g", "120" }),
                    ..audio]);
        }
        foreach (var cmd in candidates)
        {
            if (cancel.IsCancellationRequested) return false;
            // onTime gets its progress from machine-readable lines on stdout.
            var res = Ff.Run(s.Ffmpeg, [..cmd, .. onTime is null ? System.Array.Empty<string>() : ["-progress", "pipe:1", "-nostats"], "-movflags", "+faststart", outPath], 900, lowPriority, cancel, onTime);
            // Checked again after the run, so a canceled run's partial file never counts as
            // success.
            if (cancel.IsCancellationRequested) return false;
            // Success needs exit code 0 and a non-empty output file.
            if (res.ExitCode == 0 && File.Exists(outPath) && new FileInfo(outPath).Length > 0) return true;
            // Min keeps the slice valid for stderr shorter than 300 characters, including empty.
            Log.Warn($"encode attempt failed rc={res.ExitCode}: {res.Stderr[^Math.Min(300, res.Stderr.Length)..]}");
        }
        return false;
    }

    /// <summary>
    /// Records a filter in the shared graph and returns nothing to spread, so it can run inside a
    /// collection expression.
    /// </summary>
    private static string[] Add(List<string> graph, string part)
    {
        graph.Add(part);
        return Array.Empty<string>();
    }

    /// <summary>Downmix the picked tracks onto [label]. A single track passes through anull instead of amix.</summary>
    public static string MixGraph(List<int> picked, string label)
    {
        // No tracks picked: keep the clip silent rather than failing the encode.
        if (picked.Count == 0) return "[0:a:0]volume=0[" + label + "]";
        // Every track is brought to 48 kHz float stereo first; amix runs without normalising, so each track keeps its level.
        var pads = string.Join(";", picked.Select(i => $"[0:a:{i}]aresample=48000,aformat=sample_fmts=fltp:channel_layouts=stereo[p{i}]"));
        // [0,2] gives "[p0][p2]amix=inputs=2:normalize=0[label]".
        return pads + ";" + string.Concat(picked.Select(i => $"[p{i}]")) + (picked.Count == 1 ? $"anull[{label}]" : $"amix=inputs={picked.Count}:normalize=0[{label}]");
    }

    /// <summary>Whether <see cref="Finish"/> has any work to do. Lets a full-length capture skip the detour through
    /// a temp file when it does none.</summary>
    public static bool NeedsFinish(Settings s, bool marked = false) =>
        s.ClipFormat != "original" || (s.MarkClips && !marked);

    /// <summary>
    /// The final pass of a capture: when the format calls for a re-encode or the watermark is on, writes
    /// that version over the just-recorded file. Returns what it did, or null if an
    /// ffmpeg run failed, in which case the as-captured file is left alone.
    /// </summary>
    public static Made? Finish(Settings s, string path, bool lowPriority = false, CancellationToken cancel = default, Action<long>? onTime = null, bool marked = false)
    {
        // This is the same test as NeedsFinish, and the two must stay in step.
        var compress = s.ClipFormat != "original";
        var mark = s.MarkClips && !marked;
        if (!compress && !mark) return new Made(false, false);
        // The temp file sits in the same folder so the move is a rename, and it ends in .mp4 so
        // ffmpeg picks the mp4 muxer from the name.
        var tmp = Path.Combine(Path.GetDirectoryName(path)!,
            "." + Path.GetFileNameWithoutExtension(path) + ".finishing.mp4");
        try
        {
            if (!Encode(s, path, tmp, s.ClipFormat, lowPriority: lowPriority, cancel: cancel, onTime: onTime, watermark: mark)) return null;
            // The capture is replaced only after a successful encode.
            File.Move(tmp, path, overwrite: true);
            return new Made(compress, mark);
        }
        finally
        {
            // After a success the temp file has already been moved, so this only removes leftovers
            // of a failed run.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch (IOException) { }
        }
    }

    public readonly record struct Made(bool Compressed, bool Watermarked);

    /// <summary>
    /// Re-encode an existing clip in place with the chosen format, or Compact when that is Original,
    /// unconditionally; the caller decides whether a clip needs it.
    /// Returns whether it encoded, plus the MB it saved (which need not be positive: transcoding a
    /// clip that is already small can come out bigger, so never assume it shrank).
    /// </summary>
    public static (bool Done, double Saved) CompressExisting(Settings s, Library lib, Clip clip,
        bool lowPriority = false, CancellationToken cancel = default)
    {
        var before = clip.SizeMb;
        var tmp = Path.Combine(Path.GetDirectoryName(clip.Path)!,
            Path.GetFileNameWithoutExtension(clip.Path) + ".compressing.mp4");
        // Original without a watermark would only stream copy, which shrinks nothing.
        var fmt = s.ClipFormat != "original" ? s.ClipFormat : "compact";
        if (!Encode(s, clip.Path, tmp, fmt, lowPriority: lowPriority, cancel: cancel))
        {
            try { File.Delete(tmp); } catch (IOException) { }
            return (false, 0);
        }
        // Source stays on any failure above, so a failed pass costs nothing and gets retried next time
        File.Move(tmp, clip.Path, overwrite: true);
        clip.ForgetSize();
        // Only once the clip exists at this size, never up front: a canceled or failed pass would leave it marked done forever
        lib.MarkCompressed(clip);
        // This can be negative.
        return (true, before - clip.SizeMb);
    }

    /// <summary>Export a trimmed piece of a clip, without changing the clip itself.</summary>
    public static bool CutFromFile(Settings s, string src, double start, double end, string outPath) =>
        Encode(s, src, outPath, s.ClipFormat, start, end - start, watermark: s.MarkClips,
            exact: s.Watermark && !s.MarkClips && s.ClipFormat == "original");

    /// <summary>True when <see cref="CutFromFile"/> takes Encode's plain stream copy (original format, no mark,
    /// not exact), so the cut starts at the keyframe at or before its start.</summary>
    public static bool CutCopies(Settings s) => s.ClipFormat == "original" && !s.MarkClips && !s.Watermark;

    /// <summary>
    /// Join clips into outPath at 1080p60. progress gets (fraction, part), the fraction from 0 to 1.
    /// Returns (ok, message).
    /// </summary>
    public static (bool, string) BuildMontage(Settings s, List<Clip> clips, string outPath, bool fade,
        Action<double, int>? progress = null) =>
        BuildMontage(s, clips.Select(c => new Cut(c, 0, c.Duration)).ToList(), outPath, fade, progress);

    /// <summary>
    /// Join cuts into outPath. Each part is encoded on its own first, so a part that fails gets
    /// named, then the parts are joined by stream copy.
    /// </summary>
    public static (bool, string) BuildMontage(Settings s, List<Cut> cuts, string outPath, bool fade,
        Action<double, int>? progress = null)
    {
        cuts = cuts.Where(c => File.Exists(c.Clip.Path)).ToList();
        if (cuts.Count == 0) return (false, Loc.T("error.no_clips"));

        // The temp folder sits beside the output. The process id and tick count keep concurrent or
        // repeated runs apart.
        var tmp = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(outPath))!, $".montage_{Environment.ProcessId}_{Environment.TickCount64}");
        Directory.CreateDirectory(tmp);
        try
        {
        // A quality of 20 gives 18, and anything below 18 floors at 16.
        var enc = Ff.EncoderArgs(s.Encoder, Math.Max(16, s.Quality - 2), 60);
        if (s.Encoder.EndsWith("_nvenc"))
            enc.AddRange(["-maxrate", "40M", "-bufsize", "80M"]);
        var segs = new StringBuilder();
        // Sized for 1920x1080 because every part is scaled to that.
        var mark = s.Watermark ? Watermark.For(s, 1920, 1080) : null;

        var n = cuts.Count;
        for (var i = 0; i < n; i++)
        {
            var clip = cuts[i].Clip;
            var info = Ff.Probe(s.Ffprobe, clip.Path);
            // Falls back to the library's duration when the probe reports none.
            var srcDur = info.Duration > 0 ? info.Duration : clip.Duration;
            // Start is clamped so at least half a second stays. In a 10 s clip, In=12 becomes 9.5
            // and d=0.5.
            var start = Math.Clamp(cuts[i].In, 0, Math.Max(0, srcDur - 0.5));
            var end = Math.Min(cuts[i].Out, srcDur);
            var d = Math.Max(0.5, end - start);
            var fixTags = FixColorTags(info);
            // Every part is made identical so the stream-copied join works. A 2560x1080 clip
            // scales to 1920x810 and is padded by 135 above and below.
            var v = (fixTags.Length > 0 ? fixTags + "," : "") +
                    "scale=1920:1080:force_original_aspect_ratio=decrease,pad=1920:1080:(ow-iw)/2:(oh-ih)/2,setsar=1,fps=60,format=yuv420p";
            var a = "aresample=48000,aformat=channel_layouts=stereo";
            // A clip that already carries the watermark does not get a second one.
            var addMark = s.Watermark && !clip.Watermarked;
            if (fade)
            {
                // Fades last at most a quarter of the part, so a 0.5 s part gets 0.125 s on each
                // side.
                var fd = Math.Min(0.35, d / 4);
                v += $",fade=t=in:st=0:d={Ff.Inv(fd, 2)},fade=t=out:st={Ff.Inv(d - fd, 3)}:d={Ff.Inv(fd, 2)}";
                a += $",afade=t=in:st=0:d={Ff.Inv(fd, 2)},afade=t=out:st={Ff.Inv(d - fd, 3)}:d={Ff.Inv(fd, 2)}";
            }
            var seg = Path.Combine(tmp, $"{i:D4}.mp4");
            List<string> cmd = [ "-hide_banner", "-loglevel", "error", "-y",
                // Progress goes to stdout, leaving stderr free for the failure text below.
                "-progress", "pipe:1", "-nostats",
                ..start > 0 ? new[] { "-ss", Ff.Inv(start, 3) } : Array.Empty<string>(),
                "-i", clip.Path ];
            // Every part needs an audio track, or the stream-copied join drops audio for the whole montage.
            if (!info.HasAudio)
                cmd.AddRange(["-f", "lavfi", "-i", "anullsrc=r=48000:cl=stereo"]);
            if (addMark)
                cmd.AddRange(["-i", mark!.File]);
            // With the per-clip picker, the chosen tracks come out as one mix instead of through -map 0:a:0.
            var picked = info.HasAudio ? AudioPick.Streams(info.Audio, cuts[i].Audio) : null;
            var graph = new List<string>();
            List<string> flow;
            if (!addMark)
                flow = ["-map", "0:v:0", "-vf", v];
            else
                // The overlay takes a second input, so it goes into the shared -filter_complex graph instead of -vf.
                flow = [..Add(graph, $"[0:v]{v}[v0];{mark!.Overlay("v0", info.HasAudio ? 1 : 2, "v1", Watermark.MatrixOf(info), false)};[v1]format=yuv420p[v]"), "-map", "[v]"];
            List<string> audioFlow;
            if (picked is not null)
                audioFlow = [..Add(graph, string.Concat(MixGraph(picked, "am"), ";[am]", a, "[aout]")), "-map", "[aout]"];
            else
                audioFlow = ["-map", info.HasAudio ? "0:a:0" : "1:a:0", "-af", a];
            // The overlay and the mix share one -filter_complex, joined with ';'.
            if (graph.Count > 0)
                cmd.AddRange(["-filter_complex", string.Join(";", graph)]);
            cmd.AddRange([..flow, ..audioFlow,
                "-t", Ff.Inv(d, 3), ..enc, "-c:a", "aac", "-b:a", "192k", "-ar", "48000", "-ac", "2", seg]);
            var (ok, err) = RunWithProgress(s.Ffmpeg, cmd, us =>
                progress?.Invoke((i + Math.Min(1, us / 1e6 / d)) / n * 0.97, i + 1));
            if (!ok) return (false, Path.GetFileName(clip.Path) + ": " + err);
            // Single quotes are escaped the way the concat list format expects inside a quoted
            // path.
            segs.Append("file '").Append(seg.Replace("'", @"'\''", StringComparison.Ordinal)).Append("'\n");
        }
        var list = Path.Combine(tmp, "list.txt");
        // No byte order mark, so nothing lands in front of the first file line.
        File.WriteAllText(list, segs.ToString(), new UTF8Encoding(false));
        progress?.Invoke(0.97, n);
        // -safe 0 lets the list hold absolute paths.
        var concat = RunWithProgress(s.Ffmpeg,
            ["-hide_banner", "-loglevel", "error", "-y", "-progress", "pipe:1", "-nostats", "-f", "concat", "-safe", "0", "-i", list,
                "-c", "copy", "-movflags", "+faststart", outPath], null);
        if (concat.Item1) progress?.Invoke(1, n);
        return concat;
        }
        finally
        {
            // Runs on every exit, and a failed delete is only logged.
            try { Directory.Delete(tmp, recursive: true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Warn("montage temp not removed: " + e.Message); }
        }
    }

    /// <summary>
    /// Runs ffmpeg with progress parsed as it goes. Stdout is consumed line by line so the
    /// buffer never fills; an unread pipe blocks the encoder.
    /// </summary>
    private static (bool, string) RunWithProgress(string ffmpeg, List<string> cmd, Action<long>? onTime)
    {
        using var p = Ff.Start(ffmpeg, cmd, false, true, true);
        // Stderr is drained in parallel, so neither pipe can fill while the other is read.
        var stderr = p.StandardError.ReadToEndAsync();
        string? line;
        while ((line = p.StandardOutput.ReadLine()) is not null)
            if (Ff.ProgressTime(line) is { } t) onTime?.Invoke(t);
        p.WaitForExit();
        var err = stderr.GetAwaiter().GetResult().Trim();
        // Stderr is captured in full, so trim to the tail: that is where ffmpeg puts its verdict, while the header it prints first is just noise.
        return (p.ExitCode == 0, err.Length > 400 ? err[^400..] : err);
    }
}
