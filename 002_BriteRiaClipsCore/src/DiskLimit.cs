using System.IO;

namespace BriteRia.Clips.Core;
/// <summary>
/// Keeps the auto-clip folder under DiskLimitGb. When over, the oldest unkept clip is deleted
/// (default) or compressed in place. Favourites, pending uploads and clips younger than a day
/// are never touched.
/// </summary>
/// <remarks>
/// The whole pass is skipped unless the open library is the chosen Save Folder: the ceiling
/// polices the clips folder, and one aimed at another library would wipe those clips instead.
/// </remarks>
public static class DiskLimit
{
    /// <summary>How long a new clip stays untouched.</summary>
    public static readonly TimeSpan KeepNewest = TimeSpan.FromHours(24);

    public readonly record struct Result(int Deleted, int Compressed, double FreedMb, bool StillOver);

    /// <summary>
    /// Seconds since the Unix epoch, with fractions, so it matches the unit of Created. With
    /// KeepNewest at 86400 s, a clip created 3600 s ago is still kept.
    /// </summary>
    private static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    /// <summary>True when the file of <paramref name="c"/> lies inside <paramref name="dir"/> and so is one the ceiling owns.</summary>
    /// <remarks>Every caller counts the same clips, or the ceiling measures one folder and enforces a different one.</remarks>
    public static bool Inside(string dir, Clip c)
    {
        try
        {
            // The separator is appended so a sibling folder whose name starts with the same text
            // is not counted: "Clips2\a.mp4" is not inside "Clips". The match ignores case.
            return Path.GetFullPath(c.Path)
                .StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir))
                    + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path that cannot be resolved counts as outside, so it is neither weighed nor
            // removed.
            return false;
        }
    }

    public static double UsedMb(string dir, IEnumerable<Clip> clips) => clips.Where(c => Inside(dir, c)).Sum(c => c.SizeMb);

    /// <param name="inUse">is the file in use right now.</param>
    public static bool Kept(Clip c, double now, Func<Clip, bool> inUse) =>
        c.Favourite || c.Pending || (now - c.Created) < KeepNewest.TotalSeconds || inUse(c);

    /// <summary>Oldest first, excluding the keepers; stops once the folder is back under the limit.</summary>
    public static List<Clip> PlanDelete(string dir, IReadOnlyCollection<Clip> clips, double limitMb, double now, Func<Clip, bool> inUse)
    {
        double used = UsedMb(dir, clips);
        List<Clip> picked = [];
        // Only what is inside the folder counts: a clip from elsewhere would otherwise go first
        // because its file exists, and never come off the size it weighs into the total.
        foreach (Clip c in clips.Where(c => Inside(dir, c) && c.SizeMb > 0 && !Kept(c, now, inUse)).OrderBy(c => c.Created))
        {
            // The limit is checked before a clip is taken, so picking stops as soon as the total
            // is at or under it. With 10300 MB used, a 10240 MB limit and an oldest unkept clip of
            // 80 MB, only that clip is picked, leaving 10220 MB.
            if (used <= limitMb) break;
            picked.Add(c);
            used -= c.SizeMb;
        }
        return picked;
    }

    /// <remarks>An already compressed clip is never the fix: it is the smallest file in the folder, re-encoding it frees a fraction of a MB and loops forever.</remarks>
    public static List<Clip> PlanCompress(string dir, IReadOnlyCollection<Clip> clips, double limitMb, double now, Func<Clip, bool> inUse)
    {
        // The whole candidate list is returned untrimmed. Enforce uses only the first entry and
        // re-plans after every compression, because how much an encode saves is not known in
        // advance.
        if (UsedMb(dir, clips) <= limitMb) return [];
        return clips.Where(c => Inside(dir, c) && c.SizeMb > 0 && !c.Compressed && !Kept(c, now, inUse))
            .OrderBy(c => c.Created).ToList();
    }

    /// <param name="busy">any background job running: the pass never fights an encode for the disk.</param>
    /// <param name="skip">Ids whose compression did not take: they are passed over so the pass moves down the list and ends, a video that refuses to shrink would otherwise be encoded and thrown away on every loop.</param>
    public static Result Enforce(Settings s, Library lib, Func<bool> busy, Func<Clip, bool> inUse, HashSet<string> skip, CancellationToken cancel = default)
    {
        // This check runs again through keepGoing on every loop, not just at the start.
        bool chosenLibrary()
        {
            try
            {
                return string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(s.ClipsDir)),
                    Path.TrimEndingDirectorySeparator(lib.Dir), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return false;
            }
        }
        if (!chosenLibrary())
        {
            Log.Warn($"disk limit skipped: the library open ({lib.Dir}) is not the chosen folder ({s.ClipsDir})");
            // Nothing in this library was measured, so it is not reported as over.
            return new Result(0, 0, 0, false);
        }
        // Checked before every clip, not once: the compression above can take minutes, and a
        // pass that goes on after the settings or the library changed would work on clips that
        // are no longer its own.
        bool keepGoing() => s.DiskLimit && s.DiskLimitGb > 0 && !busy() && !cancel.IsCancellationRequested && chosenLibrary();
        int deleted = 0, compressed = 0;
        double freed = 0;
        while (keepGoing())
        {
            // The limit is converted from GB to MB with a factor of 1024: 50 GB becomes 51200 MB.
            double limit = s.DiskLimitGb * 1024;
            // The skip set belongs to the caller and lasts across passes, so every read and write
            // of it takes its lock.
            bool skipped(Clip c) { lock (skip) return skip.Contains(c.Id); }
            void skipFrom(Clip c) { lock (skip) skip.Add(c.Id); }
            // A file in use is not ours to remove: it is still being read.
            bool guarded(Clip c) => skipped(c) || inUse(c);
            // The plan is rebuilt from lib.Clips on every loop, so the previous deletion or
            // compression is already reflected in the total.
            var plan = s.DiskLimitMode == "compress"
                ? PlanCompress(lib.Dir, lib.Clips, limit, Now, guarded)
                : PlanDelete(lib.Dir, lib.Clips, limit, Now, guarded);
            Clip? c0 = plan.FirstOrDefault();
            if (c0 == null) break;  // everything left is kept
            // The size is taken before the clip is removed, so the freed total counts what the
            // clip weighed in the library.
            double mb = c0.SizeMb;
            if (s.DiskLimitMode == "compress")
            {
                bool made = false;
                double saved = 0;
                try { (made, saved) = ClipTools.CompressExisting(s, lib, c0, true, cancel); }
                // The file is gone or locked: report it and skip it, or the pass re-orders to the
                // same clip and ffmpeg fails on it every time, forever.
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    Log.Warn($"disk limit: {c0.Path} not compressed: {e.Message}");
                }
                // "Stop" asked to let go now.
                if (cancel.IsCancellationRequested)
                    break;
                if (!made)
                    skipFrom(c0);
                else
                {
                    compressed++;
                    freed += saved;
                    Log.Info($"disk limit: compressed {c0.Path} ({saved:F0} MB saved)");
                }
            }
            else
            {
                // An exclusive open is used only as a lock test. The stream is closed again before
                // the clip is removed.
                try { using var _ = new FileStream(c0.Path, FileMode.Open, FileAccess.ReadWrite, FileShare.None); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // Still recording or otherwise locked: skip it for good so the next loop moves
                    // on, or this pass spins forever on the file being written.
                    Log.Warn($"disk limit: {c0.Path} is in use, kept: {e.Message}");
                    skipFrom(c0);
                    continue;
                }
                lib.Remove(c0, true);
                deleted++;
                freed += mb;
                Log.Info($"disk limit: deleted {c0.Path} ({mb:F0} MB, created {c0.CreatedLocal:yyyy-MM-dd HH:mm})");
            }
        }
        // This is measured after the loop, so it also covers a pass that stopped early because of
        // a background job, a cancel, or only kept clips remaining.
        bool over = UsedMb(lib.Dir, lib.Clips) > s.DiskLimitGb * 1024;
        if (deleted + compressed > 0)
            Log.Info($"disk limit {s.DiskLimitGb} GB: {deleted} deleted, {compressed} compressed, {freed:F0} MB freed" + (over ? ", still over" : ""));
        return new Result(deleted, compressed, freed, over);
    }
}
