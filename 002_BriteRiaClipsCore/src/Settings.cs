/*
 * Holds the app's persisted settings as a JSON file with snake_case keys. Load reads that file, or
 * imports the legacy file when only that one exists and then saves the result straight away. On
 * every path it runs Normalize, which resets out-of-range or outdated values, picks the FFmpeg
 * path and copies the clip-length preset into BeforeS and AfterS. Save writes to a temporary file
 * and moves it into place under a per-instance lock.
 */
using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriteRia.Clips.Core;

public sealed class Settings
{
    /// <summary>
    /// Serializes Save calls on one instance, so two threads never write the same .tmp file at
    /// once.
    /// </summary>
    readonly object _saveGate=new();

    public static readonly string[] GameExes=["BradafenClient-Win64-Shipping.exe"];

    public string Ffmpeg { get; set; } = "";
    public bool AutoRecord { get; set; }
    /// <summary>
    /// The "game_exes" key is read and written through this forwarding property. GameExesList
    /// itself is ignored by JSON, so the key appears once. Its default is a new list, so changing
    /// it leaves the static GameExes array untouched.
    /// </summary>
    [JsonPropertyName("game_exes")]
    public List<string> GameExesJson { get => GameExesList; set => GameExesList=value; }
    [JsonIgnore] public List<string> GameExesList {get;set;} = GameExes.ToList();
    public int Monitor { get; set; } = -1;
    public int Fps { get; set; } = 60;
    public string Capture { get; set; } = "wgc";
    public string BufferMode { get; set; } = "ram";
    public string BufferDir { get; set; } = "";
    public string Encoder { get; set; } = "h264_mf";
    public int Quality { get; set; } = 21;
    public bool Audio { get; set; }
    public string AudioDevice { get; set; } = "";
    public bool RecordMic { get; set; }
    public bool SaveSounds { get; set; }
    public string MicDevice { get; set; } = "";
    public bool MixGame { get; set; }
    public bool MixSystem { get; set; }
    public bool MixMic { get; set; }
    public int AudioOffsetMs { get; set; }

    public string ClipLength { get; set; } = "normal";
    /// <summary>
    /// Maps each preset name to a (b, a) pair that ApplyClipLength copies into BeforeS and AfterS.
    /// For example, "normal" gives 6 and 4.5.
    /// </summary>
    public static readonly Dictionary<string,(double b,double a)> ClipLengths=new()
    {
        ["short"]=(4,4), ["normal"]=(6,4.5), ["long"]=(10,6),
    };
    public string ClipsDir { get; set; } = Paths.DefaultClipsDir;
    /// <summary>
    /// These are overwritten on every load when ClipLength names a preset. Stored values survive
    /// only for an unknown name.
    /// </summary>
    public double BeforeS { get; set; }
    public double AfterS { get; set; }
    public double MergeGapS { get; set; } = 6;
    public double ManualSecs { get; set; } = 30;
    public bool ManualClips { get; set; }
    public string Hotkey { get; set; } = "F8";
    public string BookmarkHotkey { get; set; } = "F9";
    public bool QuietFeed { get; set; }
    public bool RecordAssists { get; set; }
    public bool DeathClips { get; set; }
    public string ClipFormat { get; set; } = "original";
    public double FeedIconX { get; set; }
    public bool Watermark { get; set; }
    public string WatermarkWhen { get; set; } = "record";
    public bool WatermarkNick { get; set; }
    /// <summary>
    /// Both are derived and never stored. After Normalize, WatermarkWhen is "record", "export" or
    /// "game", so MarkCopies covers "record" and "export".
    /// </summary>
    [JsonIgnore] public bool MarkClips => Watermark && WatermarkWhen=="game";
    [JsonIgnore] public bool MarkCopies => Watermark && WatermarkWhen!="game";
    public bool DiskLimit { get; set; }
    public double DiskLimitGb { get; set; } = 50;
    public string DiskLimitMode { get; set; } = "delete";
    public bool VerticalMoney { get; set; }
    public List<double> Roi { get; set; } = [0.30,0.25,0.40,0.55];
    public double Threshold { get; set; } = 0.86;
    public int ConfirmFrames { get; set; } = 2;
    public List<string> Templates { get; set; } = [];
    public int TemplateRefHeight { get; set; } = 1440;
    /// <summary>
    /// Keys are heights written as strings, because JSON object keys are strings.
    /// </summary>
    public Dictionary<string,double> Scales { get; set; } = [];

    /// <summary>
    /// A missing entry or a non-positive value gives null. For example, {"1440":0.9} gives 0.9 for
    /// height 1440 and null for 1080.
    /// </summary>
    public double? KnownScale(int height)=>Scales.TryGetValue(height.ToString(),out var v)&&v>0 ? v : null;
    public bool MontageFade { get; set; }
    public bool Notify { get; set; }
    public string BradafenNotifiedSince { get; set; } = "";
    public string UpdateNotifiedVersion { get; set; } = "";
    public int SupportNotifiedUnread { get; set; }
    public string UiLanguage { get; set; } = "";

    [JsonIgnore] public string Ffprobe
    {
        get
        {
            // Looks for ffprobe.exe beside the chosen Ffmpeg first, then takes the first match on
            // PATH, and otherwise returns the bare name.
            var local=Path.Combine(Path.GetDirectoryName(Ffmpeg)??"","ffprobe.exe");
            return File.Exists(local) ? local : Which("ffprobe.exe")??"ffprobe";
        }
    }

    /// <summary>
    /// Read just the language out of the settings file without constructing the whole thing.
    /// </summary>
    public static string PeekUiLanguage()
    {
        try
        {
            // The key matches UiLanguage under the snake_case policy. A missing file, a read or
            // parse failure, or a non-string value all give "".
            if(File.Exists(Paths.SettingsFile))
                if(System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Paths.SettingsFile))?["ui_language"]
                   is System.Text.Json.Nodes.JsonValue v && v.TryGetValue(out string s)) return s;
        }
        catch(Exception e) when(e is JsonException or IOException or UnauthorizedAccessException) {}
        return "";
    }

    public static Settings Load()
    {
        Paths.EnsureDirs();
        // fresh is set only on a legacy import, so only an imported result is written to the new
        // location right away. An ordinary load never rewrites the file.
        var fresh=false; var s=new Settings();
        // The import runs only while the new settings file is absent. After the first save, later
        // loads take the next branch.
        if(!File.Exists(Paths.SettingsFile) && File.Exists(Path.Combine(Paths.LegacyAppDir,"settings.json")))
        {
            s=ImportLegacy(); fresh=true;
        }
        else if(File.Exists(Paths.SettingsFile))
        {
            // A JSON null becomes defaults. An unreadable file logs a warning and keeps the
            // defaults, but the file is left on disk because fresh stays false.
            try { s=JsonSerializer.Deserialize<Settings>(File.ReadAllText(Paths.SettingsFile),Json)??new(); }
            catch(Exception e) when(e is JsonException or IOException) { Log.Warn("settings unreadable, defaults: "+e.Message); }
        }
        s.Normalize();
        if(fresh) s.Save();
        return s;
    }

    /// <summary>
    /// Set only by ImportLegacy to the old clips folder, while ClipsDir moves to the default.
    /// Otherwise it stays null.
    /// </summary>
    [JsonIgnore] public string LegacyClipsDir {get;private set;}

    static Settings ImportLegacy()
    {
        var src=Path.Combine(Paths.LegacyAppDir,"settings.json");
        Settings s;
        try
        {
            // Trims a leading byte-order mark before parsing. It then drops four keys, so those
            // settings start from defaults instead of legacy values.
            var node=System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(src).TrimStart('\uFEFF')).AsObject();
            node.Remove("ffmpeg"); node.Remove("templates"); node.Remove("audio_device");
            node.Remove("montage_only_multi");

            s=JsonSerializer.Deserialize<Settings>(node,Json)??new();
            s.LegacyClipsDir=s.ClipsDir;
            s.ClipsDir=Paths.DefaultClipsDir;
            Log.Info("imported settings from KillClipper");
        }
        catch(Exception e) when(e is JsonException or IOException)
        {
            Log.Warn("legacy settings unreadable: "+e.Message);
            s=new();
        }
        return s;
    }

    void Normalize()
    {
        // The path is chosen again on every load, so any stored Ffmpeg value is replaced.
        Ffmpeg=PickFfmpeg();
        // Rewrites libx264 to h264_mf and raises the EncoderMigrated flag. That flag is written to
        // JSON only while true.
        if(Encoder=="libx264") { Encoder="h264_mf"; EncoderMigrated=true; }
        if(BuildInfo.Dev)
        {
            // Only in dev builds: template paths that no longer exist are dropped, and the default
            // template is used if none remain.
            Templates=Templates.Where(File.Exists).ToList();
            if(Templates.Count==0) Templates=[Paths.DefaultTemplate];
        }
        if(GameExesList.Count==0) GameExesList=GameExes.ToList();

        if(Roi.Count!=4) Roi=[0.30,0.25,0.40,0.55];
        Hotkey=HotkeyText.Normalize(Hotkey);
        // A blank bookmark hotkey becomes F9 here. A blank main hotkey becomes F8 inside
        // HotkeyText.Normalize.
        BookmarkHotkey=string.IsNullOrWhiteSpace(BookmarkHotkey)?"F9":HotkeyText.Normalize(BookmarkHotkey);
        if(AudioOffsetMs==115) AudioOffsetMs=0;

        // A limit of zero or below resets to 50 and also turns the limit off.
        if(DiskLimitGb<=0) { DiskLimitGb=50;this.DiskLimit=false; }
        if(DiskLimitMode is not ("delete" or "compress")) DiskLimitMode="delete";
        if(WatermarkWhen is not ("record" or "export" or "game")) WatermarkWhen="record";
        // Runs last, so the preset wins over BeforeS and AfterS read from the file.
        ApplyClipLength();
    }

    /// <summary>Remember that the one-shot encoder migration has run, so it never repeats.</summary>
    [JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)] public bool EncoderMigrated {get;set;}

    static string PickFfmpeg()
    {
        // Checks in order: the environment variable, the ffmpeg folder when override.txt is
        // present, FfmpegSetup.Installed, the ffmpeg folder, and PATH in dev builds only. The
        // first hit wins.
        var env=Environment.GetEnvironmentVariable("WXPC_FFMPEG");
        if(!string.IsNullOrEmpty(env) && File.Exists(env)) return Path.GetFullPath(env);

        // `ffmpeg\override.txt` still wins — a clip-testing escape hatch, not a user-facing setting.
        var over=Path.Combine(Paths.BaseDir,"ffmpeg","ffmpeg.exe");
        if(File.Exists(over) && File.Exists(Path.Combine(Paths.BaseDir,"ffmpeg","override.txt")))
            return over;

        if(FfmpegSetup.Installed is {} inst) return inst;

        // When this is true the result is "", and neither the ffmpeg folder nor PATH is checked.
        if(FfmpegSetup.Embedded) return "";
        if(File.Exists(over)) return over;           // a manually placed ffmpeg\ still wins over PATH
        if(!BuildInfo.Dev) return "";
        // Last-resort lookups are a developer convenience. A customer install must NEVER end up
        // recording through somebody else's FFmpeg.
        return Which("ffmpeg.exe")??"";
    }

    public void ApplyClipLength()
    {
        // An unknown ClipLength name leaves BeforeS and AfterS as they were loaded.
        if(ClipLengths.TryGetValue(ClipLength,out var v)) { BeforeS=v.b;AfterS=v.a; }
    }

    public void Save()
    {
        lock(_saveGate)
        {
        Directory.CreateDirectory(Paths.AppDir);
        // The old settings file is replaced only after the new text is fully written, so a failed
        // write leaves the previous file in place.
        var tmp=Paths.SettingsFile+".tmp";
        File.WriteAllText(tmp,JsonSerializer.Serialize(this,Json));
        File.Move(tmp,Paths.SettingsFile,true);
        }
    }

    public static string Which(string exe)
    {
        // Entries are tried in PATH order, with surrounding quotes stripped. An entry that raises
        // ArgumentException is skipped. The result is the first existing match, or null.
        foreach(var dir in (Environment.GetEnvironmentVariable("PATH")??"").Split(Path.PathSeparator))
        {
            try{ var p=Path.Combine(dir.Trim('"'),exe); if(File.Exists(p)) return p; }
            catch(ArgumentException) { }
        }
        return null;
    }

    static readonly JsonSerializerOptions Json=new()
    {
        PropertyNamingPolicy=JsonNamingPolicy.SnakeCaseLower,
        WriteIndented=true,
        Encoder=JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
