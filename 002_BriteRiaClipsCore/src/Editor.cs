using System.IO;

namespace BriteRia.Clips.Core;
/// <summary>A saved range of a clip.</summary>
public sealed record Cut(Clip Clip, double In, double Out, AudioPick? Audio = null)
{
    /// <summary>
    /// The end is clamped to the clip's duration and the result never goes below zero. With In 12,
    /// Out 40 and Duration 30 the length is 18; with In 35 it is 0.
    /// </summary>
    public double Length => Math.Max(0, Math.Min(Out, this.Clip.Duration) - In);
}

/// <summary>Preview proxies and encoded cuts for the video editor. UI-free.</summary>
public static class Editor
{
    private static readonly Dictionary<string, object> Makers = [];

    public static string Proxy(Settings s, Clip c, ProbeInfo? info = null)
    {
        // The per-clip lock is held for the whole encode, so a second caller waits and then finds
        // the finished proxy through CachedProxy.
        lock (MakerOf(c.Id)) return MakeProxy(s, c, info);
    }

    /// <summary>One lock per clip id: two requests for the same clip's proxy share one encode,
    /// while different clips do not queue behind each other.</summary>
    private static object MakerOf(string id) { lock (Makers) return Makers.TryGetValue(id, out var m) ? m : Makers[id] = new object(); }

    private static string MakeProxy(Settings s, Clip c, ProbeInfo? info)
    {
        string? ready = CachedProxy(c);
        if (ready != null) return ready;
        string dir = Path.Combine(Paths.DataDir, "preview");
        Directory.CreateDirectory(dir);
        string outPath = Path.Combine(dir, c.Id + ".mp4");
        // A probe passed in by the caller is reused, which avoids a second ffprobe run.
        info ??= Probe(s, c);
        string pre = ClipTools.FixColorTags(info);
        // NVENC when the chosen encoder is an NVENC one, Media Foundation otherwise.
        bool gpu = s.Encoder.EndsWith("_nvenc");
        // Written to a side file and moved into place only once complete, so a failed or
        // interrupted encode never leaves a half proxy that looks up to date.
        string part = outPath + ".part.mp4";
        // CUDA decode first, CPU decode as the fallback when the GPU refuses.
        foreach (bool cuda in gpu ? [true, false] : new[] { false })
        {
            // An empty color-tag prefix is filtered out so the chain never contains an empty
            // filter between commas.
            string vf = string.Join(",", new[] { pre, "fps='min(source_fps,60)'",
                // Capped at 720 lines and 60 fps. CUDA scaling keeps the frames on the GPU.
                cuda ? "scale_cuda=-2:'min(720,ih)':format=nv12"
                     : "scale=-2:'min(720,ih)',format=yuv420p" }.Where(x => x.Length > 0));
            List<string> hwDecode = cuda ? ["-hwaccel", "cuda", "-hwaccel_output_format", "cuda"] : [];
            // The encoder choice depends only on the setting, so on the CPU-decode retry the GPU
            // encoder stays in place.
            List<string> venc = gpu ? ["-c:v", "h264_nvenc", "-preset", "p1", "-cq", "26"] : Ff.MfArgs("quality", "41");
            // The first video track and, when there is one, the first audio track.
            var r = Ff.Run(s.Ffmpeg, ["-hide_banner", "-loglevel", "error", "-y",
                .. hwDecode, "-i", c.Path, "-map", "0:v:0", "-map", "0:a:0?", "-vf", vf, .. venc,
                "-g", "15", "-c:a", "aac", "-b:a", "128k", "-movflags", "+faststart", part]);
            if (r.ExitCode == 0 && File.Exists(part))
            {
                // This overwrites any stale proxy left from an older version of the source.
                File.Move(part, outPath, true);
                return outPath;
            }
            // Only the last 300 characters of stderr are logged, or all of it when it is shorter.
            Log.Warn($"preview failed rc={r.ExitCode}: {r.Stderr[^Math.Min(300, r.Stderr.Length)..]}");
        }
        // This runs only after every decode attempt has failed.
        try { File.Delete(part); } catch (IOException) { }
        return null;
    }

    /// <summary>An up to date proxy, or null.</summary>
    public static string CachedProxy(Clip c)
    {
        var path = Path.Combine(Paths.DataDir, "preview", c.Id + ".mp4");
        // A proxy is stale once the source was written after it. UsedProxy only moves the proxy's
        // time forward, so touching it keeps it valid.
        return File.Exists(path) && File.GetLastWriteTimeUtc(path) >= File.GetLastWriteTimeUtc(c.Path) ? path : null;
    }

    private static readonly Dictionary<string, (DateTime, ProbeInfo)> Probes = [];
    public static ProbeInfo Probe(Settings s, Clip c)
    {
        var stamp = File.GetLastWriteTimeUtc(c.Path);
        // Probes are keyed by path and checked against the file's write time, so an edited file is
        // probed again.
        lock (Probes) if (Probes.TryGetValue(c.Path, out var hit) && hit.Item1 == stamp) return hit.Item2;
        var info = Ff.Probe(s.Ffprobe, c.Path);
        // A probe with no duration is not cached, so the next call tries again.
        if (info.Duration > 0) lock (Probes) Probes[c.Path] = (stamp, info);
        return info;
    }

    /// <summary>Touch so cleanup keeps what is in use.</summary>
    public static void UsedProxy(string path)
    {
        try { File.SetLastWriteTimeUtc(path, DateTime.UtcNow); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Proxies keep every clip ever opened, so without a cleanup the cache grows
    /// without bound. Keep what the current library still uses, plus anything touched lately.</summary>
    public static readonly TimeSpan PreviewKeep = TimeSpan.FromDays(1);
    public static void PrunePreviews(Library lib)
    {
        string dir = Path.Combine(Paths.DataDir, "preview");
        if (!Directory.Exists(dir)) return;
        var keep = lib.Clips.Select(c => c.Id).ToHashSet();
        var cutoff = DateTime.UtcNow - PreviewKeep;
        // Leftover ".part.mp4" files also match this pattern and are removed here too.
        foreach (var f in Directory.GetFiles(dir, "*.mp4"))
            if (f.EndsWith(".part.mp4") || (!keep.Contains(Path.GetFileNameWithoutExtension(f)) && File.GetLastWriteTimeUtc(f) < cutoff))
                try { File.Delete(f); } catch (IOException) { }
    }

    /// <summary>Encode one cut and add it to the library. Null on failure.</summary>
    public static Clip SaveCut(Settings s, Library lib, Cut cut)
    {
        var src = cut.Clip;
        double end = Math.Min(cut.Out, src.Duration);
        // A source with kills keeps the ones inside the range, re-based to the cut's own clock
        // (which starts at In), so the cut can be sought by its kills.
        var hits = src.KillOffsets.Select((k, i) => (at: k, i)).Where(x => x.at >= cut.In && x.at <= end).ToList();
        // A range with no kills is tagged MANUAL.
        string tag = hits.Count > 0 ? Tags.For(hits.Count) : "MANUAL";
        string path = lib.NewPath(tag, src.Session);
        // The cut gets its own file next to the new clip's name, marked as an edit.
        path = Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path) + "_edit.mp4");
        // The watermark is added only when the source lacks one, so it is never applied twice. The
        // new clip is marked watermarked if either the source or the cut has it.
        bool wm = s.Watermark && !src.Watermarked;
        if (!ClipTools.Encode(s, src.Path, path, "original", cut.In, end - cut.In,
                watermark: wm, exact: true, pick: cut.Audio))
            return null;
        // The kill details follow the kills kept in the range; a kill without one gets an empty entry.
        var details = src.Hits;
        // Kill details are matched to kills by position in the source list, so index i picks the
        // detail of the i-th kill.
        var hs = details != null ? hits.Select(x => x.i < details.Count ? details[x.i] : new KillHit("", [], 0)).ToList() : null;
        // Offsets are rebased to the cut's clock: a kill at 45.0 s in a cut starting at 40.0 s
        // becomes 5.0 s.
        return lib.Add(s, path, tag, hits.Count, src.Source, hits.Select(h => h.at - cut.In).ToList(),
            new ClipTools.Made(false, wm || src.Watermarked), src.Session, hs);
    }
}
