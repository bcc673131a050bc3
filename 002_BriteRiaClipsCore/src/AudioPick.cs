namespace BriteRia.Clips.Core;

/// <summary>
/// Which capture streams a clip actually carries: Game, System, Mic,
/// skipping what's off.
/// </summary>
public sealed record AudioPick(bool Game, bool System, bool Mic)
{
    /// <summary>Whether the source with this title is switched on.
    /// Unknown titles are off.</summary>
    public bool Has(string key) => key switch
    {
        "Game" => Game,
        "System" => System,
        "Mic" => Mic,
        _ => false,
    };

    public static AudioPick FromSettings(Settings s)
        => new(s.MixGame, s.MixSystem, s.MixMic);

    /// <summary>Index per title, survivors only, in source order.
    /// Null when there is no pick or none of the titles is a known
    /// source.</summary>
    public static List<int>? Streams(IReadOnlyList<string> titles, AudioPick? pick)
    {
        var known = titles.Select((t, i) => (t, i))
            .Where(x => x.t is "Game" or "System" or "Mic").ToList();
        if (pick is null || known.Count == 0)
            return null;
        return known.Where(x => pick.Has(x.t)).Select(x => x.i).ToList();
    }
}
