/*
 * Keeps the clip library: a list of Clip records saved as snake_case JSON in library.json inside
 * the clips folder, plus assist counts in stats.json. The constructor resolves the folder, creates
 * it and its .thumbs subfolder, then loads both files. Each later change takes Gate, edits the
 * in-memory lists and calls Save, which writes a temp file and swaps it in, keeping the previous
 * file as library.json.bak. Records whose files are gone are dropped, or parked in _offline when
 * their drive is unmounted, and Prune moves them between the two lists. A library that can't be
 * read is never overwritten until a later Save manages to read it.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace BriteRia.Clips.Core;

public sealed class Library
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Public so callers can hold the same lock while they read or change Clip objects that the
    /// library also saves.
    /// </summary>
    public readonly object Gate = new();
    public string Dir { get; }
    private readonly string _file;
    /// <summary>
    /// Set when library.json exists but can't be read; while it is set, Save first tries Reread and
    /// writes nothing if that fails.
    /// </summary>
    private bool _unreadable;
    /// <summary>
    /// Clips whose files exist, kept newest-first by Created; this is the list that every query
    /// reads.
    /// </summary>
    private List<Clip> _clips = [];
    /// <summary>
    /// Records whose file is on a drive that isn't mounted; they are saved with _clips but are not
    /// shown until Prune finds the file again.
    /// </summary>
    private List<Clip> _offline = [];
    private readonly string _statsFile;
    private Stats _stats = new();
    /// <summary>
    /// Static, so names claimed by NewPath are seen by every Library in the process; compared
    /// case-insensitively.
    /// </summary>
    private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase);
    private DateTime _lastPrune = DateTime.MinValue;
    /// <summary>
    /// Seconds; Created is a Unix time in seconds, so two anonymous clips more than half an hour
    /// apart fall into separate sessions.
    /// </summary>
    private const double SessionGap = 1800;

    public Library(string clipsDir)
    {
        Dir = Path.GetFullPath(clipsDir);
        Directory.CreateDirectory(Dir);
        Directory.CreateDirectory(Path.Combine(Dir, ".thumbs"));
        _file = Path.Combine(Dir, "library.json");
        _statsFile = Path.Combine(Dir, "stats.json");
        Load();
        LoadStats();
    }

    private sealed class Stats
    {
        /// <summary>
        /// Counts keyed by session id, added to by AddAssists.
        /// </summary>
        public Dictionary<string, int> SessionAssists { get; set; } = [];
        /// <summary>
        /// Counts keyed by "full path in lower case|file size", overwritten by SetFileAssists.
        /// </summary>
        public Dictionary<string, int> FileAssists { get; set; } = [];
    }

    private void LoadStats()
    {
        if (File.Exists(_statsFile))
        {
            try
            {
                // A JSON literal null deserializes to null, hence the fallback to an empty Stats.
                _stats = JsonSerializer.Deserialize<Stats>(File.ReadAllText(_statsFile), Json) ?? new Stats();
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException
                                           or NotSupportedException)
            {
                Log.Warn("stats.json unreadable (" + ex.Message + "): counts start from zero");
                _stats = new Stats();
                try
                {
                    // The unreadable file is moved aside under a timestamped name so the next save
                    // doesn't overwrite it; if even the move fails, counting simply restarts.
                    File.Move(_statsFile, Path.Combine(Dir, $"stats.bad-{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.json"));
                }
                catch (Exception ie) when (ie is IOException or UnauthorizedAccessException)
                {
                }
            }
        }

        // A file with "session_assists": null leaves the property null, so both dictionaries are
        // restored here before any lookup.
        _stats.SessionAssists ??= [];
        _stats.FileAssists ??= [];
    }

    private void SaveStats()
    {
        try
        {
            string tmp = _statsFile + ".tmp";
            // Written to a temp file first and then moved over, so a failed write leaves the old
            // stats.json whole.
            File.WriteAllText(tmp, JsonSerializer.Serialize(_stats, Json));
            File.Move(tmp, _statsFile, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("stats.json not saved: " + ex.Message);
        }
    }

    public int AssistsTotal
    {
        get
        {
            lock (Gate)
            {
                return _stats.SessionAssists.Values.Sum() + _stats.FileAssists.Values.Sum();
            }
        }
    }

    public void AddAssists(string session, int n)
    {
        // Zero or negative counts are ignored and cause no write.
        if (n <= 0)
        {
            return;
        }

        lock (Gate)
        {
            _stats.SessionAssists[session] = _stats.SessionAssists.GetValueOrDefault(session) + n;
            SaveStats();
        }
    }

    public void SetFileAssists(string path, int n)
    {
        long size;
        try
        {
            // The file size is part of the key, so a file replaced by another of a different size
            // gets its own entry; a size that can't be read becomes 0.
            size = new FileInfo(path).Length;
        }
        catch (IOException)
        {
            size = 0;
        }

        // Lower-casing the full path makes different spellings of the same path on a
        // case-insensitive disk share one key.
        string key = $"{Path.GetFullPath(path).ToLowerInvariant()}|{size}";
        lock (Gate)
        {
            // Skips the disk write when the stored value already equals n; an absent key reads as
            // -1.
            if (_stats.FileAssists.GetValueOrDefault(key, -1) == n)
            {
                return;
            }

            _stats.FileAssists[key] = n;
            SaveStats();
        }
    }

    public List<Clip> Clips
    {
        get
        {
            lock (Gate)
            {
                // Returns a new list, so callers can loop over it while the library changes; the
                // Clip objects in it are still shared.
                return [.. _clips];
            }
        }
    }

    private string Backup => _file + ".bak";

    /// True when the path has no drive root or its root doesn't exist: it's an external
    /// disk that isn't plugged in, not a clip somebody deleted.
    private static bool DriveMissing(string path)
    {
        try
        {
            string? root = Path.GetPathRoot(Path.GetFullPath(path));
            return string.IsNullOrEmpty(root) || !Directory.Exists(root);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
        {
            // A path that can't be parsed counts as having its drive present, so such a record is
            // dropped rather than parked offline.
            return false;
        }
    }

    private void Load()
    {
        // Every load starts from empty lists, so a failure below leaves an empty library rather
        // than stale records.
        _clips = [];
        _offline = [];
        _unreadable = false;
        if (!File.Exists(_file) && !File.Exists(Backup))
        {
            return;
        }

        Exception? error = null;
        List<Clip>? loaded = null;
        if (File.Exists(_file))
        {
            loaded = Read(_file, out error);
        }

        // Only an IOException, typically a file held open by another process, is retried: up to
        // five more reads 200 ms apart, about one second in all.
        if (loaded == null && error is IOException)
        {
            for (int i = 0; i < 5 && loaded == null && error is IOException; i++)
            {
                Thread.Sleep(200);
                loaded = Read(_file, out error);
            }

            if (loaded == null && error is IOException)
            {
                // Still busy: the run goes on with an empty library, and _unreadable stops Save
                // from overwriting the real file.
                _unreadable = true;
                Log.Warn("library busy, read-only until it can be read: " + error.Message);
                return;
            }
        }

        // The file exists but failed for another reason, such as bad JSON or denied access; it is
        // renamed with a timestamp so its data survives the rebuild from the backup.
        if (loaded == null && File.Exists(_file))
        {
            string bad = Path.Combine(Dir, $"library.bad-{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.json");
            try
            {
                File.Move(_file, bad);
                Log.Warn("library unreadable (" + error?.Message + "): kept as " + Path.GetFileName(bad));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The bad file can't be moved, so saving over it would destroy it; the run stays
                // read-only.
                _unreadable = true;
                Log.Warn("library unreadable and can't be moved aside (" + ex.Message + "): read-only this run");
                return;
            }
        }

        if (loaded == null && File.Exists(Backup))
        {
            // The backup holds the library as it was before the last successful Replace in Save.
            loaded = Read(Backup, out Exception? be);
            if (loaded != null)
            {
                Log.Warn("library restored from library.json.bak (the last good save)");
            }
            else
            {
                Log.Warn("library backup unreadable too: " + be?.Message);
            }
        }

        loaded ??= [];
        // Sorts records three ways: file present goes to _clips; file missing on an unmounted
        // drive goes to _offline; file missing on a mounted drive is dropped, and the next Save
        // writes the library without it.
        foreach (Clip c in loaded)
        {
            if (File.Exists(c.Path))
            {
                _clips.Add(c);
            }
            else if (DriveMissing(c.Path))
            {
                _offline.Add(c); // disk not mounted: keep the record, nothing to delete
            }
        }

        bool migrated = MigrateWeapons(_clips);

        // A missing library.json here means it was moved aside or only the backup existed, so the
        // recovered list is written back at once.
        if (migrated || !File.Exists(_file))
        {
            Save();
        }
    }

    /// <summary>Turns the legacy weapon names of <paramref name="clips"/> into hits; true when any had them.</summary>
    private static bool MigrateWeapons(IEnumerable<Clip> clips)
    {
        bool migrated = false;
        foreach (Clip c in clips.Where(c => c.LegacyWeapons != null))
        {
            // Hits already present are kept; otherwise each legacy name becomes one KillHit,
            // snapped to a known weapon, or left empty when the name was empty.
            c.Hits ??= c.LegacyWeapons!.Select(w => new KillHit(w.Length > 0 ? Weapons.Snap(w) : "", [], 0)).ToList();
            c.LegacyWeapons = null;
            migrated = true;
        }
        return migrated;
    }

    private static List<Clip>? Read(string path, out Exception? error)
    {
        error = null;
        try
        {
            // A file holding just null yields an empty list, which counts as a successful read.
            return JsonSerializer.Deserialize<List<Clip>>(File.ReadAllText(path), Json) ?? new List<Clip>();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            error = ex;
            // Null together with the exception tells callers apart a read failure from an empty
            // library.
            return null;
        }
    }

    private void Save()
    {
        // Reread merges whatever is on disk into memory first, so the records there are not lost
        // when the file is replaced.
        if (_unreadable && !Reread())
        {
            // the library on disk still can't be read: saving now would overwrite it
            return;
        }

        string tmp = _file + ".tmp";
        // FileShare.None keeps other processes out of the temp file while it is written, and
        // Flush(true) pushes it to disk before the swap.
        using (FileStream fs = new(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            // Offline records are written back too, so clips on an unmounted drive survive until
            // it returns.
            JsonSerializer.Serialize(fs, _clips.Concat(_offline).ToList(), Json);
            fs.Flush(true);
        }

        try
        {
            if (File.Exists(_file))
            {
                // Replace swaps the temp file in and keeps the previous library.json as the .bak
                // that Load falls back on.
                File.Replace(tmp, _file, Backup, true);
            }
            else
            {
                File.Move(tmp, _file);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            Log.Warn("library save fallback: " + ex.Message);
            try
            {
                // Fallback when Replace isn't available or fails: copy the current file to the
                // backup, then move the temp file over it.
                if (File.Exists(_file))
                {
                    File.Copy(_file, Backup, true);
                }
            }
            catch (IOException)
            {
            }

            File.Move(tmp, _file, true);
        }
    }

    private bool Reread()
    {
        List<Clip>? fresh = Read(_file, out Exception? error);
        if (fresh == null)
        {
            Log.Warn("library still unreadable, not saved: " + error?.Message);
            return false;
        }

        _unreadable = false;
        // Records already in memory win; only ids missing from memory are taken from disk, sorted
        // by file state as in Load.
        HashSet<string> have = _clips.Select(c => c.Id).ToHashSet();
        foreach (Clip c in fresh.Where(c => !have.Contains(c.Id)))
        {
            if (File.Exists(c.Path))
            {
                _clips.Add(c);
            }
            else if (DriveMissing(c.Path))
            {
                _offline.Add(c);
            }
        }

        // Merged records can land anywhere, so the list is sorted newest-first again.
        _clips = _clips.OrderByDescending(c => c.Created).ToList();
        return true;
    }

    public string NewPath(string tag, string session = "", DateTime? at = null)
    {
        // Clips of a named session go into a subfolder whose name has passed through Safe.
        string dir = string.IsNullOrEmpty(session) ? Dir : Path.Combine(Dir, Safe(session));
        Directory.CreateDirectory(dir);
        string baseName = $"{(at ?? DateTime.Now):yyyy-MM-dd_HH-mm-ss}_{tag}";
        // claim under the lock so two callers can't reserve the same name
        lock (Reserved)
        {
            for (int i = 1; ; i++)
            {
                // Tries the base name, then _2, _3 and so on: with base B it returns B.mp4, or
                // B_2.mp4 if B.mp4 or its hidden .B.raw.mp4 exists or was already reserved.
                string p = Path.Combine(dir, (i == 1 ? baseName : $"{baseName}_{i}") + ".mp4");
                string raw = Path.Combine(dir, "." + Path.GetFileNameWithoutExtension(p) + ".raw.mp4");
                // Reserved.Add returns false for a name another caller has claimed but not yet
                // written, so that name is skipped.
                if (File.Exists(p) || File.Exists(raw) || !Reserved.Add(p))
                {
                    continue;
                }
                return p;
            }
        }
    }

    public List<Session> Sessions()
    {
        List<Clip> all;
        lock (Gate)
        {
            // Grouping walks clips oldest-first so each anonymous group grows forwards in time.
            all = _clips.OrderBy(c => c.Created).ToList();
        }

        Dictionary<string, List<Clip>> groups = new();
        List<string> order = [];
        string anon = "";
        double anonAt = 0;
        foreach (Clip c in all)
        {
            string sid = c.Session;
            if (string.IsNullOrEmpty(sid))
            {
                // The gap is measured from the previous anonymous clip, not from the start of the
                // group: clips at 1000, 2500 and 4400 seconds give one group for the first two
                // (gap 1500) and a new one for the third (gap 1900).
                if (anon.Length == 0 || c.Created - anonAt > SessionGap)
                {
                    // Anonymous groups get a "~" id built from their first clip's local time,
                    // which keeps them apart from real session ids.
                    anon = "~" + c.CreatedLocal.ToString("yyyy-MM-dd HH-mm");
                }

                anonAt = c.Created;
                sid = anon;
            }

            if (!groups.TryGetValue(sid, out List<Clip>? g))
            {
                groups[sid] = g = [];
                order.Add(sid);
            }

            g.Add(c);
        }

        // Clips inside each session are newest-first; anonymous sessions get no folder; sessions
        // are ordered by Start, newest first.
        return order.Select(sid => new Session(sid, groups[sid].OrderByDescending(c => c.Created).ToList(),
            sid.StartsWith('~') ? null : Path.Combine(Dir, Safe(sid)))).OrderByDescending(x => x.Start).ToList();
    }

    public Clip Add(Settings s, string path, string tag, int kills, string source,
        List<double> killOffsets, ClipTools.Made made = default, string session = "", List<KillHit>? hits = null,
        bool pending = false, double? created = null, bool? gameFocused = null, int assists = 0)
    {
        // The probe result gives the duration and, without kill offsets, the thumbnail position at
        // half the length.
        ProbeInfo info = Ff.Probe(s.Ffprobe, path);
        string thumb = Path.Combine(Dir, ".thumbs", Path.GetFileNameWithoutExtension(path) + ".jpg");
        // The thumbnail frame is taken at the first kill, or at the middle of the clip when there
        // are none.
        double at = killOffsets.Count > 0 ? killOffsets[0] : info.Duration / 2;
        if (pending)
        {
            // a clip still being finished: a cheap thumbnail from key frames on one thread
            Ff.Run(s.Ffmpeg,
                ["-hide_banner", "-loglevel", "error", "-y", "-threads", "1", "-skip_frame", "nokey", "-ss",
                 Ff.Inv(Math.Max(0, at), 2), "-i", path,
                 "-frames:v", "1", "-vf", "scale=320:-2", "-q:v", "4", thumb], 30, true);
        }
        else
        {
            // Full-quality thumbnail: a single frame scaled to 320 pixels wide, with -2 keeping
            // the height even.
            Ff.Run(s.Ffmpeg,
                ["-hide_banner", "-loglevel", "error", "-y", "-ss", Ff.Inv(Math.Max(0, at), 2), "-i", path,
                 "-frames:v", "1", "-vf", "scale=320:-2", "-q:v", "4", thumb], 30, false);
        }

        // The id is the first ten hex digits of a new GUID. With no hits given and kills above
        // zero, Hits stays null and FeedRead false, so WithoutFeed will pick the clip up later; a
        // clip with no kills counts as read with an empty hit list.
        Clip clip = new()
        {
            Id = Guid.NewGuid().ToString("N")[..10], Path = path, Thumb = thumb, Tag = tag, Kills = kills,
            Duration = info.Duration, Created = created ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0, Source = source,
            KillOffsets = killOffsets, Compressed = made.Compressed, Watermarked = made.Watermarked,
            Session = session, Hits = hits ?? (kills > 0 ? null : []), FeedRead = hits != null || kills == 0,
            Pending = pending, GameFocused = gameFocused, Assists = assists, Recounted = true
        };
        lock (Gate)
        {
            // An explicit created time may be older than the newest clip; the index is the count
            // of newer clips, so with times 300, 200 and 100 a clip at 250 goes in at index 1.
            if (created != null)
            {
                // keep the list newest-first
                _clips.Insert(_clips.TakeWhile(x => x.Created > clip.Created).Count(), clip);
            }
            else
            {
                // No explicit time means the clip was just made and is the newest.
                _clips.Insert(0, clip);
            }

            Save();
        }

        return clip;
    }

    public void SetHits(Clip clip, List<KillHit> hits)
    {
        lock (Gate)
        {
            clip.Hits = hits;
            // FeedRead marks the clip done so WithoutFeed no longer returns it.
            clip.FeedRead = true;
            Save();
        }
    }

    public void SetFavourite(IEnumerable<Clip> clips, bool on)
    {
        lock (Gate)
        {
            foreach (Clip c in clips)
            {
                // Every clip gets the same value and the library is saved once for the whole set.
                c.Favourite = on;
            }

            Save();
        }
    }

    public List<Clip> ToRecount()
    {
        lock (Gate)
        {
            // Candidates for a recount: live clips with more than one kill, created before
            // Recount.FixedAt and not yet marked Recounted.
            return _clips.Where(c => !c.Recounted && c.Source == "live" && c.Kills > 1 &&
                                     c.Created < Recount.FixedAt).ToList();
        }
    }

    public void SetRecounted(Clip clip, int? kills, List<double>? offsets, List<KillHit>? hits)
    {
        lock (Gate)
        {
            // With no new count or no offsets the clip is only marked Recounted and keeps its
            // data.
            if (kills is int k && offsets != null)
            {
                // keep one copy of the library from before the first recount changed it
                string backup = Path.Combine(Dir, "library.before-recount.json");
                try
                {
                    // The file is copied only when no such copy exists, so later recounts never
                    // replace the first snapshot.
                    if (!File.Exists(backup) && File.Exists(_file))
                    {
                        File.Copy(_file, backup);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Log.Warn("recount backup: " + ex.Message);
                }

                // The old values are kept in RecountOld, with the lists copied so later edits
                // don't change the snapshot.
                clip.RecountOld = new RecountOld(clip.Kills, clip.Tag, [.. clip.KillOffsets],
                    clip.Hits == null ? null : [.. clip.Hits]);
                clip.Kills = k;
                clip.Tag = Tags.For(k);
                clip.KillOffsets = offsets;
                clip.Hits = hits;
                clip.FeedRead = hits != null;
            }

            clip.Recounted = true;
            Save();
        }
    }

    public List<Clip> WithoutFeed()
    {
        lock (Gate)
        {
            return _clips.Where(c => !c.FeedRead && c.Kills > 0).ToList();
        }
    }

    public static List<(string Weapon, int Kills)> WeaponCounts(IEnumerable<Clip> clips)
    {
        // Counts one kill per hit with a weapon name, most kills first and ties by name: hits A,
        // A, B, C give (A, 2), (B, 1), (C, 1).
        return clips.SelectMany(c => c.Hits ?? []).Select(h => h.Weapon).Where(w => w.Length > 0).GroupBy(w => w)
            .Select(g => (g.Key, g.Count())).OrderByDescending(x => x.Item2).ThenBy(x => x.Key).ToList();
    }

    public void MarkFinished(Settings s, Clip clip, ClipTools.Made made)
    {
        ProbeInfo info = Ff.Probe(s.Ffprobe, clip.Path);
        // The final thumbnail is made from the finished file at the same position Add used,
        // replacing the quick one.
        double at = clip.KillOffsets.Count > 0 ? clip.KillOffsets[0] : info.Duration / 2;
        Ff.Run(s.Ffmpeg,
            ["-hide_banner", "-loglevel", "error", "-y", "-ss", Ff.Inv(Math.Max(0, at), 2), "-i", clip.Path,
             "-frames:v", "1", "-vf", "scale=320:-2", "-q:v", "4", clip.Thumb], 30, true);
        lock (Gate)
        {
            clip.ForgetSize();
            clip.Pending = false;
            // The flags are OR-ed, so a flag set earlier stays set.
            clip.Compressed |= made.Compressed;
            clip.Watermarked |= made.Watermarked;
            // A probe that returns no duration leaves the old one in place.
            if (info.Duration > 0)
            {
                clip.Duration = info.Duration;
            }

            Save();
        }
    }

    public List<Clip> PendingClips()
    {
        lock (Gate)
        {
            // Oldest-first, so pending clips are finished in the order they were made.
            return _clips.Where(c => c.Pending).OrderBy(c => c.Created).ToList();
        }
    }

    public void MarkCompressed(Clip clip)
    {
        lock (Gate)
        {
            clip.ForgetSize();
            clip.Compressed = true;
            Save();
        }
    }

    public bool PruneSoon()
    {
        // Throttles pruning to once a minute; the time is taken at every Prune call, whether or
        // not anything changed.
        if (DateTime.Now - _lastPrune < TimeSpan.FromMinutes(1))
        {
            return false;
        }

        return Prune();
    }

    public bool Prune()
    {
        _lastPrune = DateTime.Now;
        lock (Gate)
        {
            // a drive that gets mounted again brings the clips back
            List<Clip> reappeared = _offline.Where(c => File.Exists(c.Path)).ToList();
            // Clips whose file is missing now; the ones on an unmounted drive move to _offline and
            // the rest are dropped.
            List<Clip> gone = _clips.Where(c => !File.Exists(c.Path)).ToList();
            if (reappeared.Count == 0 && gone.Count == 0)
            {
                return false;
            }

            List<Clip> unavailable = gone.Where(c => DriveMissing(c.Path)).ToList();
            // Example: one offline clip is back and two live clips are gone, one on an unmounted
            // drive; the first rejoins _clips, the second moves to _offline, the third is dropped.
            _offline = [.. _offline.Except(reappeared), .. unavailable];
            _clips = [.. _clips.Except(gone), .. reappeared];
            _clips = _clips.OrderByDescending(c => c.Created).ToList();
            Save();
            return true;
        }
    }

    public static void CleanLeftovers(string clipsDir)
    {
        // Only leftovers last written more than an hour ago are removed, so files still in use by
        // a running job are left alone.
        DateTime old = DateTime.Now - TimeSpan.FromHours(1);

        void DeleteOld(string dir, string pattern, SearchOption depth)
        {
            if (!Directory.Exists(dir))
            {
                return;
            }

            foreach (string f in Directory.EnumerateFiles(dir, pattern, depth))
            {
                try
                {
                    // A file that can't be checked or deleted is skipped; the rest of the cleanup
                    // goes on.
                    if (File.GetLastWriteTime(f) < old)
                    {
                        File.Delete(f);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
        }

        try
        {
            DeleteOld(Path.Combine(Paths.DataDir, "ram_tmp"), "cut_*", SearchOption.TopDirectoryOnly);
            // Hidden raw and finishing files and compressing temp files are searched for in every
            // subfolder of the clips folder.
            foreach (string p in new[] { ".*.raw.mp4", ".*.finishing.mp4", "*.compressing.mp4" })
            {
                DeleteOld(clipsDir, p, SearchOption.AllDirectories);
            }

            if (Directory.Exists(clipsDir))
            {
                // Montage working folders are deleted whole, with their contents, under the same
                // one-hour rule.
                foreach (string d in Directory.EnumerateDirectories(clipsDir, ".montage_*",
                                                                    SearchOption.AllDirectories))
                {
                    try
                    {
                        if (Directory.GetLastWriteTime(d) < old)
                        {
                            Directory.Delete(d, true);
                        }
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("leftover cleanup: " + ex.Message);
        }
    }

    public static string NewSessionId(string prefix = "") =>
        (prefix.Length > 0 ? prefix + " " : "") + DateTime.Now.ToString("yyyy-MM-dd HH-mm");

    public static string Safe(string name)
    {
        // Each of the nine listed characters becomes an underscore, then spaces and dots are
        // trimmed from both ends: "a:b." gives "a_b", and a name left empty gives "session".
        string t = new(name.Select(ch => "<>:\"/\\|?*".Contains(ch) ? '_' : ch).ToArray());
        t = t.Trim(' ', '.');
        return t.Length > 0 ? t : "session";
    }

    public void Remove(Clip clip, bool deleteFile)
    {
        lock (Gate)
        {
            // The record is removed and saved under the lock; deleting the files happens
            // afterwards without holding it.
            _clips.Remove(clip);
            Save();
        }

        if (!deleteFile)
        {
            return;
        }

        // The record is gone either way; a file that can't be deleted now is only logged. An
        // empty Thumb means no image was ever made.
        foreach (string f in new[] { clip.Path, clip.Thumb }.Where(f => f.Length > 0))
        {
            try
            {
                File.Delete(f);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Warn($"not deleted: {f}: {ex.Message}");
            }
        }
    }

    /// <summary>Takes over the old KillClipper library: its library.json records whose files exist and
    /// whose ids are new here are added as they are (the files stay where they are). Returns how many.</summary>
    public int ImportFrom(string oldClipsDir)
    {
        string old = Path.Combine(oldClipsDir, "library.json");
        if (!File.Exists(old))
        {
            return 0;
        }

        List<Clip>? loaded = Read(old, out Exception? error);
        if (loaded == null)
        {
            Log.Warn("KillClipper library unreadable, nothing imported: " + error?.Message);
            return 0;
        }

        lock (Gate)
        {
            // Offline records count too, so a clip on an unmounted drive is not imported a second
            // time.
            HashSet<string> have = _clips.Concat(_offline).Select(c => c.Id).ToHashSet();
            // have.Add fails for an id already present, so this also drops duplicates inside the
            // imported list itself.
            List<Clip> added = loaded.Where(c => File.Exists(c.Path) && have.Add(c.Id)).ToList();
            if (added.Count > 0)
            {
                MigrateWeapons(added);
                // Imported clips are mixed in by date so the list stays newest-first.
                _clips = _clips.Concat(added).OrderByDescending(c => c.Created).ToList();
                Save();
            }

            return added.Count;
        }
    }
}
