/*
 * Turns hotkey text typed as plus-separated parts into one fixed spelling. Blank or
 * whitespace-only input becomes the F8 default.
 */
namespace BriteRia.Clips.Core;

public static class HotkeyText
{
    public static string Normalize(string text)
    {
        if(string.IsNullOrWhiteSpace(text)) return "F8";
        var parts=text.Split('+',StringSplitOptions.TrimEntries|StringSplitOptions.RemoveEmptyEntries);
        // Empty parts are dropped. Each part goes through the alias table; any other part gets its
        // first letter upper-cased. For example " ctrl + pgup + f8" becomes "Ctrl+PageUp+F8".
        return string.Join("+",parts.Select(p=>p.ToLowerInvariant() switch
        {
            "ctrl" or "control"=>"Ctrl","alt"=>"Alt","shift"=>"Shift","win" or "windows"or"meta"=>"Win",
            "pgup" or "page up"=>"PageUp","pgdown" or "page down"=>"PageDown","del" or "delete"=>"Delete",
            "ins" or "insert"=>"Insert","enter" or "return"=>"Enter",
            var k when k.Length==1=>k.ToUpperInvariant(),
            var k=>char.ToUpperInvariant(k[0])+k[1..],
        }));
    }
}
