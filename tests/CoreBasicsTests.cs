/*
 * Checks that Settings.Load gives defaults on first run without writing a file, that a save and
 * reload keeps an edited hotkey and turns the "long" clip length into 10 s before and 6 s after,
 * and that Ff.Probe reads a generated clip's size, duration and audio track titles.
 */
using BriteRia.Clips.Core;
using Xunit;

namespace BriteRia.Clips.Tests;

public class CoreBasicsTests
{
    [Fact]
    public void SettingsFirstRunGetsDefaultsAndSurvivesSaveAndReload()
    {
        // Removing any saved file forces Load down its first-run path, so the defaults below are
        // what it fills in itself.
        if (File.Exists(Paths.SettingsFile)) File.Delete(Paths.SettingsFile);
        var s = Settings.Load();
        Assert.Equal("F8", s.Hotkey);
        Assert.Equal("F9", s.BookmarkHotkey);
        Assert.Equal([0.30, 0.25, 0.40, 0.55], s.Roi);
        Assert.Equal(Settings.GameExes, s.GameExesList);
        Assert.Equal((6, 4.5), (s.BeforeS, s.AfterS));
        Assert.Equal(TestEnv.Ffmpeg, s.Ffmpeg);
        // Loading alone writes nothing; only Save creates the file.
        Assert.False(File.Exists(Paths.SettingsFile));

        s.Hotkey = "F7";
        s.ClipLength = "long";
        s.Save();
        var back = Settings.Load();
        Assert.Equal("F7", back.Hotkey);
        // The saved ClipLength decides the window after reload: "long" gives (10, 6) in place of
        // the default (6, 4.5).
        Assert.Equal((10, 6), (back.BeforeS, back.AfterS));
    }

    [Fact]
    public void ProbeReadsSizeDurationAndAudioTitles()
    {
        var clip = TestEnv.MakeClip(Path.Combine(TestEnv.Dir("probe"), "a.mp4"), 2, 320, 180, 30, 440, 880);
        var info = Ff.Probe(new Settings().Ffprobe, clip);
        Assert.Equal((320, 180), (info.Width, info.Height));
        // A range rather than exactly 2 s, since the probed duration can differ a little from the
        // requested length.
        Assert.InRange(info.Duration, 1.9, 2.2);
        Assert.True(info.HasAudio);
        Assert.Equal(["Track1", "Track2"], info.Audio);
    }
}
