namespace BriteRia.Clips.Core;

/// <summary>A highlight reel from a session: score its clips, trim each one to its kills (first kill minus Lead, last kill plus Tail), and keep them in game order under a cap.</summary>
public static class BestOf
{
    public const double MaxSeconds = 90;
    private const double Lead = 4, Tail = 2.5;

    /// <summary>Kills dominate (10 each, 6 more for every kill past the first, headshots 4 extra), distance breaks ties — 100m/25 = 4 points, capped at 300m so one outlier can't ride.</summary>
    public static double Score(Clip c)
    {
        var hits = c.Hits ?? [];
        // 3 kills, 1 headshot, longest 150 m: 30 + 12 + 4 + 6 = 52.
        return c.Kills * 10 + Math.Max(0, c.Kills - 1) * 6
             + hits.Count(h => h.Mods.Contains("headshot")) * 4
             + Math.Min(hits.Count > 0 ? hits.Max(h => h.Meters) : 0, 300) / 25.0;
    }

    public static Cut Trim(Clip c)
    {
        if (c.KillOffsets.Count == 0) return new(c, 0, c.Duration);
        var lo = Math.Max(0, c.KillOffsets.Min() - Lead);
        // A duration of zero or less is taken as unknown, so the end is not clamped.
        var hi = c.Duration > 0 ? Math.Min(c.Duration, c.KillOffsets.Max() + Tail) : c.KillOffsets.Max() + Tail;
        // A span under one second falls back to the whole clip.
        return hi - lo < 1 ? new(c, 0, c.Duration) : new(c, lo, hi);
    }

    public static List<Cut> Pick(Session s, double maxSeconds = MaxSeconds)
    {
        var picked = new List<Cut>();
        double used = 0;
        foreach (var c in s.Clips.Where(c => c.Kills > 0 && !SessionSummary.IsEdit(c) && File.Exists(c.Path))
            .OrderByDescending(Score).ThenByDescending(c => c.Created))
        {
            var cut = Trim(c);
            // The first pick is kept even if it alone exceeds the cap. A later clip that overflows
            // is skipped, but shorter ones further down can still fit.
            if (picked.Count > 0 && used + cut.Length > maxSeconds) continue;
            picked.Add(cut);
            used += cut.Length;
        }
        // Score order chose the clips; the reel plays in creation order.
        return picked.OrderBy(x => x.Clip.Created).ToList();
    }
}
