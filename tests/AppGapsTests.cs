/*
 * Tests two Core paths: importing records from an older library folder into a newer one, and a
 * kill recount that stops early. The import test writes both library.json files by hand; the
 * recount test gives Recount.One a stub detection source and a callback that returns true.
 */
using BriteRia.Clips.Core;
using OpenCvSharp;
using Xunit;

namespace BriteRia.Clips.Tests;

public class AppGapsTests
{
    [Fact]
    public void ImportFromTakesOldRecordsWithFilesAndNewIdsOnly()
    {
        string oldDir = TestEnv.Dir("killclipper"), newDir = TestEnv.Dir("clips");
        string kept = Path.Combine(oldDir, "kept.mp4"), dup = Path.Combine(oldDir, "dup.mp4");
        File.WriteAllText(kept, "x");
        File.WriteAllText(dup, "x");
        // Rec builds one record as JSON text. The path goes through JsonSerializer so that Windows
        // backslashes come out escaped, and more is pasted in right after created, so it must
        // begin with a comma.
        string Rec(string id, string path, double created, string more = "") =>
            $$"""{"id":"{{id}}","path":{{System.Text.Json.JsonSerializer.Serialize(path)}},"kills":2,"created":{{created}}{{more}}}""";
        File.WriteAllText(Path.Combine(newDir, "library.json"), $"[{Rec("same", dup, 100)}]");
        // Only old1 can come in: gone names a file that was never written, and same repeats an id
        // the new library already holds. That is why the count is 1.
        File.WriteAllText(Path.Combine(oldDir, "library.json"),
            $"[{Rec("old1", kept, 200, ",\"weapons\":[\"M4\",\"\"]")},{Rec("gone", Path.Combine(oldDir, "missing.mp4"), 300)},{Rec("same", dup, 100)}]");

        var lib = new Library(newDir);
        Assert.Equal(1, lib.ImportFrom(oldDir));
        // The old record's weapons are hits at once, as Load makes them.
        Assert.Equal(["M4", ""], lib.Clips.Single(c => c.Id == "old1").Hits!.Select(h => h.Weapon));
        // Saved, and the file stays where it was.
        var back = new Library(newDir).Clips;
        Assert.Equal(["old1", "same"], back.Select(c => c.Id).Order());
        Assert.Equal(kept, back.Single(c => c.Id == "old1").Path);
        Assert.True(File.Exists(kept));
        // Nothing new the second time, and no old library at all is no import.
        Assert.Equal(0, lib.ImportFrom(oldDir));
        Assert.Equal(0, lib.ImportFrom(TestEnv.Dir("empty")));
    }

    sealed class OneProfile : IDetectionSource
    {
        public string LastError => "";
        public DetectionProfile Get(int width, int height) => new()
        {
            Events = [new DetectionEvent
            {
                Key = DetectionEvent.KillKey,
                Templates = [new Mat(12, 12, MatType.CV_8UC1, Scalar.All(255))],
                Roi = [0.3, 0.25, 0.4, 0.55],
            }],
        };
    }

    [Fact]
    public void RecountCutShortByABusyPcAsksForLaterAndLeavesTheClip()
    {
        var dir = TestEnv.Dir("recount");
        var path = TestEnv.MakeClip(Path.Combine(dir, "a.mp4"), 2);
        var clip = new Clip { Id = "r1", Path = path, Kills = 3, KillOffsets = [0.5, 1.0, 1.5], Source = "live" };
        var lib = new Library(dir);

        // The last argument returns true at once, which here stands for a busy PC, so One reports
        // Later and leaves the kill count and the Recounted flag as they were.
        var r = Recount.One(new Settings { Ffmpeg = TestEnv.Ffmpeg }, new OneProfile(), lib, clip, () => true);

        Assert.Equal(Recount.Result.Later, r);
        Assert.Equal(3, clip.Kills);
        Assert.False(clip.Recounted);
    }
}
