using System.Globalization;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace BriteRia.Clips.Core;

/// <summary>Per-export metadata in exports.json beside the library, one JSON list that survives
///   restart. In-process jobs record themselves on completion; exports that predate the list
///   are adopted from the folder. Everything reads cheap: no probing on open. This owns only
///   the persist; clip-list refresh and selection stay in the window.</summary>
public sealed class ExportList
{
    static readonly JsonSerializerOptions Json = new() {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly string _file;

    /// <summary>An exports.json that exists but did not parse: it is never overwritten this run.</summary>
    private bool _unreadable;

    /// <summary>The library folder this list belongs to, fixed at construction.</summary>
    public string Dir { get; }

    /// <summary>No exports.json existed at construction.</summary>
    public bool IsNew { get; }

    /// <summary>Fires, possibly off the UI thread, when an entry is added, deleted or gets a thumb.</summary>
    public event Action? Changed;

    readonly object _gate = new();
    List<ExportEntry> _all = [];

    /// <summary>Reads exports.json, or starts a fresh empty list if the file is
    ///   missing or unreadable.</summary>
    public ExportList(string libraryDir)
    {
        // The absolute path is the base for exports.json, .thumbs and Exports, so it cannot drift
        // with the working directory.
        Dir = Path.GetFullPath(libraryDir);
        _file = Path.Combine(Dir, "exports.json");
        IsNew = !File.Exists(_file);
        if (IsNew)
            return;
        try {
            // A file holding just "null" yields an empty list rather than failing.
            _all = JsonSerializer.Deserialize<List<ExportEntry>>(File.ReadAllText(_file), Json) ?? [];
        } catch (Exception e) when (e is JsonException or IOException or
                UnauthorizedAccessException or NotSupportedException) {
            // This blocks every Save for the life of this instance, so nothing added this run is
            // persisted.
            _unreadable = true;
            Log.Warn($"exports list unreadable, not saved this run: {e.Message}");
        }
    }

    /// <summary>Entries whose file still exists, newest first.</summary>
    public List<ExportEntry> Items { get { lock (_gate)
        return _all.Where(e => File.Exists(e.Path)).OrderByDescending(e => e.Created).ToList(); } }

    /// <summary>Drop absent files' entries and their thumbs, except ones whose drive root is
    ///   gone (unplugged media that may come back); the drive check stops the
    ///   unplugged media from erasing memory of its exports.</summary>
    public void Prune() { lock (_gate) {
        // Entries whose missing file sits on an absent drive are kept.
        var gone = _all.Where(e => !File.Exists(e.Path) && !DriveMissing(e.Path)).ToList();
        if (gone.Count == 0)
            return;
        foreach (var e in gone)
            DeleteThumb(e);
        _all = [.. _all.Except(gone)];
        Save();
    } }

    /// <summary>Drive root not there at all: the removable-media signal.</summary>
    static bool DriveMissing(string path)
    {
        try {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            return string.IsNullOrEmpty(root) || !Directory.Exists(root);
        } catch (Exception e) when (e is ArgumentException or IOException or NotSupportedException) {
            // A path that cannot be resolved counts as having its drive present, so Prune drops
            // it.
            return false;
        }
    }

    /// <summary>
    /// For example, "clip_9x16_25MB_2" gives vertical and 25; a trailing "_N" is ignored.
    /// </summary>
    static readonly Regex SuffixRe = new(
        @"_(9x16)?(?:_?(\d+)MB)?(?:_\d+)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>List an export that already exists (in-process job) and persist.</summary>
    public ExportEntry Add(Settings s, string path, string kind,
        IEnumerable<string> sources, int limitMb = 0, bool vertical = false)
    {
        // The absolute path is the identity that Add and FindOld compare case-insensitively.
        var full = Path.GetFullPath(path);
        var e = new ExportEntry {
            Id = Guid.NewGuid().ToString("N")[..10], Path = full, Kind = kind,
            LimitMb = limitMb, Vertical = vertical, Sources = [.. sources.Distinct()],
            Created = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0,
            Size = SizeOf(full), Duration = Ff.Probe(s.Ffprobe, full).Duration,
        };
        // Any earlier entry for the same path is replaced, so a path is listed at most once.
        lock (_gate) {
            foreach (var old in _all.Where(x => string.Equals(x.Path, full, StringComparison.OrdinalIgnoreCase)).ToList()) {
                DeleteThumb(old); // same path overwritten: the old thumb now shows different content
                _all.Remove(old);
            }
            _all.Add(e);
            Save();
        }
        // This is raised after the gate is released, so handlers never run while holding it.
        Changed?.Invoke();
        return e;
    }

    /// <summary>Delete files from disk and drop their entries; returns the delete count.</summary>
    public int Delete(IEnumerable<ExportEntry> entries)
    {
        var deleted = 0;
        var list = entries.ToList();
        foreach (var e in list) {
            try {
                File.Delete(e.Path);
                deleted++;
            } catch (Exception x) when (x is IOException or UnauthorizedAccessException) {
                Log.Warn($"export not deleted: {e.Path}: {x.Message}");
            }
        }
        lock (_gate) {
            // An entry is dropped once its file is absent, even if this call failed to delete it.
            // An entry whose delete failed and whose file remains stays listed.
            var ids = list.Where(e => !File.Exists(e.Path)).Select(e => e.Id).ToHashSet();
            foreach (var e in _all.Where(x => ids.Contains(x.Id)))
                DeleteThumb(e);
            _all = [.. _all.Where(x => !ids.Contains(x.Id))];
            Save();
        }
        Changed?.Invoke();
        return deleted;
    }

    static long SizeOf(string path)
    {
        try {
            return new FileInfo(path).Length;
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            return 0;
        }
    }

    static void DeleteThumb(ExportEntry e)
    {
        // An empty Thumb means no frame was ever rendered.
        if (e.Thumb.Length == 0)
            return;
        try {
            File.Delete(e.Thumb);
        } catch (Exception x) when (x is IOException or UnauthorizedAccessException) {}
    }

    // --- thumbs (one frame each, rendered off the UI thread, cached in .thumbs) ----

    /// <summary>Entries whose thumb frame is missing; the caller renders them off the UI thread.</summary>
    public List<ExportEntry> MissingThumbs() { lock (_gate)
        return _all.Where(e => (e.Thumb.Length == 0 || !File.Exists(e.Thumb)) && File.Exists(e.Path))
            .OrderBy(e => e.Created).ToList(); }

    /// <summary>One frame into .thumbs, capped at 320; the seek happens before the input
    ///   so it stays cheap.</summary>
    public bool MakeThumb(Settings s, ExportEntry e,
        CancellationToken cancel = default)
    {
        // entries without a Duration get one probe so the seek can skip the start
        //   instead of framing black on fade-in exports; the write is locked.
        if (e.Duration <= 0) {
            var d = Ff.Probe(s.Ffprobe, e.Path).Duration;
            lock (_gate) e.Duration = d;
        }
        var dir = Path.Combine(Dir, ".thumbs");
        Directory.CreateDirectory(dir);
        var final = Path.Combine(dir, $"export_{e.Id}.jpg");
        // The frame is taken at 40% in, but no later than 0.5s before the end. A 10s clip gives
        // min(4, 9.5) = 4s. A 0.6s clip gives min(0.24, 0.1) = 0.1s.
        var at = e.Duration > 0
            ? Math.Min(e.Duration * 0.4, Math.Max(0, e.Duration - 0.5)) : 0;
        // 30s cap: a hung render here would otherwise hold its thread forever.
        var r = Ff.Run(s.Ffmpeg, ["-hide_banner", "-loglevel", "error", "-y", "-threads", "1",
            "-ss", Ff.Inv(at, 2), "-i", e.Path, "-frames:v", "1",
            "-vf", e.Vertical ? "scale=320:-2" : "scale=-2:320", "-q:v", "4", final],
            timeoutS: 30, cancel: cancel);
        var ok = r.ExitCode == 0 && File.Exists(final);
        lock (_gate) { // same race as Delete: the window thread iterates this List<>
            if (ok)
                e.Thumb = final;
            // This saves even on failure, so a Duration probed above is kept.
            Save();
        }
        if (ok)
            Changed?.Invoke(); // lets an open page swap its placeholder icon for the frame
        return ok;
    }

    /// <summary>Write via a temp file then move, so a crash never leaves a half-written list.</summary>
    private void Save()
    {
        if (_unreadable)
            return; // never overwrite a file the read could not parse
        try {
            Directory.CreateDirectory(Dir);
            var tmp = _file + ".tmp";
            // FileMode.Create truncates a .tmp left by an earlier crashed save.
            using (var f = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None)) {
                JsonSerializer.Serialize(f, _all, Json);
                f.Flush(true); // durable before the move publishes it; a power cut must never leave
            }           //   an empty exports.json
            // The move replaces exports.json in one step, so readers see either the old list or
            // the new one.
            File.Move(tmp, _file, overwrite: true);
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            Log.Warn($"exports list not saved: {e.Message}");
        }
    }

    /// <summary>Adopt exports that predate exports.json: the source is a clip whose file name
    ///   prefixes the export's, vertical from the _9x16 suffix, limit from _NNMB.
    ///   Returns the adopted count.</summary>
    public int FindOld(Library lib)
    {
        var exports = Path.Combine(Dir, "Exports");
        var added = new List<ExportEntry>();
        if (Directory.Exists(exports))
            foreach (var path in Directory.EnumerateFiles(exports, "*.mp4")) {
                var name = Path.GetFileNameWithoutExtension(path);
                if (name.StartsWith('.')) // a hidden temp file: not an export
                    continue;
                var m = SuffixRe.Match(name);
                // Group 1 is the 9x16 marker and group 2 is the MB limit. A name that does not
                // match gets horizontal and no limit.
                var vertical = m.Success && m.Groups[1].Success;
                int limit = m.Success && m.Groups[2].Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
                // The first clip whose name plus "_" prefixes the export wins. With clips "a" and
                // "a_b", list order decides.
                var src = lib.Clips.FirstOrDefault(c =>
                    name.StartsWith(Path.GetFileNameWithoutExtension(c.Path) + "_",
                        StringComparison.OrdinalIgnoreCase));
                var file = new FileInfo(path); // file time stands in for the list instant
                // Duration stays unset here, so MakeThumb probes it on first render.
                added.Add(new ExportEntry {
                    Id = Guid.NewGuid().ToString("N")[..10], Path = file.FullName,
                    Kind = "export", LimitMb = limit, Vertical = vertical,
                    Sources = src != null ? [src.Id] : [],
                    Created = new DateTimeOffset(file.LastWriteTimeUtc).ToUnixTimeMilliseconds() / 1000.0,
                    Size = file.Length,
                });
            }
        // only files not already listed are added
        lock (_gate) {
            // Paths already listed are skipped case-insensitively, so repeated scans add nothing
            // twice.
            var have = _all.Select(e => e.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var found = added.Where(e => !have.Contains(e.Path)).ToList();
            _all.AddRange(found);
            Save();
            if (found.Count > 0)
                Log.Info($"exports: {found.Count} older exports listed from {exports}");
            return found.Count;
        }
    }
}
