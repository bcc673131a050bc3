using System.Windows.Media;
using BriteRia.Clips.Core;

namespace BriteRia.Clips;

/// <summary>One bundled UI font (Onest), built once.
///
/// <para>The fallback order depends on the UI language: Korean puts Malgun Gothic first, Simplified Chinese puts
/// Microsoft YaHei UI first, everything else starts with Yu Gothic UI. Segoe UI is the last fallback.</para>
/// </summary>
public static class UiFont
{
    private static FontFamily? _family;

    /// <summary>
    /// The font is built on first use, so Loc.Lang is read only then.
    /// </summary>
    public static FontFamily Family => _family ??= Build();

    private static FontFamily Build()
    {
        // The match is exact and case-sensitive. For "ko" the family string is "./Fonts/#Onest,
        // Malgun Gothic, Yu Gothic UI, Microsoft YaHei UI, Segoe UI".
        string[] fallback = Loc.Lang switch
        {
            "ko" => ["Malgun Gothic", "Yu Gothic UI", "Microsoft YaHei UI"],
            "zh-cn" => ["Microsoft YaHei UI", "Yu Gothic UI", "Malgun Gothic"],
            _ => ["Yu Gothic UI", "Malgun Gothic", "Microsoft YaHei UI"],
        };
        // Base URI = the application; Onest is read from its Fonts folder.
        return new FontFamily(new Uri("pack://application:,,,/"), "./Fonts/#Onest, " + string.Join(", ", fallback) + ", Segoe UI");
    }
}
