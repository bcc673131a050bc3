namespace BriteRia.Clips.Core;

/// <summary>A session read back as a scoreboard line — the same facts the clips already carry, drawn once. Edits are recuts of footage already counted and stay out of every tally.</summary>
public sealed record SessionSummary(int Clips, int Kills, int Headshots, int LongestMeters, string LongestWeapon,
    List<(string Name, int Count)> Weapons, List<(int Size, int Count)> Multikills, bool FeedKnown)
{
    /// <summary>A clip whose file name ends in "_edit".</summary>
    public static bool IsEdit(Clip c)
    {
        var stem = Path.GetFileNameWithoutExtension(c.Path);
        return stem.EndsWith("_edit", StringComparison.OrdinalIgnoreCase);
    }

    public static SessionSummary Of(Session s)
    {
        var clips = s.Clips.Where(c => !IsEdit(c)).ToList();
        // Clips without hit cards add nothing to headshots or the longest shot.
        var hits = clips.SelectMany(c => c.Hits ?? []).ToList();
        // Distances of zero are ignored. With none left, the longest is 0 m with an empty weapon.
        var longest = hits.Where(h => h.Meters > 0).MaxBy(h => h.Meters);
        // Largest first: two 3-kill clips and one 2-kill clip give (3, 2), (2, 1).
        var multis = clips.Where(c => c.Kills >= 2).GroupBy(c => c.Kills).OrderByDescending(g => g.Key)
            .Select(g => (g.Key, g.Count())).ToList();
        return new(clips.Count, clips.Sum(c => c.Kills), hits.Count(h => h.Mods.Contains("headshot")),
            longest?.Meters ?? 0, longest?.Weapon ?? "", Library.WeaponCounts(clips), multis,
            clips.Any(c => c.FeedRead));
    }
}
