using System.Globalization;
using System.Text.RegularExpressions;
using BriteRia.Clips.Core;
using Xunit;

namespace BriteRia.Clips.Tests;

public class LocTests
{
    /// <summary>The keys the app asks for: every key-shaped literal in a statement that calls
    /// Loc.T/Loc.Plural (so switch arms, ternaries and key arrays count too) whose first part is a
    /// namespace some call names directly, plus {l:T key} in XAML. A Plural key needs .one and .other.</summary>
    static List<string> SourceKeys()
    {
        var files = new[] { "002_BriteRiaClipsCore", "003_BriteRiaClips" }
            .SelectMany(d => Directory.EnumerateFiles(Path.Combine(TestEnv.Root, d), "*", SearchOption.AllDirectories))
            .Where(f => !f.Split(Path.DirectorySeparatorChar).Any(p => p is "bin" or "obj"));
        var cs = files.Where(f => f.EndsWith(".cs")).Select(f => Regex.Replace(File.ReadAllText(f), @"//[^\n]*", "")).ToList();
        var spaces = cs.SelectMany(s => Regex.Matches(s, @"Loc\.(?:T|Plural)\(\s*""([a-z_]+)\.")).Select(m => m.Groups[1].Value).ToHashSet();
        var keys = new List<string>();
        foreach (var s in cs)
        {
            var plural = Regex.Matches(s, @"Loc\.Plural\(\s*""([^""]+)""").Select(m => m.Groups[1].Value).ToHashSet();
            foreach (var st in s.Split(';').Where(st => Regex.IsMatch(st, @"Loc\.(T|Plural)\(")))
                foreach (Match m in Regex.Matches(st, @"""([a-z_]+)((?:\.[A-Za-z0-9_]+)+)"""))
                    if (spaces.Contains(m.Groups[1].Value))
                    {
                        var k = m.Groups[1].Value + m.Groups[2].Value;
                        keys.AddRange(plural.Contains(k) ? [k + ".one", k + ".other"] : [k]);
                    }
        }
        foreach (var f in files.Where(f => f.EndsWith(".xaml")))
            keys.AddRange(Regex.Matches(File.ReadAllText(f), @"\{\w+:T\s+(?:Key=)?([\w.]+)\s*\}").Select(m => m.Groups[1].Value));
        return keys.Distinct().ToList();
    }

    [Fact]
    public void EveryKeyTheSourcesUseHasAnEnglishText()
    {
        var en = Loc.Load("en");
        var keys = SourceKeys();
        Assert.NotEmpty(keys);
        Assert.Empty(keys.Except(en.Keys));
        // A stray brace would make a formatted text fall back to "template + args".
        foreach (var v in en.Values) string.Format(CultureInfo.InvariantCulture, v, new object[10]);
    }

    [Fact]
    public void EnglishFormatsArgumentsAndPicksPluralForms()
    {
        Loc.Init("en");
        Assert.Equal("Exported 2 of 3.", Loc.T("export.done", 2, 3));
        Assert.Equal("1 clip", Loc.Plural("plural.clip", 1));
        Assert.Equal("5 clips", Loc.Plural("plural.clip", 5));
    }

    [Fact]
    public void LicencesTextHoldsTheThirdPartyList()
    {
        var text = Licences.Text();
        Assert.Contains("H.NotifyIcon.Wpf 2.4.1 - MIT License", text);
        Assert.DoesNotContain("ThirdParty.txt missing", text);
    }
}
