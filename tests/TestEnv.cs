using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace BriteRia.Clips.Tests;

/// <summary>
/// Runs before any test: per-user folders go to a fresh temp HOME (what Environment.GetFolderPath
/// reads on Linux), and the app's ffmpeg is the stand-in in stubs/ffmpeg.
/// </summary>
public static class TestEnv
{
    public static readonly string Root = FindRoot();
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "brc-tests-" + Guid.NewGuid().ToString("N")[..8]);
    public static string Ffmpeg => Path.Combine(Root, "stubs", "ffmpeg", "ffmpeg");

    [ModuleInitializer]
    internal static void Init()
    {
        // GetFolderPath gives "" for a folder that doesn't exist, as none would on Windows.
        foreach (var d in new[] { ".config", ".local/share", "Videos" })
            Directory.CreateDirectory(Path.Combine(Home, d));
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
        Environment.SetEnvironmentVariable("WXPC_FFMPEG", Ffmpeg);
    }

    static string FindRoot()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (d != null && !File.Exists(Path.Combine(d.FullName, "BriteRiaClips.sln"))) d = d.Parent;
        return d?.FullName ?? throw new InvalidOperationException("BriteRiaClips.sln not found above the test output");
    }

    /// <summary>A fresh folder under the temp HOME.</summary>
    public static string Dir(string name)
    {
        var d = Path.Combine(Home, name + "-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>
    /// Makes a small H.264 test clip with Debian's ffmpeg: a moving test pattern, keyframe every
    /// second, and one sine track per entry of <paramref name="tones"/> (Hz), titled Track1...
    /// </summary>
    public static string MakeClip(string path, double seconds = 3, int width = 320, int height = 180,
        int fps = 30, params int[] tones)
    {
        var args = new List<string> { "-hide_banner", "-loglevel", "error", "-y", "-f", "lavfi", "-i",
            $"testsrc2=s={width}x{height}:r={fps}:d={seconds.ToString(System.Globalization.CultureInfo.InvariantCulture)}" };
        foreach (var hz in tones)
            args.AddRange(["-f", "lavfi", "-i", $"sine=frequency={hz}:sample_rate=48000:duration={seconds.ToString(System.Globalization.CultureInfo.InvariantCulture)}"]);
        args.AddRange(["-map", "0:v"]);
        for (int i = 0; i < tones.Length; i++)
            args.AddRange(["-map", $"{i + 1}:a", $"-metadata:s:a:{i}", $"handler_name=Track{i + 1}"]);
        args.AddRange(["-c:v", "libx264", "-preset", "ultrafast", "-g", fps.ToString(), "-pix_fmt", "yuv420p"]);
        if (tones.Length > 0) args.AddRange(["-c:a", "aac", "-b:a", "96k"]);
        args.Add(path);
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        string err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException("ffmpeg failed: " + err);
        return path;
    }
}
