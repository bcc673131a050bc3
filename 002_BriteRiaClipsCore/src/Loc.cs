using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace BriteRia.Clips.Core;

/// <summary>String table for the UI. The language is a user setting like every other one — not
/// the OS locale — so a player can run Russian Windows with an English interface. The
/// language defaults to the system UI language.</summary>
public static class Loc
{
    public static readonly string[] Languages = ["de", "en", "es", "fr", "ja", "ko", "pl", "pt-br", "ru", "tr", "uk", "zh-cn"];

    /// <summary>Each language in its own script. These stay as written regardless of the UI
    /// language: every user can find their language in its native form.</summary>
    public static readonly IReadOnlyDictionary<string, string> NativeNames = new Dictionary<string, string>
    {
        ["de"] = "Deutsch", ["en"] = "English", ["es"] = "Español", ["fr"] = "Français",
        ["ja"] = "日本語", ["ko"] = "한국어", ["pl"] = "Polski", ["pt-br"] = "Português (Brasil)",
        ["ru"] = "Русский", ["tr"] = "Türkçe", ["uk"] = "Українська", ["zh-cn"] = "简体中文",
    };

    private static readonly Dictionary<string, string> SpecificCulture = new()
    {
        ["de"] = "de-DE", ["en"] = "en-US", ["es"] = "es-ES", ["fr"] = "fr-FR",
        ["ja"] = "ja-JP", ["ko"] = "ko-KR", ["pl"] = "pl-PL", ["pt-br"] = "pt-BR",
        ["ru"] = "ru-RU", ["tr"] = "tr-TR", ["uk"] = "uk-UA", ["zh-cn"] = "zh-CN",
    };

    private static readonly object Gate = new();
    private static Dictionary<string, string> _en = new();
    private static Dictionary<string, string> _ru = new();
    private static volatile Dictionary<string, string> _cur;
    private static string _lang = "ru";
    private static CultureInfo _culture = CultureInfo.CurrentCulture;

    /// <summary>The OS UI language, folded to a Languages member; used when the setting is "Auto".</summary>
    public static string SystemLanguage { get; } = Detect(CultureInfo.CurrentUICulture);

    /// <summary>The active language — the explicit choice if there is one, else the OS's.</summary>
    public static string Lang { get { Ensure(); return _lang; } }

    /// <summary>The active culture, for formatting dates and decimals the local way. Never null.</summary>
    public static CultureInfo Culture { get { Ensure(); return _culture; } }

    /// <summary>Load the tables for a language; "" or an unknown code means the OS UI's.</summary>
    public static void Init(string setting)
    {
        lock (Gate)
        {
            var lang = Normalize(setting);
            _lang = lang.Length > 0 ? lang : SystemLanguage;
            _culture = CultureFor(_lang);
            _en = Load("en");
            _ru = Load("ru");    // the last fallback after English
            // Assigned last: once _cur is non-null, Ensure skips the lock, so the English and
            // Russian tables and the culture must already be set.
            _cur = _lang switch
            {
                "en" => _en,
                "ru" => _ru,
                _ => Load(_lang),
            };
        }
    }

    private static void Ensure()
    {
        // Double-checked so that only the first caller loads the tables; an empty setting selects
        // the OS UI language.
        if (_cur == null) lock (Gate) if (_cur == null) Init("");
    }

    /// <summary>"" (Auto), or the code when it is one of the Languages; empty otherwise.</summary>
    public static string Normalize(string code)
    {
        // " PT_BR" becomes "pt-br".
        var c = (code ?? "").Trim().Replace('_', '-').ToLowerInvariant();
        return Array.IndexOf(Languages, c) >= 0 ? c : "";
    }

    /// <summary>Walk a culture's parent chain and take the first member's code.</summary>
    public static string Detect(CultureInfo ui)
    {
        // The invariant culture has an empty name and ends the walk. For example, "de-AT" gives
        // "de", "pt-PT" gives "pt-br", and any "zh-…" gives "zh-cn".
        for (CultureInfo c = ui; !string.IsNullOrEmpty(c.Name); c = c.Parent)
        {
            var code = c.Name.ToLowerInvariant().Split('-')[0];
            if (code == "pt") return "pt-br";
            if (code == "zh") return "zh-cn";
            if (Array.IndexOf(Languages, code) >= 0) return code;
        }
        return "en";
    }

    /// <summary>The culture a language's numbers, dates and currency are written in.</summary>
    private static CultureInfo CultureFor(string lang)
    {
        var cur = CultureInfo.CurrentCulture;
        // Keeps the user's own regional format when it is the same language, e.g. en-GB stays
        // en-GB rather than en-US. The invariant culture is excluded because Detect maps it to
        // "en".
        if (Detect(cur) == lang && !string.IsNullOrEmpty(cur.Name)) return cur;
        // Every member of Languages needs an entry here, or the indexer throws.
        try { return CultureInfo.GetCultureInfo(SpecificCulture[lang]); }
        catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
    }

    /// <summary>A language's keys, from the embedded lang/&lt;code&gt;.json. A missing table
    /// yields an empty one; unreadable JSON keeps what was read before the error.</summary>
    public static Dictionary<string, string> Load(string lang)
    {
        var table = new Dictionary<string, string>(StringComparer.Ordinal);
        using var s = typeof(Loc).Assembly.GetManifestResourceStream($"lang/{lang}.json");
        if (s == null) { Log.Warn($"lang: no table for {lang}"); return table; }
        try
        {
            using var doc = JsonDocument.Parse(s);
            // Values that are not strings are skipped, and a repeated key keeps its last value.
            foreach (var p in doc.RootElement.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.String) table[p.Name] = p.Value.GetString()!;
        }
        catch (JsonException ex) { Log.Warn($"lang: {lang}.json unreadable: {ex.Message}"); }
        return table;
    }

    public static string T(string key)
    {
        Ensure();
        if (_cur.TryGetValue(key, out var v)) return v;
        Missing(key);
        // If a key is missing, English is tried, then Russian, then the key itself is shown.
        return (_en.TryGetValue(key, out v) || _ru.TryGetValue(key, out v)) ? v : key;
    }

    public static string T(string key, params object[] args) => Format(key, T(key), args);

    /// <summary>A count, resolved through the language's plural table: the message key plus the
    /// required form's key — each language keeps its own — and the count is the first argument.</summary>
    public static string Plural(string key, long n, params object[] args)
    {
        Ensure();
        string template = null;
        // Each table is looked up under its own language's category. For Russian with n = 3, the
        // key is "key.few", but the English fallback looks up "key.other".
        if (_cur.TryGetValue(key + "." + Category(_lang, n), out var v))
            template = v;
        else
        {
            Missing(key + "." + Category(_lang, n));
            if (_en.TryGetValue(key + "." + Category("en", n), out v)
                || _ru.TryGetValue(key + "." + Category("ru", n), out v))
                template = v;
        }
        // The count is prepended so that the template's {0} is always n.
        return Format(key, template ?? key, [n, .. args]);
    }

    private static string Format(string key, string template, object[] args)
    {
        // If a template has bad placeholders or too few arguments, it is shown with the arguments
        // appended instead of throwing.
        try { return string.Format(_culture, template, args); }
        catch (FormatException) { Missing(key + " (bad format)"); return template + " " + string.Join(" ", args); }
    }

    private static readonly HashSet<string> Reported = new();

    private static void Missing(string key)
    {
        // Each key is logged once per process, even across later language switches.
        lock (Reported) if (Reported.Add(key)) Log.Warn("lang " + _lang + ": missing key " + key);
    }

    /// <summary>The plural category a language puts a (non-negative) count in; the language has
    /// a key for each of its categories.</summary>
    public static string Category(string lang, long n)
    {
        // Math.Abs throws OverflowException for long.MinValue.
        long v = Math.Abs(n), m = v % 10, h = v % 100;
        // For example, 2,000,000 is "many", while 1,500,000 and 0 are not.
        bool zeroMillions = v != 0 && v % 1_000_000 == 0;
        // In Russian, 21 is "one", 22 is "few", and 12 and 111 are "many". In Polish, only 1 is
        // "one", so 21 is "many". In French, 0 is "one".
        return lang switch
        {
            "ru" or "uk" => m == 1 && h != 11 ? "one" : m is >= 2 and <= 4 && h is < 12 or > 14 ? "few" : "many",
            "pl" => v == 1 ? "one" : m is >= 2 and <= 4 && h is < 12 or > 14 ? "few" : "many",
            "fr" or "pt-br" => v <= 1 ? "one" : zeroMillions ? "many" : "other",
            "es" => v == 1 ? "one" : zeroMillions ? "many" : "other",
            "en" or "de" or "tr" => v == 1 ? "one" : "other",
            _ => "other",                                       // ja, ko, zh-cn: a single form
        };
    }

    /// <summary>Each language's plural-category keys, in display order — one column per key.</summary>
    public static string[] Categories(string lang) => lang switch
    {
        "ru" or "uk" or "pl" => ["one", "few", "many"],
        "fr" or "es" or "pt-br" => ["one", "many", "other"],
        "en" or "de" or "tr" => ["one", "other"],
        _ => ["other"],
    };
}
