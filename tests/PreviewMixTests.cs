using System.Diagnostics;
using BriteRia.Clips.Core;
using Xunit;

namespace BriteRia.Clips.Tests;

public class PreviewMixTests
{
    // A 3 s clip with two stereo PCM tracks: Game is t/10 on the left and 0 on the right, Mic is
    // 0.25 left and 0.5 right, so any sum and position can be read off the samples.
    static string TwoTrackClip()
    {
        var path = Path.Combine(TestEnv.Dir("mix"), "two.mkv");
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        foreach (var a in new[] { "-hide_banner", "-loglevel", "error", "-y",
                     "-f", "lavfi", "-i", "testsrc2=s=64x64:r=30:d=3",
                     "-f", "lavfi", "-i", "aevalsrc=t/10|0:s=48000:d=3",
                     "-f", "lavfi", "-i", "aevalsrc=0.25|0.5:s=48000:d=3",
                     "-map", "0", "-map", "1", "-map", "2", "-c:v", "mpeg4", "-c:a", "pcm_s16le",
                     "-metadata:s:a:0", "title=Game", "-metadata:s:a:1", "title=Mic", path })
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, err);
        return path;
    }

    [Fact]
    public void PickedTracksAreSummedFromTheSeekPosition()
    {
        var s = new Settings { Ffmpeg = TestEnv.Ffmpeg };
        var clip = TwoTrackClip();
        using var mix = PreviewMix.Load(s, clip, ["Game", "Mic"], true)!;
        Assert.NotNull(mix);

        (float l, float r) At(double t)
        {
            mix.Seek(t);
            var b = new float[4];
            Assert.Equal(4, mix.Samples.Read(b, 0, 4));
            return (b[0], b[1]);
        }

        void Near((double l, double r) want, (float l, float r) got)
        {
            Assert.InRange(got.l, want.l - 0.002, want.l + 0.002);
            Assert.InRange(got.r, want.r - 0.002, want.r + 0.002);
        }

        mix.Set(new AudioPick(true, false, true));
        Near((0.15 + 0.25, 0.5), At(1.5));
        Near((0.05 + 0.25, 0.5), At(0.5));
        // no pick plays track 0, as an export does; a pick with nothing on is silent
        mix.Set(null);
        Near((0.15, 0), At(1.5));
        mix.Set(new AudioPick(false, false, true));
        Near((0.25, 0.5), At(1.5));
        mix.Set(new AudioPick(false, false, false));
        Near((0, 0), At(1.5));
        // past the end the output keeps going with silence
        mix.Set(new AudioPick(true, false, true));
        Near((0, 0), At(5));
    }

    [Fact]
    public void NothingToPlayGivesNoMix()
    {
        var s = new Settings { Ffmpeg = TestEnv.Ffmpeg };
        Assert.Null(PreviewMix.Load(s, "none.mp4", [], true));
        // beside the preview copy, which plays the first track itself, unknown titles need no mix
        Assert.Null(PreviewMix.Load(s, "none.mp4", ["", "Commentary"], false));
    }
}
