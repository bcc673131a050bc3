namespace BriteRia.Clips.Core;

/// <summary>
/// Tidies up files that belonged to older versions of the app, next to it and in the data folder.
/// </summary>
/// <remarks>
/// Removes the old self-managed <c>ffmpeg\</c> folder next to the app (exactly the files ffmpeg.exe / ffprobe.exe), the
/// leftover notice copies next to the app, and any <c>libvlc</c> folder next to the app and in the data folder, leaving
/// reparse points alone. Everything is best effort: a locked file is logged and left for next launch.
/// </remarks>
public static class Leftovers
{
    private static readonly string[] NoticeFiles =
        { "Onest-OFL.txt", "LibVLC-LGPL.txt", "FFmpeg-*.txt", "THIRD-PARTY-NOTICES.txt" };

    // The old self-managed FFmpeg folder: an exe plus exactly its own files, no subfolders. Anything that is not just those two
    // files (a codecs\ decoder, a copied-in tool) means it has a second use and stays.
    private static readonly string[] OldFfmpegFiles = { "ffmpeg.exe", "ffprobe.exe" };

    /// <summary>Removes the leftovers and returns everything it removed (for the log).</summary>
    /// <param name="exeDir">The folder containing this app's exe.</param>
    /// <param name="dataDir">The app's data folder.</param>
    /// <param name="ffmpegInUse">The path ffmpeg is run from now, if there is one; the old folder is removed only if that path
    /// is not inside it.</param>
    public static List<string> Remove(string exeDir, string dataDir, string? ffmpegInUse)
    {
        var removed = new List<string>();
        try
        {
            string oldFfmpeg = Path.Combine(exeDir, "ffmpeg");
            if (OldFfmpeg(oldFfmpeg, ffmpegInUse))
            {
                long bytes = 0;
                // Sizes are summed before each delete. A failed delete stops here with some files
                // already gone, and the IOException handler below logs it.
                foreach (string f in Directory.GetFiles(oldFfmpeg)) { bytes += new FileInfo(f).Length; File.Delete(f); }
                // This delete is deliberately not recursive. OldFfmpeg saw no subfolders, so
                // anything added since makes this throw rather than be deleted.
                Directory.Delete(oldFfmpeg, recursive: false);
                // Shown in whole megabytes: 150,000,000 bytes shows as 143 MB.
                removed.Add($"{oldFfmpeg} ({bytes / 1048576.0:F0} MB)");
            }
            foreach (string name in NoticeFiles)
            {
                foreach (string f in Directory.GetFiles(exeDir, name, SearchOption.TopDirectoryOnly))
                {
                    // A reparse point that matches a pattern is left in place, neither followed
                    // nor deleted.
                    if (IsLink(f)) continue;
                    File.Delete(f);
                    removed.Add(f);
                }
            }
            // This shares the try with the steps above, so a failure there skips this folder until
            // the next launch.
            if (RemoveTree(Path.Combine(exeDir, "libvlc"))) removed.Add(Path.Combine(exeDir, "libvlc"));
        }
        catch (UnauthorizedAccessException)
        {
            Log.Info("leftovers: the app's folder " + exeDir + " isn't writable; old files there stay");
        }
        catch (IOException e)
        {
            Log.Warn("leftovers in " + exeDir + " not removed (in use?): " + e.Message);
        }
        // This has its own try, so the data folder is still tidied after either failure in the
        // app's folder.
        try
        {
            if (RemoveTree(Path.Combine(dataDir, "libvlc"))) removed.Add(Path.Combine(dataDir, "libvlc"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Warn("leftovers in " + dataDir + " not removed: " + e.Message);
        }
        foreach (var r in removed) Log.Info("leftovers: removed " + r);
        return removed;
    }

    // True when `dir` is exactly an old FfmpegSetup folder: ffmpeg.exe + ffprobe.exe and nothing else (no decoders, no extra
    // tools), and neither the ffmpeg in use nor WXPC_FFMPEG points inside it.
    private static bool OldFfmpeg(string dir, string? ffmpegInUse)
    {
        if (!Directory.Exists(dir) || IsLink(dir)) return false;
        if (Directory.EnumerateDirectories(dir).Any()) return false;
        string[] files = Directory.GetFiles(dir);
        // An empty folder does not count as old, but one of the two exes alone does. Names are
        // compared case-insensitively.
        if (files.Length == 0 || files.Any(f => IsLink(f) ||
            !OldFfmpegFiles.Contains(Path.GetFileName(f), StringComparer.OrdinalIgnoreCase))) return false;
        // A null or empty path is skipped. The folder stays if either the ffmpeg in use or
        // WXPC_FFMPEG lies under it.
        foreach (string? keep in new[] { ffmpegInUse, Environment.GetEnvironmentVariable("WXPC_FFMPEG") })
            if (keep?.Length > 0 && Inside(keep, dir)) return false;
        return true;
    }

    private static bool Inside(string path, string dir)
    {
        try
        {
            string full = Path.GetFullPath(path), folder = Path.GetFullPath(dir);
            // The added separator keeps a sibling such as C:\app\ffmpeg2\ffmpeg.exe from matching
            // C:\app\ffmpeg.
            return full.StartsWith(string.Concat(Path.TrimEndingDirectorySeparator(folder), Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path that can't be resolved counts as inside, so the folder is kept.
            return true;
        }
    }

    private static bool IsLink(string path) =>
        (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

    // Deletes a folder tree, leaving any reparse point in place together with the folders above it.
    private static bool RemoveTree(string dir)
    {
        if (!Directory.Exists(dir) || IsLink(dir)) return false;
        bool ours = true;
        // The entries are listed up front, before any of them is deleted.
        foreach (string entry in Directory.EnumerateFileSystemEntries(dir).ToList())
        {
            // A link keeps this folder and every folder above it, but its siblings are still
            // deleted, because the &= below always calls RemoveTree.
            if (IsLink(entry)) ours = false;
            else if (Directory.Exists(entry)) ours &= RemoveTree(entry) && !Directory.Exists(entry);
            else File.Delete(entry);
        }
        if (!ours) return false;
        // This is reached only when every entry is gone, so a non-recursive delete is enough.
        Directory.Delete(dir, recursive: false);
        return true;
    }
}
