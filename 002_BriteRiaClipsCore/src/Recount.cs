namespace BriteRia.Clips.Core;

/// <summary>Rescan a finished recording and put its kill count right. Compressed or missing clips are left alone.</summary>
public static class Recount
{
    public static readonly double FixedAt = new DateTimeOffset(2026, 12, 6, 7, 45, 0, TimeSpan.Zero).ToUnixTimeSeconds();  // 2026-12-06 07:45:00 UTC

    /// <summary>Later: the scan was cut short (the PC became busy), so retry this clip later.</summary>
    public enum Result { Done, Stopped, NoProfile, Later }

    /// <summary>What a recount turned up. Offsets null means the rescan has nothing useful and the stored count stands.</summary>
    public sealed record Outcome(Result Result, List<double>? Offsets, int Assists, string? Note = null);

    /// <summary>The scan alone, without touching the library. A read error is reported for this clip only, as "unreadable".</summary>
    public static Outcome Check(Settings s, IDetectionSource source, Clip c, Func<bool> shouldStop)
    {
        if (!File.Exists(c.Path)) return new(Result.Done, null, 0, "missing");
        if (c.Compressed) return new(Result.Done, null, 0, "compressed");

        var assists = 0;
        List<KillEvent> events;
        try { events = Analyzer.Scan(s, source, c.Path, onProgress: (_, _) => { },
            shouldStop: shouldStop, assists: n => assists = n, lowPriority: true); }
        catch (DetectionUnavailableException) { return new(Result.NoProfile, null, 0); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException)
        { Log.Warn($"recount {Path.GetFileName(c.Path)}: {ex.Message}"); return new(Result.Done, null, 0, "unreadable"); }
        // Checked after the scan returns, so a stop during the scan reports Later rather than a
        // partial count: the clip is retried, and the caller's own stop check ends the pass.
        if (shouldStop()) return new(Result.Later, null, 0);

        // Kills found before the first stored offset are ignored.
        var from = c.KillOffsets.Count > 0 ? c.KillOffsets.Min() - 1 : 0;   // a second of slack
        var offsets = events.SelectMany(e => e.KillTimes).Where(t => t >= from).Order().ToList();
        // Only a lower, nonzero count replaces the stored one. An equal or higher count, or none
        // found, leaves it standing.
        if (offsets.Count == 0 || offsets.Count >= c.Kills) return new(Result.Done, null, assists, offsets.Count == 0 ? "none found" : null);
        // Offsets are kept to the millisecond.
        return new(Result.Done, offsets.Select(t => Math.Round(t, 3)).ToList(), assists);
    }

    /// <summary>Rescan one clip. A rescan that finds fewer kills than stored lowers the count; otherwise the clip is only marked as recounted. The file itself is never touched.</summary>
    public static Result One(Settings s, IDetectionSource source, Library lib, Clip c, Func<bool> shouldStop)
    {
        var was = c.Kills;
        var o = Check(s, source, c, shouldStop);
        if (o.Result != Result.Done) return o.Result;
        // No usable offsets: the clip is marked recounted, and no assists are added.
        if (o.Offsets is not { } offsets) { lib.SetRecounted(c, null, null, null); return Result.Done; }

        lib.SetRecounted(c, offsets.Count, offsets, Matched(c, offsets));
        // Assists are credited only when the count was lowered, and never to a clip with an empty
        // session.
        if (o.Assists > 0 && c.Session.Length > 0) lib.AddAssists(c.Session, o.Assists);

        Log.Info($"recount {Path.GetFileName(c.Path)}: {was} → {offsets.Count} kills{(o.Assists > 0 ? $", {o.Assists} assists" : "")}");
        return Result.Done;
    }

    /// <summary>For each rescanned kill, the stored hit card closest to it in time; null when the stored cards don't line up with the stored offsets.</summary>
    private static List<KillHit>? Matched(Clip c, List<double> offsets)
    {
        var card = c.Hits;
        // Stored cards pair with stored offsets by index, so a count mismatch gives no pairing.
        if (card == null || card.Count != c.KillOffsets.Count) return null;
        var free = card.Select((_, i) => i).ToList();
        var kept = new List<KillHit>();
        foreach (var t in offsets)
        {
            // Greedy in offset order: each rescanned kill takes the nearest card still free, and
            // no card is used twice.
            var best = free.MinBy(i => Math.Abs(c.KillOffsets[i] - t));
            free.Remove(best);
            kept.Add(card[best]);
        }
        return kept;
    }
}
