namespace BriteRia.Clips.Core;

/// <summary>One kill's worth of feed detail, for the clip card.</summary>
public sealed record KillHit(string Weapon, List<string> Mods, int Meters);
