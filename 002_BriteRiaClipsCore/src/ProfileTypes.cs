namespace BriteRia.Clips.Core;

/// <summary>One role progress row with its level, optional maximum level
/// and icons.</summary>
public sealed record RoleLevel(
    string Id,
    string Name,
    int Level,
    int? MaxLevel,
    string? Icon,
    string? TierIcon);

/// <summary>Lifetime kill, death, match and headshot counts.</summary>
public sealed record CommunityStats(
    int? Kills,
    int? Deaths,
    int? Matches,
    int? Headshots);
