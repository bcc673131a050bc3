namespace BriteRia.Clips.Core;

/// <summary>The long-form cut of a session: every clip with kills, trimmed like BestOf, in recording order and without a cap. A clip whose recording overlaps the previous cut has its head moved past that overlap.</summary>
public static class FullSession
{
    private const double Slack = 1.5;   // a shortened head still keeps this much before the clip's first kill

    public static List<Cut> Pick(Session s)
    {
        var picked = new List<Cut>();
        double prevEnd = double.NegativeInfinity;   // end of the previous cut on the timeline
        foreach (var c in s.Clips.Where(c => c.Kills > 0 && !SessionSummary.IsEdit(c) && File.Exists(c.Path)).OrderBy(c => c.Created))
        {
            var cut = BestOf.Trim(c);
            // A clip with no known start leaves prevEnd unchanged.
            if (PlayStart(c) is not { } start) { picked.Add(cut); continue; }   // unknown when it played: its own trim stands
            // prevEnd 100, start 95 gives an overlap of 5. With the first kill at 4 s, the head
            // moves to min(5, 2.5) = 2.5, then max(trim In 0, 2.5) = 2.5.
            if (prevEnd - start is var overlap and > 0 && c.KillOffsets.Count > 0)
                // start after the previous cut's end, but never closer than Slack to this clip's first kill
                cut = cut with { In = Math.Max(cut.In, Math.Min(overlap, c.KillOffsets.Min() - Slack)) };
            picked.Add(cut);
            // Max keeps the latest end when a shorter clip finishes before an earlier one.
            prevEnd = Math.Max(prevEnd, start + cut.Out);
        }
        return picked;
    }

    /// <summary>When a live recording began on the timeline: its creation time less its duration. Unknown for any other source or without a duration.</summary>
    public static double? PlayStart(Clip c) => c.Source == "live" && c.Duration > 0 ? c.Created - c.Duration : null;
}
