using System.Diagnostics;
using System.IO;

namespace BriteRia.Clips.Core;

/// <summary>
/// Watermarked, re-encoded copies of clips under the <c>marked/</c> folder, one folder per clip, built on
/// demand. It's a pure recomputable cache: the source is untouched, and a copy counts only while it is at
/// least as new as its source, otherwise it is rebuilt.
/// </summary>
public static class MarkedCopy
{
    /// <summary>A copy unused for this long is removed by <see cref="Prune"/>; the next upload
    /// simply rebuilds it from the source.</summary>
    public static readonly TimeSpan Keep = TimeSpan.FromDays(2);

    private static string Root => Path.Combine(Paths.DataDir, "marked");

    /// <summary>Whether this clip should have a marked copy at all.</summary>
    public static bool Needed(Settings s, Clip c)
        => s.MarkCopies && !c.Watermarked; // an already-marked clip has nothing to prepare either

    /// <summary>Where the clip's copy lives, named like the original.</summary>
    private static string PathOf(Clip c) => Path.Combine(Root, c.Id, Path.GetFileName(c.Path));

    /// <summary>The copy's path when there is one and it's not older than the original (else null).
    /// Doesn't change anything.</summary>
    public static string? Cached(Clip c)
    {
        var p = PathOf(c);
        // Both files must exist. An equal write time still counts as current.
        return File.Exists(p) && File.Exists(c.Path) && File.GetLastWriteTimeUtc(p) >= File.GetLastWriteTimeUtc(c.Path) ? p : null;
    }

    /// <summary>Uploading a cached copy is "using it": its creation time moves, so the sweep keeps it.</summary>
    public static string? Use(Clip c) { var p = Cached(c); if (p != null) Touch(p); return p; }

    /// <summary>One lock per clip, so two callers never build the same copy twice.</summary>
    private static readonly Dictionary<string, object> Makers = [];
    /// <summary>
    /// The lookup runs under a lock, so concurrent callers for one id get the same object.
    /// </summary>
    private static object MakerOf(string id) { lock (Makers) return Makers.TryGetValue(id, out var o) ? o : Makers[id] = new(); }

    /// <summary>Build the clip's marked+compressed copy (no-op when it's already up to date). Returns the
    /// path, or null when it wasn't made (cancelled / ffmpeg failed). Writes to a temp file and
    /// moves it into place, so a crash mid-encode never leaves a half-copy behind.
    /// <paramref name="lowPriority"/> runs the encode at idle priority.
    /// <paramref name="progress"/> gets the share done, 0..1.</summary>
    public static string? Make(Settings s, Clip c, bool lowPriority = false, CancellationToken cancel = default,
        Action<double>? progress = null)
    {
        // One per clip: a second caller waits out the first and then takes its copy.
        lock (MakerOf(c.Id))
        {
            // Checked again inside the lock, so a caller that waited takes the copy the first
            // caller made.
            if (Cached(c) is { } done) { Touch(done); return done; }
            var final = PathOf(c);
            Directory.CreateDirectory(Path.GetDirectoryName(final)!);
            // The temp file sits in the copy's own folder.
            var tmp = Path.Combine(Path.GetDirectoryName(final)!, ".making.mp4");
            // Compressed clips use the ClipFormat setting, with "original" mapped to "compact".
            // Other clips are encoded as "original".
            var what = c.Compressed ? (s.ClipFormat != "original" ? s.ClipFormat : "compact") : "original";
            // The 1 avoids dividing by zero. Progress arrives in microseconds: 15e6 on a 30 s clip
            // gives 0.5.
            var dur = c.Duration > 0 ? c.Duration : 1;
            var timer = Stopwatch.StartNew();
            try
            {
                if (!ClipTools.Encode(s, c.Path, tmp, what, watermark: true, onTime: us => progress?.Invoke(Math.Clamp(us / 1e6 / dur, 0, 1)),
                    lowPriority: lowPriority, cancel: cancel)) return null;
                // Overwrites any stale copy.
                File.Move(tmp, final, true);
                Log.Info($"marked copy of {Path.GetFileName(c.Path)} made in {timer.Elapsed.TotalSeconds:F1}s ({(lowPriority ? "idle priority" : "normal priority")})");
                return final;
            }
            finally
            {
                // A failed or cancelled encode leaves its temp file behind; remove it.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch (IOException) { }
            }
        }
    }

    private static void Touch(string path)
    {
        // Only the creation time marks use; the write time stays the one compared with the source.
        try { File.SetCreationTimeUtc(path, DateTime.UtcNow); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The sweep: removes every copy folder whose clip is no longer in the library, whose copy
    /// is missing or stale, or whose copy went unused for <see cref="Keep"/>.</summary>
    public static void Prune(Library lib)
    {
        if (!Directory.Exists(Root)) return;
        var byId = lib.Clips.ToDictionary(c => c.Id);
        var cutoff = DateTime.UtcNow - Keep;
        foreach (var dir in Directory.GetDirectories(Root))
        {
            // Under the clip's lock: a copy still being made is waited for, not swept away.
            lock (MakerOf(Path.GetFileName(dir)))
            try
            {
                // A folder survives only if its name is a library clip id, the copy is current,
                // and the later of its creation or write time is within Keep. Example: a copy
                // built 3 days ago and used yesterday is kept.
                var keep = byId.TryGetValue(Path.GetFileName(dir), out var c) && Cached(c) is { } p &&
                    new[] { File.GetCreationTimeUtc(p), File.GetLastWriteTimeUtc(p) }.Max() >= cutoff;
                if (!keep) Directory.Delete(dir, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Warn("marked copy not removed: " + ex.Message); }
        }
    }
}
