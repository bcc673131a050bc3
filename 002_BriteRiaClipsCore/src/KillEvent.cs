namespace BriteRia.Clips.Core;

/// <summary>
/// One highlight: usually one clip, but split into several when two kills
/// sit further apart than the merge window. The crops read at each kill
/// travel with it.
/// </summary>
public sealed class KillEvent
{
    public KillEvent(double firstKill)
    {
        FirstKill = firstKill;
        LastKill = firstKill;
        KillTimes = new();
        Reads = new();
        AssistTimes = new();
    }

    /// <summary>When the opening kill happened.</summary>
    public double FirstKill { get; }

    public double LastKill { get; set; }

    public int Kills { get; set; }

    public List<double> KillTimes { get; }

    /// <summary>Crops and weapon at each kill, in step with KillTimes.</summary>
    public List<KillRead> Reads { get; }

    public double Start { get; set; }

    /// <summary>What each read found, waiting up to waitS for reads still running.</summary>
    public List<KillHit> Hits(double waitS = 3)
    {
        List<KillRead> reads;
        lock (Reads) reads = Reads.ToList();

        // One deadline is shared by all reads, so the whole call waits about waitS at most, not
        // waitS per read: with 3 s and four slow reads, the later reads get only what is left.
        var deadline = Environment.TickCount64 + (long)(waitS * 1000);
        return KillTimes.Select((_, i) =>
        {
            // A kill with no read yet still gets an empty hit, so the result keeps one entry per
            // kill time.
            if (i >= reads.Count) return new KillHit("", new(), 0);
            var read = reads[i];
            read.Done.Wait(
                TimeSpan.FromMilliseconds(Math.Max(0, deadline - Environment.TickCount64)));
            try { return read.Hit(); } catch (Exception e)
            {
                Log.Warn("kill read failed: " + e.Message);
                return new KillHit("", new(), 0);
            }
        }).ToList();
    }

    public double End { get; set; }

    /// <summary>Times the player was only listed as assisting, beside their real ones.</summary>
    public List<double> AssistTimes { get; }

    /// <summary>What the clip is called before the reader looked.</summary>
    public string Tag => Kills == 0 && AssistTimes.Count > 0 ? Tags.Assist : Tags.For(Kills);

    public double Before { get; set; }
    public double After { get; set; }

    /// <summary>
    /// Drops the kills the reader threw out, and every second one those
    /// kills held the clip open before and after them.
    /// </summary>
    /// <param name="keepAssists">
    /// Keep the dropped kills' times as assists, and leave the clip's span
    /// as it is.
    /// </param>
    public int DropRejected(double waitS = 3, bool keepAssists = false)
    {
        List<KillRead> reads;
        lock (Reads) reads = Reads.ToList();

        var deadline = Environment.TickCount64 + (long)(waitS * 1000);
        foreach (var read in reads)
            read.Checked.Wait(
                TimeSpan.FromMilliseconds(Math.Max(0, deadline - Environment.TickCount64)));

        var dropped = 0;
        lock (Reads)
            for (var i = Math.Min(Reads.Count, KillTimes.Count) - 1; i >= 0; i--)
            {
                if (!Reads[i].Rejected) continue;
                Reads[i].DropCrops();
                Reads.RemoveAt(i);
                // Inserting at the front while walking backwards keeps the assist times in the
                // kills' order.
                if (keepAssists) AssistTimes.Insert(0, KillTimes[i]);
                KillTimes.RemoveAt(i);
                Kills--;
                dropped++;
            }

        // The span can only shrink here. With Start 10, Before 3 and the first remaining kill at
        // 20, Start becomes 17.
        if (dropped > 0 && KillTimes.Count > 0 && !keepAssists)
        {
            Start = Math.Max(Start, KillTimes[0] - Before);
            End = Math.Min(End, KillTimes[^1] + After);
        }
        return dropped;
    }

    /// <summary>
    /// Breaks the event where a kill is more than the merge window away from
    /// the last one.
    /// </summary>
    public List<KillEvent> Split(double gap)
    {
        List<KillRead> reads;
        lock (Reads) reads = Reads.ToList();

        var parts = new List<KillEvent>();
        KillEvent? cur = null;
        for (var i = 0; i < KillTimes.Count; i++)
        {
            var t = KillTimes[i];
            // With gap 8, kills at 10, 12 and 25 give two parts: [10, 12] and [25].
            if (cur == null || t - cur.LastKill > gap)
                parts.Add(cur = new KillEvent(t) { Before = Before, After = After });
            cur.Kills++;
            cur.LastKill = t;
            cur.KillTimes.Add(t);
            // Reads are handed on only when there is exactly one per kill time. Otherwise the
            // parts carry no reads.
            if (i < reads.Count && reads.Count == KillTimes.Count) cur.Reads.Add(reads[i]);
        }
        // A single part returns this same event, with its span and assists as they are.
        if (parts.Count <= 1) return [this];

        foreach (var part in parts)
        {
            // Each part's span stays inside the whole event's span.
            part.Start = Math.Max(Start, part.FirstKill - Before);
            part.End = Math.Min(End, part.LastKill + After);
        }
        return parts;
    }
}
