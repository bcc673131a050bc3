namespace BriteRia.Clips.Core;

/// <summary>Where the program keeps its files.</summary>
public static class Paths
{
    /// <summary>Roaming per-user folder: settings.json, account.dat, user templates.</summary>
    public static string AppDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BriteRia Clips");

    public static string SettingsFile => Path.Combine(AppDir, "settings.json");

    /// <summary>Local per-user folder: buffer, temp cuts, ffmpeg, updates, caches.</summary>
    public static string DataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriteRia Clips");

    /// <summary>The exe's folder.</summary>
    public static string BaseDir => AppContext.BaseDirectory;

    /// <summary>Bundled assets: templates/, killfeed/, sample_double.png.</summary>
    public static string Assets => Path.Combine(BaseDir, "assets");

    public static string DefaultTemplate => Path.Combine(Assets, "templates", "default.png");

    /// <summary>KillClipper's old per-user folder, read once to import its settings and clips.</summary>
    public static string LegacyAppDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KillClipper");

    public static string DefaultClipsDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "BriteRia Clips");

    public static string LogFile => Path.Combine(DataDir, "log.txt");

    /// <summary>Creates the per-user folders the rest of the program writes into.</summary>
    public static void EnsureDirs()
    {
        Directory.CreateDirectory(AppDir);
        Directory.CreateDirectory(DataDir);
    }
}
