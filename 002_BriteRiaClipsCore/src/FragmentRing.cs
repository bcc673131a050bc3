namespace BriteRia.Clips.Core;

/// <summary>A time-bounded ring of fragmented-MP4 fragments, held in memory or
/// written to files in a folder, from which clips are cut.</summary>
public sealed class FragmentRing
{
    private readonly double _keepSecs;
    private readonly string? _folder;
    private int _n;
    private static int _rings;
    /// <summary>
    /// Process-wide numbering keeps file names of rings sharing a folder apart.
    /// </summary>
    private readonly int _id = Interlocked.Increment(ref _rings);
    private sealed record Frag(double T, int Size, byte[]? Data, string? Path);
    private readonly LinkedList<Frag> _frags = new();
    private readonly object _gate = new();
    private volatile byte[] _init = [];
    private readonly List<(FragmentRing Ring, double End)> _pins = new();
    public FragmentRing(double keepSecs, string? folder)
    {
        _keepSecs = keepSecs;
        _folder = folder;
        if (folder == null) return;
        Directory.CreateDirectory(folder);
        // Leftover files are removed unless a ring in this process still holds them.
        foreach (var leftover in Directory.GetFiles(folder, "frag_*.m4s"))
            lock (Refs) if (!Refs.ContainsKey(leftover)) TryDelete(leftover);
    }

    /// <summary>
    /// Reference count per fragment file, shared by a ring and its pins; the file is deleted when
    /// the last holder drops it.
    /// </summary>
    private static readonly Dictionary<string, int> Refs = new();
    private static void Ref(string path) { lock (Refs) Refs[path] = Refs.GetValueOrDefault(path) + 1; }
    private static void Unref(string path)
    {
        lock (Refs)
        {
            // A count above 1 is decremented; otherwise the entry goes and the file is deleted.
            if (Refs.GetValueOrDefault(path) is > 1 and var n) { Refs[path] = n - 1; return; }
            Refs.Remove(path);
        }
        TryDelete(path);
    }

    public long RamBytes { get { lock (_gate) return _frags.Sum(f => (long)(f.Data?.Length ?? 0)); } }

    /// <summary>A ring that trims nothing, holding every fragment from the keyframe
    /// at-or-before start; fragments added to this ring later keep being adopted
    /// until one reaches end. Fragments are shared, not copied.</summary>
    public FragmentRing Pin(double start, double end)
    {
        // No folder and an unbounded window: the pin never writes or trims, only references the
        // owner's files.
        var snap = new FragmentRing(double.MaxValue, null) { Init = _init };
        lock (_gate)
        {
            var all = _frags.ToList();
            int from = 0;
            // The keyframe at-or-before start: the player can't start decoding mid-GOP.
            for (int i = 0; i < all.Count; i++) if (all[i].T <= start) from = i;
            foreach (var f in all.Skip(from)) snap.Adopt(f);
            // The pin keeps adopting only while the ring hasn't yet reached end.
            if ((all.LastOrDefault()?.T ?? -1) < end) _pins.Add((snap, end));
        }

        return snap;
    }

    private void Adopt(Frag f)
    {
        if (f.Path is string p) Ref(p);
        lock (_gate) _frags.AddLast(f);
    }

    public byte[] Init { get => _init; set => _init = value; }

    /// <summary>Appends a fragment (written to the folder when there is one),
    /// feeds open pins and drops fragments older than the kept window.</summary>
    public void Add(double t, byte[] data)
    {
        string? path = null;
        if (_folder != null)
        {
            path = Path.Combine(_folder, $"frag_{_id}_{_n++:D7}.m4s");
            // Referenced first, so another ring's sweep of this folder leaves the file alone.
            Ref(path);
            // Written before taking the lock, so the lock is not held across disk I/O.
            File.WriteAllBytes(path, data);
        }

        lock (_gate)
        {
            // Data stays in memory only for rings without a folder.
            var node = new Frag(t, data.Length, path == null ? data : null, path);
            _frags.AddLast(node);
            // Walked backwards so RemoveAt doesn't skip an entry.
            for (int i = _pins.Count - 1; i >= 0; i--)
                if (t < _pins[i].End) _pins[i].Ring.Adopt(node);
                else _pins.RemoveAt(i); // past the pinned end
            // Example: keeping 30 s, adding t=100 drops fragments before 70; pins keep their own
            // references.
            while (_frags.First is { } f && f.Value.T < t - _keepSecs)
            {
                _frags.RemoveFirst();
                if (f.Value.Path is string p) Unref(p);
            }
        }
    }

    public double? LastT { get { lock (_gate) return _frags.Last?.Value.T; } }

    /// <summary>Writes init + every fragment from the keyframe at-or-before start
    /// up to (not including) end. Returns the first written fragment's time and its
    /// decode time from the MP4 boxes, or null when there is nothing to write.</summary>
    public (double First, double? MoofT)? WriteClip(double start, double end, string dst)
    {
        List<Frag> window;
        // The snapshot holds its own references, so an Add that trims meanwhile can't delete a
        // file before it is read.
        lock (_gate) { window = _frags.ToList(); foreach (var f in window) if (f.Path is string p) Ref(p); }
        try
        {
            int from = 0;
            for (int i = 0; i < window.Count; i++) if (window[i].T <= start) from = i;
            // A fragment starting exactly at end is left out.
            var keep = window.Skip(from).Where(f => f.T < end).ToList();
            var init = _init;
            if (init.Length == 0 || keep.Count == 0) return null;
            double? moofT = null;
            using (var fs = File.Create(dst))
            {
                fs.Write(init);
                for (int i = 0; i < keep.Count; i++)
                {
                    var data = keep[i].Data ?? File.ReadAllBytes(keep[i].Path!);
                    if (i == 0) moofT = Mp4Boxes.StartTime(init, data);
                    fs.Write(data);
                }

            }

            // First can be earlier than start because writing begins at a keyframe.
            return (keep[0].T, moofT);
        }
        finally { foreach (var f in window) if (f.Path is string p) Unref(p); }
    }

    public void Clear()
    {
        lock (_gate)
        {
            foreach (var f in _frags) if (f.Path is string p) Unref(p);
            _frags.Clear();
            // Pins already handed out keep what they adopted but receive no new fragments.
            _pins.Clear();
        }
    }

    private static void TryDelete(string p)
    {
        try { File.Delete(p); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
