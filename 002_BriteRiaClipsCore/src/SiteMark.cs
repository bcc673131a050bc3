using System.IO;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace BriteRia.Clips.Core;

/// <summary>
/// The site's watermark design. It arrives with /me, is scoped to the Steam account that
/// accepted it, and is kept in design.json beside a SHA-256-verified logo PNG. Recording
/// reads it through <see cref="Current"/>. State is static.
/// </summary>
public static class SiteMark {
    /// <summary>
    /// The cap is enforced twice: the download is limited to it, and LogoProblem rejects anything
    /// larger.
    /// </summary>
    public const int MaxLogoBytes = 512 * 1024;
    public const int MaxLogoWidth = 1024;
    public const int MaxLogoHeight = 512;

    /// <summary>
    /// Guards every static field but _lastKick, which is only touched through Interlocked.
    /// </summary>
    static readonly object Gate = new();
    /// <summary>
    /// Load reads design.json once per process; Reset clears this so the file is read again.
    /// </summary>
    static bool _loaded;
    static MarkDesign? _design;           // Null = no site design: the built-in mark.
    static string? _designOwner;          // The Steam id that design was accepted FOR.
    static string? _steamId;              // The active account; null when signed out.
    static string? _nick;
    /// <summary>
    /// MinValue makes a signed-in account count as stale until the first /me is applied.
    /// </summary>
    static DateTime _fetchedUtc = DateTime.MinValue;

    public static string Dir => Path.Combine(Paths.DataDir, "watermark");
    static string DesignFile => Path.Combine(Dir, "design.json");

    /// <summary>Where a verified logo is kept, named by its SHA-256.</summary>
    public static string LogoPath(string sha) => Path.Combine(Dir, "logo-" + sha + ".png");

    /// <summary>The account's nick, or null when signed out or none is in hand.</summary>
    public static string? Nick { get { lock (Gate) return _steamId is null ? null : _nick; } }

    /// <summary>Raised when the design should be fetched again.</summary>
    public static event Action? RefreshWanted;

    /// <summary>The current design, the path of its verified logo, and the account's own
    /// nick. Null when no design is in hand for the active account.</summary>
    public static (MarkDesign Design, string? Logo, string? Nick)? Current {
        get {
            lock (Gate) {
                Load();
                // Account-scoped: a design accepted in one Steam account's name is not
                // borrowed by another sharing this PC.
                if (_steamId is null || _design is not { } d || _designOwner != _steamId) return null;
                // The file's existence is all that is checked here; EnsureLogo verified it when it
                // was written.
                var logo = d.LogoSha256 is { } sha && File.Exists(LogoPath(sha)) ? LogoPath(sha) : null;
                // A design with a logo is not usable until its verified logo is on disk.
                if (d.Logo is not null && logo is null) return null;
                return (d, logo, _nick);
            }
        }
    }

    /// <summary>Sets the active Steam account (null when signed out) and its nick. Signing
    /// out drops the stored design, so the next account never renders it.</summary>
    public static void SetAccount(string? steamId, string? nick) {
        lock (Gate) {
            Load();
            // Switching to another account keeps the design in memory, but Current hides it
            // because the owner differs.
            _steamId = steamId;
            _nick = nick;
            // design.json survives a restart, so it is removed too.
            if (steamId is null && _design is not null) {
                _design = null;
                _designOwner = null;
                // Reset so the next sign-in asks for a refresh right away.
                _fetchedUtc = DateTime.MinValue;
                try { File.Delete(DesignFile); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { Log.Warn("watermark design not removed: " + ex.Message); }
            }
        }
    }

    /// <summary>Asks for a background refresh when the last /me read is older than
    /// <see cref="StaleAfter"/>. Never blocks the recorder.</summary>
    public static void BeforeRecording()
    {
        bool stale;
        lock (Gate)
        {
            // Signed out is never stale, so no refresh is asked for without an account.
            stale = _steamId is not null && DateTime.UtcNow - _fetchedUtc > StaleAfter;
        }
        // 60-second throttle: under a failing site every recording would otherwise kick a refresh.
        long now = Environment.TickCount64;
        long lk = Interlocked.Read(ref _lastKick);
        // A _lastKick of zero means no refresh has been asked for yet, so the first one always
        // passes.
        if (!stale || (lk != 0 && now - lk < 60_000)) return;
        // Stamped before invoking, so a handler that re-enters here is throttled.
        Interlocked.Exchange(ref _lastKick, now);
        Log.Info("watermark: the last /me is old, refreshing it in the background");
        RefreshWanted?.Invoke();
    }

    /// <summary>
    /// Takes the watermark block of a /me answer, or null when the site sent none. The
    /// logo, when offered, is fetched and SHA-verified through <paramref name="api"/> BEFORE
    /// the design is accepted — a logo that cannot be made usable keeps the previous design.
    /// <paramref name="steamId"/> is the account the answer was fetched for.
    /// </summary>
    /// <returns>Whether the stored design changed: a new design accepted, or the design
    ///     removed because the site has none.</returns>
    public static bool Apply(JsonNode? watermark, SiteApi api, string? steamId)
    {
        // Parsed outside the lock; only the shared fields need Gate.
        var design = MarkDesign.Parse(watermark);
        lock (Gate) {
            Load();
            // Stamped even when nothing is accepted, so a readable but unchanged answer still
            // resets staleness.
            _fetchedUtc = DateTime.UtcNow;
            // Malformed is not absent: the site did send a design that this build cannot
            // read, so the last one stays.
            if (watermark is not null && design is null) {
                Log.Warn("watermark design from the site not readable: keeping the last one");
                return false;
            }
            if (design is null) {
                if (_design is null && _designOwner is null) return false;  // Already none: quiet.
                Log.Info("watermark: no design on the site, the built-in mark is used");
                _design = null;
                _designOwner = null;
                try { File.Delete(DesignFile); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Warn(ex.Message); }
                return true;
            }
            // Identical design for the same account with its logo on disk: nothing to
            // fetch or write.
            if (design == _design && _designOwner == steamId &&
                (design.LogoSha256 is not { } h0 || File.Exists(LogoPath(h0)))) return false;
        }

        // The lock is released here so the logo download never holds Gate while Current is read.
        string? url = design.Logo;
        if (url is not null && !EnsureLogo(api, url, design.LogoSha256!)) {
            Log.Warn($"watermark v{design.Version}: logo not usable, keeping the " + (_design is null ? "built-in mark" : $"design v{_design.Version}"));
            return false;
        }

        // Held through swap and persist, so design.json matches the design in use.
        lock (Gate) {
            // Signed out (or another account) while the logo downloaded: nothing is written back.
            if (_steamId != steamId) return false;
            _design = design;
            _designOwner = steamId;
            // The raw node is stored, not the parsed design, so Load re-parses it exactly as the
            // site sent it.
            Save(watermark);
            // Runs after the swap, so the logo just verified is the one kept.
            Prune(design);
        }
        Log.Info($"watermark: site design v{design.Version} ({design.Anchor}, logo {(design.Logo is null ? "none" : design.Stacked ? "left" : design.LogoPosition)}, {(design.Stacked ? $"{design.Lines.Items.Count} lines" : "one line")}, height {design.Height:0.###})");
        return true;
    }

    /// <summary>Downloads and verifies the logo unless a verified copy with that SHA is
    /// already kept. A rejected download leaves no file under that SHA.</summary>
    static bool EnsureLogo(SiteApi api, string url, string sha)
    {
        string path = LogoPath(sha);
        // A kept file is fully re-checked (hash and decode); a damaged copy is downloaded again.
        if (File.Exists(path) && LogoProblem(File.ReadAllBytes(path), sha) is null)
            return true;
        byte[]? bytes = api.Fetch(url, MaxLogoBytes);
        if (bytes is null) { Log.Warn($"watermark logo {url}: not downloaded (or over {MaxLogoBytes / 1024} KB)"); return false; }
        string? problem = LogoProblem(bytes, sha);
        if (problem is not null) { Log.Warn($"watermark logo {url}: {problem}"); return false; }

        try {
            Directory.CreateDirectory(Dir);   // First write: create the folder ...
            string tmp = path + ".tmp";       // ... then write beside the destination and
            File.WriteAllBytes(tmp, bytes);   // rename: an interrupted start never leaves a
            File.Move(tmp, path, overwrite: true);  // PNG that exists but is not the verified bytes.
            return true;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            Log.Warn("watermark logo not saved: " + ex.Message);
            return false;
        }
    }

    /// <summary>Why the bytes are not a usable logo, or null when they are: size, SHA-256,
    /// PNG signature and IHDR, a width×height ceiling checked before decoding, and a real
    /// decode.</summary>
    public static string? LogoProblem(byte[] bytes, string sha) {
        // Size is checked first, before any hashing or decoding.
        if (bytes.Length > MaxLogoBytes)
            return $"{bytes.Length / 1024} KB, over {MaxLogoBytes / 1024} KB";
        // ToHexString gives uppercase hex, so the case of the given SHA does not matter.
        if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(sha, StringComparison.OrdinalIgnoreCase))
            return "SHA-256 does not match";
        ReadOnlySpan<byte> png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
        // 33 bytes = 8 signature + 4 length + 4 type + 13 IHDR data + 4 CRC; the chunk type sits
        // at bytes 12–15.
        if (bytes.Length < 33 || !bytes.AsSpan(0, 8).SequenceEqual(png) || !bytes.AsSpan(12, 4).SequenceEqual("IHDR"u8))
            return "not a PNG";
        // Width at offset 16 and height at 20, big-endian. A value with the top bit set reads
        // negative and fails w < 1.
        int w = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16));
        int h = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(20));
        // Checked from the header before decoding, so the decoder is never handed dimensions over
        // 1024×512.
        if (w < 1 || h < 1 || w > MaxLogoWidth || h > MaxLogoHeight)
            return $"{w}×{h}, over {MaxLogoWidth}×{MaxLogoHeight}";
        // Unchanged keeps the alpha channel rather than converting to BGR.
        using var img = OpenCvSharp.Cv2.ImDecode(bytes, OpenCvSharp.ImreadModes.Unchanged);
        if (img.Empty())
            return "PNG does not decode";
        return null;
    }

    static void Load() {
        // Callers hold Gate.
        if (_loaded) return;
        // Set before reading, so a broken file is reported once, not on every access.
        _loaded = true;
        try {
            if (!File.Exists(DesignFile)) return;
            JsonNode? n = JsonNode.Parse(File.ReadAllText(DesignFile));
            _design = MarkDesign.Parse(n?["watermark"]);
            _designOwner = _design is null ? null : (string?)n?["steam_id"];
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException) {
            Log.Warn("saved watermark design unreadable: " + ex.Message);
        }
    }

    /// <summary>Deletes every saved logo but the kept design's, and rendered marks of other
    /// design versions.</summary>
    static void Prune(MarkDesign keep)
    {
        try {
            foreach (var png in Directory.GetFiles(Dir, "logo-*.png")) {
                // No logo in the design → no sha kept → every saved logo goes.
                if (keep.LogoSha256 is null || Path.GetFileName(png) != Path.GetFileName(LogoPath(keep.LogoSha256)))
                    try { File.Delete(png); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            string marks = Path.Combine(Dir, "marks");
            if (Directory.Exists(marks))
                foreach (string dead in Directory.GetFiles(marks, "*.png")) {
                    string n = Path.GetFileName(dead);
                    // Version 3 keeps "v3-…" but not "v30-…", because of the dash. Built-in marks
                    // are never pruned.
                    if (!n.StartsWith($"v{keep.Version}-") && !Path.GetFileName(dead).StartsWith("builtin-"))
                        try { File.Delete(dead); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    static void Save(JsonNode? watermark) {
        try {
            Directory.CreateDirectory(Dir);
            // Wrapped WITH the account that produced it: design.json outlives this
            // session, and the next start must not resume someone else's watermark.
            var envelope = new JsonObject { ["steam_id"] = _designOwner, ["watermark"] = watermark!.DeepClone() };
            string tmp = DesignFile + ".tmp";           // Atomic replace.
            File.WriteAllText(tmp, envelope.ToJsonString());
            File.Move(tmp, DesignFile, overwrite: true);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            Log.Warn("watermark design not saved: " + ex.Message);
        }
    }

    /// <summary>Clears the process-local design while deliberately leaving durable files in
    /// place.</summary>
    public static void Reset() {
        lock (Gate) {
            // Only memory is cleared; the next access re-reads design.json from disk.
            _loaded = false;
            _design = null;
            _designOwner = null;
            _fetchedUtc = DateTime.MinValue;
            // Zero lifts the refresh throttle.
            Interlocked.Exchange(ref _lastKick, 0);
        }
    }

    // BeforeRecording kicks a refresh once the last /me is older than this.
    public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(10);

    static long _lastKick;
}
