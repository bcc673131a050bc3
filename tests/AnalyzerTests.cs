using System.Diagnostics;
using System.Runtime.InteropServices;
using BriteRia.Clips.Core;
using OpenCvSharp;
using Xunit;

namespace BriteRia.Clips.Tests;

/// <summary>A fact that runs only where OpenCvSharp's native runtime exists.</summary>
public sealed class X64FactAttribute : FactAttribute
{
    public X64FactAttribute()
    {
        if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
            Skip = "OpenCvSharp's native runtime is x64-only";
    }
}

public class AnalyzerTests
{
    // A kill banner as the detector expects one: icons in a row (a bright hollow square each)
    // and a line of text-like bars under them, inside the default kill region of a 640x360 frame.
    const string Bars = "drawbox=x=288:y=160:w=6:h=16:c=white:t=fill:enable='{0}',"
                      + "drawbox=x=305:y=160:w=6:h=16:c=white:t=fill:enable='{0}',"
                      + "drawbox=x=322:y=160:w=6:h=16:c=white:t=fill:enable='{0}'";

    static string Icon(int x, string when) => $"drawbox=x={x}:y=120:w=24:h=24:c=white:t=5:enable='{when}'";

    static void Ffmpeg(params string[] args)
    {
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        foreach (var a in new[] { "-hide_banner", "-loglevel", "error", "-y" }.Concat(args)) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        string err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, "ffmpeg failed: " + err);
    }

    /// <summary>9 s of dark video: one kill at 1-2.5 s, a double kill at 6-7.5 s; keyframes at 0, 3 and 6 s.</summary>
    static string MakeVideo(string dir)
    {
        string one = "between(t,1,2.5)", two = "between(t,6,7.5)";
        var vf = string.Join(",", Icon(296, one), string.Format(Bars, one),
            Icon(276, two), Icon(316, two), string.Format(Bars, two));
        var path = Path.Combine(dir, "match.mp4");
        Ffmpeg("-f", "lavfi", "-i", "color=c=0x202020:s=640x360:r=10:d=9", "-vf", vf,
            "-c:v", "libx264", "-preset", "ultrafast", "-g", "30", "-sc_threshold", "0", "-crf", "12", "-pix_fmt", "yuv420p", path);
        return path;
    }

    static Settings LocalSettings(string dir, string template) => new()
    {
        Ffmpeg = TestEnv.Ffmpeg, ClipsDir = dir, Templates = [template],
        // The template is cut at the video's own size, so the scale for 360p is 1.
        TemplateRefHeight = 360, Scales = new() { ["360"] = 1.0 },
        BeforeS = 1, AfterS = 1, MergeGapS = 1,
    };

    [X64Fact]
    public void ScanFindsTheKillsAndExportSavesThemAsClipsInOneSession()
    {
        var dir = TestEnv.Dir("analyze");
        var video = MakeVideo(dir);
        // The template is a crop of the drawn icon from a decoded frame, as the picker makes one.
        var frame = Path.Combine(dir, "frame.png");
        Ffmpeg("-ss", "1.5", "-i", video, "-frames:v", "1", frame);
        var template = Path.Combine(dir, "kill.png");
        using (var img = Cv2.ImRead(frame, ImreadModes.Grayscale))
        using (var crop = new Mat(img, new OpenCvSharp.Rect(294, 118, 28, 28)))
            Cv2.ImWrite(template, crop);

        var s = LocalSettings(Path.Combine(dir, "clips"), template);
        var lib = new Library(s.ClipsDir);
        var source = new LocalDetectionSource(s);
        int? assists = null;
        var events = Analyzer.Scan(s, source, video, (_, _) => { }, () => false,
            assists: n => { assists = n; lib.SetFileAssists(video, n); });

        Assert.Equal([1, 2], events.Select(e => e.Kills));
        Assert.InRange(events[0].KillTimes[0], 0.9, 1.3);
        Assert.InRange(events[1].KillTimes[0], 5.9, 6.3);
        Assert.Equal(0, assists);

        var session = Analyzer.BatchSession([video]);
        int added = Analyzer.Export(s, source, lib, video, events, session, (_, _) => { }, () => false);

        Assert.Equal(2, added);
        var clips = lib.Clips.OrderBy(c => c.Kills).ToList();
        Assert.Equal([1, 2], clips.Select(c => c.Kills));
        Assert.All(clips, c =>
        {
            Assert.Equal(session, c.Session);
            Assert.Equal("file", c.Source);
            Assert.True(File.Exists(c.Path));
            Assert.Equal(Path.Combine(lib.Dir, Library.Safe(session)), Path.GetDirectoryName(c.Path));
            Assert.EndsWith("_match_00" + (c.Kills == 1 ? 1 : 2) + ".mp4", c.Path);
            // A stream-copied cut starts at the keyframe before its window (3 s for the double
            // kill): the stored offset is where the kill is found in the clip itself.
            var inClip = Analyzer.Scan(s, source, c.Path, (_, _) => { }, () => false);
            Assert.InRange(inClip[0].KillTimes[0] - c.KillOffsets[0], -0.25, 0.25);
        });
        Assert.InRange(clips[1].KillOffsets[0], 2.9, 3.3);
    }

    [X64Fact]
    public void ScanRefusesAFileWithoutVideoAndASourceWithoutProfile()
    {
        var dir = TestEnv.Dir("analyze-err");
        var audio = Path.Combine(dir, "voice.mp4");
        Ffmpeg("-f", "lavfi", "-i", "sine=frequency=440:duration=1", "-c:a", "aac", audio);
        var video = TestEnv.MakeClip(Path.Combine(dir, "plain.mp4"), 1);
        var s = LocalSettings(dir, Path.Combine(dir, "missing.png"));
        var source = new LocalDetectionSource(s);

        var noVideo = Assert.Throws<InvalidDataException>(() =>
            Analyzer.Scan(s, source, audio, (_, _) => { }, () => false));
        Assert.Equal(Loc.T("error.no_video"), noVideo.Message);

        // The template can't be read, so the source gives no profile and says why.
        var none = Assert.Throws<DetectionUnavailableException>(() =>
            Analyzer.Scan(s, source, video, (_, _) => { }, () => false));
        Assert.NotEqual("", source.LastError);
        Assert.Equal(source.LastError, none.Message);
    }
}
