using System.IO;
using System.Threading;

namespace BriteRia.Clips.Core;

/// <summary>Background worker for the expensive work deferred off a match.
///
/// * Bookmarks: cut the bookmarked range out of its pinned ring
///   (<see cref="Recorder.Cut"/>), move the file into place and add it to the library.
/// * Reads: every kill of a deferred match, read from the crops buffered for it,
///   with the hits stored on the match's clip.
///
/// One item at a time, bookmarks first; the worker waits while it is told to
/// yield (see <see cref="AfterGame(Settings, Func{bool})"/>).</summary>
public sealed class AfterGame
{
    private readonly Settings _s;

    /// <summary>True while the recorder or the importer is busy: a pass yields to it.</summary>
    private readonly Func<bool> _busy;

    public AfterGame(Settings s, Func<bool> busy)
    {
        _s = s;
        _busy = busy;
        // Field initializers run before this body, so the event, the gate and both queues exist
        // before Loop can touch them.
        new Thread(Bg.Guard(Loop))
        {
            IsBackground = true,
            Name = "after-game",
            Priority = ThreadPriority.Lowest
        }.Start();
    }

    private readonly AutoResetEvent _wake = new(false);

    /// <summary>Nudge the worker out of its wait.</summary>
    public void Kick() => _wake.Set();

    /// <summary>Crop-Mat bytes held by queued reads not yet finished.</summary>
    private long _cropBytes;

    /// <summary>Cap on <see cref="CropBytes"/>.</summary>
    public const long MaxCropBytes = 256L << 20;

    /// <summary>Bytes of off-thread reads outstanding.</summary>
    public long CropBytes => Interlocked.Read(ref _cropBytes);

    /// <summary>Ring bytes pinned by queued bookmarks.</summary>
    public long PinnedBytes
    {
        get
        {
            lock (_gate)
                return _marks.Sum(m => m.Pinned.RamBytes);
        }
    }

    /// <summary>A bookmark was cut and its clip added to the library.</summary>
    public event Action<Clip>? ClipSaved;

    /// <summary>A match's reads are in: kill panel notifications.</summary>
    public event Action<Clip>? HitsRead;

    /// <summary>Match-end reads and bookmarks in flight or waiting.</summary>
    public int Waiting
    {
        get
        {
            lock (_gate)
                return _reads.Count + _marks.Count;
        }
    }

    private readonly object _gate = new();
    private readonly List<Reads> _reads = [];
    private readonly List<Bookmark> _marks = [];

    /// <summary>Queue a deferred match's kill reads; their crops count against
    /// <see cref="CropBytes"/> until they are read or dropped.</summary>
    public void AddReads(Library lib, Clip clip, List<KillRead> kills, int height, KillFeedSpec? spec)
    {
        Interlocked.Add(ref _cropBytes, kills.Sum(k => k.CropBytes));
        lock (_gate)
            _reads.Add(new Reads(lib, clip, kills, height, spec));
    }

    /// <summary>Queue a bookmark to cut.</summary>
    public void AddBookmark(Bookmark b)
    {
        lock (_gate)
            _marks.Add(b);
    }

    /// <summary>Match-end reads of one deferred match: the clip, the feed spec,
    /// and the kills with the crops buffered for them.</summary>
    private sealed record Reads(Library Lib, Clip Clip, List<KillRead> Kills, int Height, KillFeedSpec? Spec);

    /// <summary>A bookmark to cut: the pinned ring, the range to cut from it and
    /// the library and session the clip goes to.</summary>
    public sealed record Bookmark(
        FragmentRing Pinned, double BaseT, double? Shift, List<string> Titles,
        double Start, double End, Library Lib, string Session, DateTime At,
        bool? GameFocused, bool Marked = false);

    private void Loop()
    {
        while (true)
        {
            // The timeout makes a pass run every 20 seconds even without a Kick, so items queued
            // while the worker was yielding still get drained once the busy state ends. Several
            // Kicks before a wait collapse into one wake, which is enough because a pass empties
            // the queue.
            _wake.WaitOne(TimeSpan.FromSeconds(20));
            try { Drain(); }
            catch (Exception e) { Log.Error("after-game pass failed", e); }
        }
    }

    /// <summary>Work until the queue is empty or the worker must yield;
    /// bookmarks go before reads.</summary>
    private void Drain()
    {
        using var _ = Bg.Work();
        // Busy is checked only between items, so a cut or read in progress always finishes before
        // the worker yields.
        while (!_busy())
        {
            Bookmark? m;
            Reads? r = null;
            lock (_gate)
            {
                m = _marks.FirstOrDefault();
                // Taking the item off under the lock keeps Flush from cutting it a second time. It
                // also stops PinnedBytes from counting it while the cut runs.
                if (m is not null) _marks.RemoveAt(0);
                else if (_reads.Count > 0)
                {
                    r = _reads[0];
                    _reads.RemoveAt(0);
                }
            }
            if (m is not null) Cut(m);
            else if (r is not null) Read(r);
            else return;
            Thread.Sleep(200);
        }
    }

    /// <summary>App close: cut every queued bookmark and drop the crops of queued reads.</summary>
    public void Flush()
    {
        List<Bookmark> marks;
        List<Reads> reads;
        lock (_gate)
        {
            marks = [.. _marks];
            _marks.Clear();
            reads = [.. _reads];
            _reads.Clear();
        }
        foreach (var m in marks)
            Cut(m);
        // Reads left unread: drop their crops (the clips themselves are intact;
        // only the kill panel is lost).
        foreach (var r in reads)
            foreach (var k in r.Kills) k.DropCrops();
    }

    /// <summary>One bookmark: cut its range into a raw file, move it into place
    /// and add it to the library.</summary>
    private void Cut(Bookmark m)
    {
        try
        {
            var path = m.Lib.NewPath("MANUAL", m.Session, m.At);
            // A dot-prefixed ".raw.mp4" name while the cut is written; it is
            // renamed into place only once the cut succeeds.
            var raw = Path.Combine(Path.GetDirectoryName(path)!,
                "." + Path.GetFileNameWithoutExtension(path) + ".raw.mp4");
            // The overlay is burnt in during the cut only when no finish pass will follow.
            var finish = ClipTools.NeedsFinish(_s, m.Marked);
            var tmp = Path.Combine(Paths.DataDir, "ram_tmp");
            Directory.CreateDirectory(tmp);
            // Promote only what the cut wrote.
            if (Recorder.Cut(_s, m.Pinned, m.BaseT, m.Shift, m.Titles,
                    m.Start, m.End, raw, tmp,
                    faststart: !finish) is not null)
            {
                File.Move(raw, path, overwrite: true);
                // The timestamp is in Unix seconds with a fraction, e.g. 12345678 ms gives
                // 12345.678. A DateTime of unspecified kind is taken as local time.
                var clip = m.Lib.Add(_s, path, "MANUAL", 0, "manual", [],
                    new ClipTools.Made(false, Watermarked: m.Marked),
                    m.Session, null, finish,
                    new DateTimeOffset(m.At).ToUnixTimeMilliseconds() / 1000.0,
                    m.GameFocused);
                Log.Info($"bookmark from {m.At:HH:mm:ss} cut: {Path.GetFileName(path)}");
                ClipSaved?.Invoke(clip);
            }
            else Log.Warn($"bookmark from {m.At:HH:mm:ss} could not be cut");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Other exceptions still clear the ring, then reach Loop's catch, which ends this
            // pass.
            Log.Warn($"bookmark from {m.At:HH:mm:ss} lost: {e.Message}");
        }
        finally
        {
            // Runs on success, failure and on any exception. The bookmark is already off the
            // queue, so its ring is never cut again.
            m.Pinned.Clear();
        }
    }

    /// <summary>Read every kill of a deferred match from its buffered crops and
    /// store the hits on the match's clip.</summary>
    private void Read(Reads r)
    {
        try
        {
            // ToList forces every kill through its try/finally before the existence check below,
            // so crops and their CropBytes share are released even when the clip is gone.
            var hits = r.Kills.Select(k =>
            {
                // Release the crops and their share of CropBytes whatever the outcome.
                try { return ReadKill(k, r.Height, r.Spec); }
                catch (Exception e)
                {
                    // A per-kill fault keeps an empty row instead of shedding the whole match.
                    Log.Warn("after-game kill read failed: " + e.Message);
                    // An empty row is what the "nothing read" check below treats as a miss.
                    return new KillHit(
                        "", [], 0);
                }
                finally
                {
                    Interlocked.Add(ref _cropBytes, -k.CropBytes);
                    k.DropCrops();
                }
            }).ToList();
            // Deleted while waiting: nothing to store the hits on.
            if (!File.Exists(r.Clip.Path)) return;
            // Nothing read at all: store nothing.
            if (hits.All(h => h.Weapon.Length == 0 && h.Meters == 0 && h.Mods.Count == 0))
                return;
            r.Lib.SetHits(r.Clip, hits);
            HitsRead?.Invoke(r.Clip);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The crops are already released at this point; only the stored hits are lost.
            Log.Warn($"after-game reads of {Path.GetFileName(r.Clip.Path)} failed: {e.Message}");
        }
    }

    /// <summary>A kill's reads, off the cached crops: feed crops first, then, only
    /// if they gave no weapon, the HUD line read voted across the HUD crops.</summary>
    private static KillHit ReadKill(KillRead k, int height, KillFeedSpec? spec)
    {
        List<OpenCvSharp.Mat> feed, hud;
        // Both lists are copied under the HudCrops lock, so the slow reads run on snapshots
        // without holding it.
        lock (k.HudCrops)
        {
            feed = [.. k.FeedCrops];
            hud = [.. k.HudCrops];
        }
        if (spec is not null)
            foreach (var c in feed)
                if ((k.Feed = KillFeed.ReadArea(c, height, spec)) is not null) break;
        // This matches a null Feed, a null weapon or an empty weapon alike.
        if (k.Feed?.Weapon is not { Length: > 0 })
            k.InHand = Weapons.Vote(hud.Select(c => Weapons.ReadLine(c, height)));
        return k.Hit();
    }
}
