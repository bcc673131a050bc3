/*
 * Most tests start from Setup, which gives each test its own folder, a Library in it and one
 * ffmpeg-made clip added as a live recording. Each test then runs one Core job and checks the
 * result on disk, through ffprobe, and through a fresh Library loaded from the same folder, which
 * shows what was actually saved. Profile tells a re-encoded file from an original by its H.264
 * profile. Now anchors the created times for tests that need clips of given ages.
 */
using System.Text;
using BriteRia.Clips.Core;
using Xunit;

namespace BriteRia.Clips.Tests;

/// <summary>The clip jobs, each through the Core code the app calls, on tiny clips made with ffmpeg.</summary>
public class ClipJobsTests
{
    static Settings S(string dir) => new() { Ffmpeg = TestEnv.Ffmpeg, ClipFormat = "original", ClipsDir = dir };

    /// <summary>
    /// Read once when the class loads, in Unix seconds with a millisecond fraction; ages are
    /// subtracted from it in seconds.
    /// </summary>
    static readonly double Now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    /// <summary>A library in a fresh folder holding one clip made by ffmpeg and added as the recorder does.</summary>
    static (Settings S, Library Lib, Clip Clip) Setup(string name, double secs = 3, int[]? tones = null,
        List<double>? kills = null, bool pending = false)
    {
        var dir = TestEnv.Dir(name);
        var s = S(dir);
        var lib = new Library(dir);
        // Tones default to a single 440 entry, which is what gives Setup clips their audio; the
        // montage test makes a clip without tones to get a silent one.
        var path = TestEnv.MakeClip(lib.NewPath("KILL"), secs, 320, 180, 30, tones ?? [440]);
        // The kill count is taken from the offsets list, so Kills and KillOffsets always agree for
        // a Setup clip.
        var clip = lib.Add(s, path, "KILL", kills?.Count ?? 0, "live", kills ?? [], pending: pending);
        return (s, lib, clip);
    }

    /// <summary>The H.264 profile ffprobe reads: the test clips are "Constrained Baseline", a re-encode is "High".</summary>
    static string Profile(Settings s, string path) => Encoding.UTF8.GetString(Ff.Run(s.Ffprobe,
        ["-v", "error", "-select_streams", "v:0", "-show_entries", "stream=profile", "-of", "csv=p=0", path]).Stdout).Trim();

    [Fact]
    public void SaveCutTrimsAndKeepsTheKillsInside()
    {
        // Cutting 1.5 to 3.5 s of a 4 s clip keeps only the kill at 2.5 s, which lands at 2.5 -
        // 1.5 = 1.0 s in the new clip; the kill at 0.5 s is dropped.
        var (s, lib, src) = Setup("cut", 4, kills: [0.5, 2.5]);
        var made = Editor.SaveCut(s, lib, new Cut(src, 1.5, 3.5));
        Assert.NotNull(made);
        Assert.EndsWith("_edit.mp4", made.Path);
        Assert.InRange(made.Duration, 1.9, 2.15);
        Assert.Equal([1.0], made.KillOffsets);
        Assert.Equal(("KILL", 1), (made.Tag, made.Kills));
        Assert.Contains(new Library(lib.Dir).Clips, c => c.Id == made.Id);
    }

    [Fact]
    public void CutPastTheClipsEndStopsAtTheEnd()
    {
        var (s, lib, src) = Setup("cutend", 3);
        // An end of 99 s on a 3 s clip is held to the clip's end, so the cut lasts about Duration
        // - 1. No kills fall inside, and the tag comes back MANUAL, whereas the cut above kept
        // KILL with its one kill.
        var made = Editor.SaveCut(s, lib, new Cut(src, 1, 99));
        Assert.InRange(made.Duration, src.Duration - 1 - 0.1, src.Duration - 1 + 0.1);
        Assert.Equal("MANUAL", made.Tag);
    }

    [Fact]
    public void ExportStaysUnderItsCap()
    {
        var (s, lib, src) = Setup("export");
        var kind = new Export.Kind(10, false);
        var outPath = Export.NewPath(lib, src, kind);
        double last = 0;
        var (ok, err) = Export.Make(s, src.Path, outPath, kind, watermark: false, progress: p => last = p);
        Assert.True(ok, err);
        Assert.InRange(new FileInfo(outPath).Length, 1, 10_000_000);
        var info = Ff.Probe(s.Ffprobe, outPath);
        Assert.Equal((320, 180), (info.Width, info.Height));
        Assert.True(info.HasAudio);
        Assert.True(last > 0.9);
        // No dot-named temporaries may be left in the export folder once Make returns.
        Assert.Empty(Directory.GetFiles(Export.Dir(lib), ".*"));
    }

    [Fact]
    public void ExportThatCannotReachItsCapFailsWithoutAFile()
    {
        // Four minutes leave less than 250 kbps of video in 10 MB.
        var dir = TestEnv.Dir("toolong");
        var s = S(dir);
        var src = TestEnv.MakeClip(Path.Combine(dir, "long.mp4"), 240, 64, 36, 1);
        var outPath = Path.Combine(dir, "out.mp4");
        var (ok, err) = Export.Make(s, src, outPath, new Export.Kind(10, false), watermark: false);
        Assert.False(ok);
        Assert.Equal(Loc.T("export.too_long", 10), err);
        // After the failure, the only mp4 left in the folder is the source, so no partial output
        // survives.
        Assert.Equal([src], Directory.GetFiles(dir, "*.mp4"));
    }

    [Fact]
    public void MarkedCopyIsReEncodedWithTheWatermark()
    {
        // No site mark and no WPF here: the plain logo from the embedded watermark.png is overlaid.
        var (s, lib, clip) = Setup("marked");
        s.Watermark = true;
        Assert.True(MarkedCopy.Needed(s, clip));
        // The startup sweep runs while the copy is still being encoded: it waits, and keeps it.
        var making = Task.Run(() => MarkedCopy.Make(s, clip));
        var tmp = Path.Combine(Paths.DataDir, "marked", clip.Id, ".making.mp4");
        while (!File.Exists(tmp) && !making.IsCompleted) Thread.Sleep(5);
        MarkedCopy.Prune(lib);
        var copy = making.Result;
        Assert.NotNull(copy);
        Assert.Equal(copy, MarkedCopy.Cached(clip));
        // The copy keeps the clip's file name; it is told apart by its folder under the clip's id.
        Assert.Equal(Path.GetFileName(clip.Path), Path.GetFileName(copy));
        Assert.Equal("High", Profile(s, copy));
        Assert.True(File.Exists(Watermark.File));
        Assert.Equal((400, 100), MarkArt.PngSize(Watermark.File));
    }

    [Fact]
    public void CompressExistingReEncodesInPlaceAndMarksTheClip()
    {
        var (s, lib, clip) = Setup("compress");
        // Compression happens in place: the same path now reads as High, the Compressed flag
        // survives a reload, and no second mp4 is left beside it.
        var (done, _) = ClipTools.CompressExisting(s, lib, clip);
        Assert.True(done);
        Assert.Equal("High", Profile(s, clip.Path));
        Assert.True(new Library(lib.Dir).Clips.Single().Compressed);
        Assert.Single(Directory.GetFiles(lib.Dir, "*.mp4"));
    }

    [Fact]
    public void FinisherFinishesAPendingClip()
    {
        var (s, lib, clip) = Setup("finish", pending: true);
        s.ClipFormat = "compact";
        // A busy machine keeps the background pass idle; FinishNow runs on this thread.
        var finisher = new Finisher(s, () => lib, () => true);
        Clip? finished = null;
        var changed = 0;
        finisher.Finished += c => finished = c;
        finisher.Changed += () => changed++;
        Assert.True(finisher.FinishNow(clip));
        Assert.Same(clip, finished);
        // Changed fires at least twice during one finish, and Progress is cleared to null once the
        // finish is done.
        Assert.True(changed >= 2);
        Assert.Null(finisher.StateOf(clip).Progress);
        var back = new Library(lib.Dir).Clips.Single();
        Assert.False(back.Pending);
        Assert.True(back.Compressed);
        Assert.Equal("High", Profile(s, clip.Path));
        Assert.Empty(lib.PendingClips());
    }

    [Fact]
    public void FinisherGivesUpOnAClipThatNeverEncodes()
    {
        var dir = TestEnv.Dir("finishbad");
        var s = S(dir);
        s.ClipFormat = "compact";
        var lib = new Library(dir);
        var path = lib.NewPath("KILL");
        // A thousand zero bytes are not a video, so every encode attempt fails.
        File.WriteAllBytes(path, new byte[1000]);
        var clip = lib.Add(s, path, "KILL", 0, "live", [], pending: true);
        var finisher = new Finisher(s, () => lib, () => true);
        // Two failures put it off and leave it pending; the third ends it, finished with nothing done.
        Assert.False(finisher.FinishNow(clip));
        Assert.False(finisher.FinishNow(clip));
        Assert.True(clip.Pending);
        Assert.NotNull(finisher.StateOf(clip).RetryAt);
        Assert.False(finisher.FinishNow(clip));
        Assert.False(clip.Pending);
        Assert.False(clip.Compressed);
        Assert.Equal(new byte[1000], File.ReadAllBytes(path));
    }

    [Fact]
    public void MontageJoinsTwoCutsWithAndWithoutAudio()
    {
        var (s, lib, a) = Setup("montage", 2);
        var silent = TestEnv.MakeClip(lib.NewPath("KILL"), 2, 320, 180, 30);
        var b = lib.Add(s, silent, "KILL", 0, "live", []);
        var outPath = Path.Combine(lib.Dir, "montage.mp4");
        double last = 0;
        // The first cut keeps 1 s of a; double.MaxValue takes all 2 s of b, so the montage lasts
        // about 3 s. It comes out at 1920x1080 from 320x180 sources and has audio even though b is
        // silent. Progress must end at exactly 1.0, and no .montage_* work folder may remain.
        var (ok, err) = ClipTools.BuildMontage(s, [new Cut(a, 0.5, 1.5), new Cut(b, 0, double.MaxValue)], outPath,
            s.MontageFade, (p, _) => last = p);
        Assert.True(ok, err);
        var info = Ff.Probe(s.Ffprobe, outPath);
        Assert.Equal((1920, 1080), (info.Width, info.Height));
        Assert.InRange(info.Duration, 2.9, 3.2);
        Assert.True(info.HasAudio);
        Assert.Equal(1.0, last);
        Assert.Empty(Directory.GetDirectories(lib.Dir, ".montage_*"));
    }

    [Fact]
    public void RemoveDropsTheRecordAndDeletesOnlyWhenAsked()
    {
        var (s, lib, keepFile) = Setup("remove");
        var gone = lib.Add(s, TestEnv.MakeClip(lib.NewPath("KILL"), 1, 160, 90, 30), "KILL", 0, "live", []);
        Assert.True(File.Exists(gone.Thumb));
        // The flag decides whether the file goes too. Both records leave the saved library, but
        // only the second clip's video and thumbnail are deleted.
        lib.Remove(keepFile, false);
        lib.Remove(gone, true);
        Assert.Empty(lib.Clips);
        Assert.Empty(new Library(lib.Dir).Clips);
        Assert.True(File.Exists(keepFile.Path));
        Assert.False(File.Exists(gone.Path));
        Assert.False(File.Exists(gone.Thumb));
    }

    [Fact]
    public void DiskLimitDeletesTheOldestUnkeptClipsUntilUnder()
    {
        var (s, lib, first) = Setup("disk", 1);
        // The record is dropped but its file is kept, so that it can be copied below.
        lib.Remove(first, false);
        Clip Copy(double ageDays)
        {
            var p = lib.NewPath("KILL");
            File.Copy(first.Path, p);
            return lib.Add(s, p, "KILL", 0, "live", [], created: Now - ageDays * 86400);
        }
        var oldest = Copy(4);
        var favourite = Copy(3);
        var older = Copy(2);
        var old = Copy(1.5);
        var fresh = Copy(0.1);
        lib.SetFavourite([favourite], true);
        // Room for three of the five: the two oldest that may go are deleted.
        s.DiskLimit = true;
        // Every copy has the same size, so a limit of 3.5 copies means the library must shrink to
        // three. The favourite is kept even though it is the second oldest, so the oldest and
        // older go: 2 deletions. What remains reloads as fresh, old, favourite.
        s.DiskLimitGb = oldest.SizeMb * 3.5 / 1024;
        var r = DiskLimit.Enforce(s, lib, () => false, _ => false, []);
        Assert.Equal(2, r.Deleted);
        Assert.False(r.StillOver);
        Assert.Equal([fresh.Id, old.Id, favourite.Id], new Library(lib.Dir).Clips.Select(c => c.Id));
        Assert.False(File.Exists(oldest.Path));
        Assert.False(File.Exists(older.Path));
    }

    [Fact]
    public void ExportListAddsAndPrunesGoneFiles()
    {
        var (s, lib, clip) = Setup("exportlist");
        var a = Path.Combine(lib.Dir, "a.mp4");
        var b = Path.Combine(lib.Dir, "b.mp4");
        File.Copy(clip.Path, a);
        File.Copy(clip.Path, b);
        var list = new ExportList(lib.Dir);
        Assert.True(list.IsNew);
        // The repeated id is stored once in Sources; Size and Duration are read from the file
        // itself.
        var ea = list.Add(s, a, "clip", [clip.Id, clip.Id], 10);
        list.Add(s, b, "clip", [clip.Id]);
        Assert.Equal([clip.Id], ea.Sources);
        Assert.InRange(ea.Duration, 2.9, 3.2);
        Assert.Equal(new FileInfo(a).Length, ea.Size);
        File.Delete(a);
        // Prune drops the entry whose file was deleted. The reload shows that this was saved and
        // that IsNew is false once a list exists on disk.
        list.Prune();
        var back = new ExportList(lib.Dir);
        Assert.False(back.IsNew);
        Assert.Equal([b], back.Items.Select(e => e.Path));
    }

    [Fact]
    public void LibrarySavesReloadsAndGroupsSessions()
    {
        var (s, lib, first) = Setup("sessions", 1);
        lib.Remove(first, false);
        // Every record points at the same file; only the created time and the session differ.
        Clip At(double t, string session = "") => lib.Add(s, first.Path, "KILL", 0, "live", [], session: session, created: t);
        // The unnamed clips are 1500 s apart, and b1 comes 1900 s after a3. The test expects the
        // 1500 s steps to stay in one group and the 1900 s step to start a new one. The Match 1
        // clips fall inside that span in time but group by their session name instead. Within a
        // group, clips run newest first.
        var t0 = Now - 86400;
        var a1 = At(t0);
        var a2 = At(t0 + 1500);
        var a3 = At(t0 + 3000);
        var b1 = At(t0 + 4900);
        var m1 = At(t0 + 100, "Match 1");
        var m2 = At(t0 + 200, "Match 1");
        var back = new Library(lib.Dir);
        Assert.Equal(lib.Clips.Select(c => c.Id), back.Clips.Select(c => c.Id));
        var groups = back.Sessions();
        Assert.Equal(3, groups.Count);
        Assert.Equal([b1.Id], groups[0].Clips.Select(c => c.Id));
        Assert.Equal("Match 1", groups[1].Id);
        Assert.Equal([m2.Id, m1.Id], groups[1].Clips.Select(c => c.Id));
        Assert.Equal(Path.Combine(lib.Dir, "Match 1"), groups[1].Folder);
        Assert.Equal([a3.Id, a2.Id, a1.Id], groups[2].Clips.Select(c => c.Id));
        // A time-based group gets an id starting with ~ and has no folder; a named session's
        // folder is a subfolder of the library named after the session.
        Assert.StartsWith("~", groups[2].Id);
        Assert.Null(groups[2].Folder);
    }

    [Fact]
    public void UnreadableLibraryIsKeptAsideAndTheBackupRestored()
    {
        var (s, lib, first) = Setup("badlib", 1);
        // The second save turns the first library.json into library.json.bak.
        lib.Add(s, TestEnv.MakeClip(lib.NewPath("KILL"), 1, 160, 90, 30), "KILL", 0, "live", []);
        var file = Path.Combine(lib.Dir, "library.json");
        // A corrupt library.json makes the load fall back to the .bak copy, which holds only the
        // first clip. The bad file is kept under a library.bad-*.json name with its text
        // unchanged, and a second load still sees the first clip.
        File.WriteAllText(file, "{ not json");
        var back = new Library(lib.Dir);
        Assert.Equal([first.Id], back.Clips.Select(c => c.Id));
        var bad = Assert.Single(Directory.GetFiles(lib.Dir, "library.bad-*.json"));
        Assert.Equal("{ not json", File.ReadAllText(bad));
        Assert.Equal([first.Id], new Library(lib.Dir).Clips.Select(c => c.Id));
    }
}
