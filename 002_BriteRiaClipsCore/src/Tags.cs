namespace BriteRia.Clips.Core;

/// <summary>What a clip's name starts with.</summary>
public static class Tags
{
    public const string Death = "DEATH";
    public const string Assist = "ASSIST";

    /// <param name="kills">1 … 4, or more for a run of them.</param>
    public static string For(int kills) => kills switch
    {
        < 1 => "KILL",
        1 => "KILL",
        2 => "DOUBLE",
        3 => "TRIPLE",
        4 => "QUADRA",
        _ => $"X{kills}",
    };

    /// <summary>The tag in the player's tongue.</summary>
    public static string Name(string tag) => tag switch
    {
        "KILL" => Loc.T("tag.KILL"),
        "DOUBLE" => Loc.T("tag.DOUBLE"),
        "TRIPLE" => Loc.T("tag.TRIPLE"),
        "QUADRA" => Loc.T("tag.QUADRA"),
        "MANUAL" => Loc.T("tag.MANUAL"),
        Death => Loc.T("tag.DEATH"),
        Assist => Loc.T("tag.ASSIST"),
        _ => tag.StartsWith('X') ? Loc.T("tag.multi", tag[1..]) : tag,
    };
}
