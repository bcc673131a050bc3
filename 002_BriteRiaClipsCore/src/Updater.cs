using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace BriteRia.Clips.Core;

/// <summary>The in-app update check.
///
/// <para>The manifest carries the release's channel, version, asset URL, size, SHA-256, and an
/// ECDSA P-256 signature over channel, version, size and digest. A manifest that is for another
/// channel, not newer, or not signed by the release key is treated as no update.</para>
///
/// <para>Downloads are staged under <c>updates/</c> in the profile root and checked against the
/// signed size and digest. Install moves the running exe aside, moves a verified copy into its
/// place, and rolls back to the previous build if anything fails.</para></summary>
public static class Updater
{
    /// <summary>The release signing key as a base64 SubjectPublicKeyInfo blob.</summary>
    public const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEw6lwXg8mBYb2zoK2GT2OAnjU7vwChN8JXWc7GS+MoqsiSe1WaKT6/ZSrjPbRPeZO3/UvninzAX8zBeCBPSoDrg==";

    /// <summary>The build's update lane: <c>dev</c> for dev builds, otherwise <c>public</c>.</summary>
    public static string Channel => BuildInfo.Dev ? "dev" : "public";

    /// <summary>This build's own version, normalised like a manifest version (major.minor.0).</summary>
    public static Version Current { get; } =
        typeof(Updater).Assembly.GetName().Version is { } v
            ? new Version(v.Major, v.Minor, Math.Max(0, v.Build))
            : new Version(1, 0, 0);

    static string StageRoot => Path.Combine(Paths.DataDir, "updates");

    /// <summary>The exact line the server signs: a fixed prefix, then channel|version|size|sha256 with
    /// the digest lowercase.</summary>
    public static string SignedLine(string channel, string version, long size, string sha256) =>
        $"briteria-clips|{channel}|{version}|{size}|{sha256.ToLowerInvariant()}";

    public static bool Verify(string channel, string version, long size, string sha256, string signature) =>
        Verify(channel, version, size, sha256, signature, PublicKey);

    public static bool Verify(string channel, string version, long size, string sha256, string signature, string publicKey)
    {
        if (publicKey.Length == 0) return false;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            // The signature must be a DER SEQUENCE; a raw r||s signature does not verify.
            return ecdsa.VerifyData(Encoding.UTF8.GetBytes(SignedLine(channel, version, size, sha256)),
                Convert.FromBase64String(signature), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception e) when (e is FormatException or CryptographicException) { return false; }
    }

    /// <summary>Read a manifest object. Any shape it doesn't have is no update (null), not an error —
    /// an unexpected response is the same as no response.</summary>
    public static UpdateInfo Parse(JsonNode j)
    {
        if (j is not JsonObject) return null;
        try
        {
            // Null note values are dropped. A non-string value throws, and the whole manifest
            // becomes null.
            Dictionary<string, string> notes = j["notes"] is JsonObject no
                ? no.Where(kv => kv.Value != null).ToDictionary(kv => kv.Key, kv => (string)kv.Value ?? "")
                : new Dictionary<string, string>();
            // A missing or non-numeric size fails the cast and is caught below. Missing string
            // fields come through as null.
            return new UpdateInfo((string)j["channel"], (string)j["version"], (string)j["url"],
                (long)j["size"], (string)j["sha256"], (string)j["signature"], notes, (string)j["min_version"]);
        }
        catch (Exception e) when (e is InvalidOperationException or FormatException or NullReferenceException)
        {
            Log.Warn($"update manifest not readable: {e.Message}");
            return null;
        }
    }

    static Version ParseVersion(string s) => Version.TryParse(s, out var v) ? new Version(v.Major, v.Minor, Math.Max(0, v.Build)) : null;

    /// <summary>The manifest only becomes an update if it is for this build's channel, strictly newer,
    /// served over https (or from the local machine), and signed by the real key. Anything else is
    /// silently no update.</summary>
    public static UpdateInfo Acceptable(UpdateInfo u)
    {
        if (u == null || u.Channel != Channel || ParseVersion(u.Version) is not { } uv || uv <= Current) return null;
        if (!u.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && !u.Url.StartsWith("http://127.0.0.1") && !u.Url.StartsWith("http://localhost")) return null;
        // The signature check runs last, after the cheap field checks.
        if (!Verify(u.Channel, u.Version, u.Size, u.Sha256, u.Signature))
        {
            Log.Warn($"update {u.Version}: signature does not verify — ignored");
            return null;
        }
        return u;
    }

    /// <summary>True when this build is older than the release's <c>min_version</c>.</summary>
    public static bool Required(UpdateInfo u)
    {
        // A missing or unparsable min_version never makes an update required.
        if (ParseVersion(u.MinVersion) is not { } m) return false;
        return Current < m;
    }

    /// <summary>The staged copy's path for a version.</summary>
    static string StagedExe(string version) => Path.Combine(StageRoot, version, "BriteRiaClips.exe");

    /// <summary>Stream an update to disk and hand back the path of a file that verifies. Progress is
    /// bytes of the declared size. The destination is a fixed path under the profile root, and a
    /// download that does not match its size and digest is discarded.</summary>
    public static string Download(SiteApi api, UpdateInfo u, Action<double> progress, Func<bool> cancel = null)
    {
        string dest = StagedExe(u.Version);
        // A copy already staged that still matches size and digest is reused without downloading.
        if (File.Exists(dest) && HashOk(dest, u)) return dest;
        Directory.CreateDirectory(Path.GetDirectoryName(dest));
        // Download into ".part" so the final name only ever holds a file that passed HashOk.
        string part = dest + ".part";
        if (!api.DownloadTo(u.Url, part, u.Size, progress, cancel)) { TryDelete(part); return null; }
        if (!HashOk(part, u))
        {
            Log.Warn($"update {u.Version}: downloaded file does not match its checksum — discarded");
            TryDelete(part);
            return null;
        }
        // Overwrite replaces an earlier copy at dest that failed the check above.
        File.Move(part, dest, true);
        // The signed manifest rides along so a later launch can verify and apply the staged copy
        // without the network.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(dest), "release.json"),
            new JsonObject { ["channel"] = u.Channel, ["version"] = u.Version, ["size"] = u.Size,
                ["sha256"] = u.Sha256, ["signature"] = u.Signature }.ToJsonString());
        Log.Info($"update {u.Version} downloaded and verified");
        return dest;
    }

    static bool HashOk(string file, UpdateInfo u)
    {
        // The size check runs first, so a file of the wrong length is never hashed.
        if (new FileInfo(file).Length != u.Size) return false;
        using var fs = File.OpenRead(file);
        // Both sides are compared in lowercase, so an uppercase digest in the manifest still
        // matches.
        return Convert.ToHexStringLower(SHA256.HashData(fs)) == u.Sha256.ToLowerInvariant();
    }

    /// <summary>A previously downloaded update that still verifies and is newer than this build,
    /// preferring the highest version — so a launch can offer to apply it without downloading again.</summary>
    public static (string Version, string Exe) ? Staged()
    {
        try
        {
            if (!Directory.Exists(StageRoot)) return null;
            // Highest version first. Folder names that don't parse sort as 0.0, last, and are then
            // skipped by the version check.
            foreach (var dir in Directory.GetDirectories(StageRoot).OrderByDescending(d => ParseVersion(Path.GetFileName(d)) ?? new Version())) 
            {
                string exe = Path.Combine(dir, "BriteRiaClips.exe");
                string manifest = Path.Combine(dir, "release.json");
                if (!File.Exists(exe) || !File.Exists(manifest)) continue;
                var j = JsonNode.Parse(File.ReadAllText(manifest));
                var u = new UpdateInfo((string)j["channel"], (string)j["version"], "", (long)j["size"],
                    (string)j["sha256"], (string)j["signature"], new Dictionary<string, string>(), null);
                // The folder name only orders the search; the signed manifest's version is what
                // must be newer.
                if (u.Channel != Channel || ParseVersion(u.Version) is not { } v || v <= Current) continue;
                if (!Verify(u.Channel, u.Version, u.Size, u.Sha256, u.Signature) || !HashOk(exe, u)) continue;
                return (u.Version, exe);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException)
        {
            Log.Warn($"staged update: {e.Message}");
        }
        return null;
    }

    /// <summary>Replace the running build with a staged update, using the real key and this build's
    /// channel.</summary>
    public static bool Apply((string Version, string Exe) staged) =>
        Environment.ProcessPath is { } here && here.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
        && Apply(staged, here, PublicKey, Channel);

    /// <summary>The install itself. <paramref name="target"/> is the exe to replace; the staged
    /// manifest is verified again against <paramref name="publicKey"/> and
    /// <paramref name="channel"/>, the staged file is checked and copied next to the target, and
    /// the copy is swapped in. On failure the previous build is restored.</summary>
    public static bool Apply((string Version, string Exe) staged, string target, string publicKey, string channel, Action<string> fault = null)
    {
        string old = target + ".old", newCopy = target + ".new";
        bool moved = false;
        try
        {
            var j = JsonNode.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(staged.Exe), "release.json")));
            var u = new UpdateInfo((string)j["channel"], (string)j["version"], "", (long)j["size"],
                (string)j["sha256"], (string)j["signature"], new Dictionary<string, string>(), null);
            // The manifest and exe sit on disk between download and install, so both are checked
            // again here against the key and channel passed in. The version must equal the staged
            // version string exactly.
            if (u.Channel != channel || u.Version != staged.Version || !Verify(u.Channel, u.Version, u.Size, u.Sha256, u.Signature, publicKey))
            {
                Log.Warn($"update {staged.Version}: manifest does not verify at install — not installed");
                return false;
            }

            // The stream stays open with FileShare.Read while hashing and copying, so no other
            // writer can change the bytes between the check and the copy.
            using (var fs = new FileStream(staged.Exe, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (fs.Length != u.Size || Convert.ToHexStringLower(SHA256.HashData(fs)) != u.Sha256.ToLowerInvariant())
                { Log.Warn($"update {staged.Version}: staged file changed since it was downloaded — not installed"); return false; }
                // HashData read the stream to its end; rewind so the copy starts at byte zero.
                fs.Position = 0;
                TryDelete(newCopy);
                // CreateNew throws if a ".new" file survived the delete above, and that exception
                // is caught below.
                using var dst = new FileStream(newCopy, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                fs.CopyTo(dst);
                // Flush(true) pushes the copy to disk before the swap relies on it.
                dst.Flush(true);
            }
            // Test hook: a caller can throw at each named step to exercise rollback.
            fault?.Invoke("copied");
            // Re-read the copy from disk rather than trusting the write.
            if (!FileMatches(newCopy, u)) { Log.Warn($"update {staged.Version}: copy does not match — not installed"); TryDelete(newCopy); return false; }
            TryDelete(old);
            File.Move(target, old);
            // Set only after the move succeeds. Restore deletes whatever is at target, so setting
            // it earlier would remove the running build if this move failed.
            moved = true;
            fault?.Invoke("moved-old");
            File.Move(newCopy, target);
            fault?.Invoke("moved-new");
            // Throwing sends this through the catch, which restores the previous build.
            if (!FileMatches(target, u)) throw new IOException("installed file does not match");
            Log.Info($"updated {Current} → {staged.Version}");
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException
            or InvalidOperationException or NullReferenceException or FormatException)
        {
            Log.Error("update install failed", e);
            // Restore only when the running build was actually moved aside.
            if (moved) Restore(target, old);
            TryDelete(newCopy);
            return false;
        }
    }

    static void Restore(string target, string old)
    {
        try
        {
            // Target may hold a new copy that failed its check; it is removed before the old build
            // moves back.
            if (File.Exists(target)) File.Delete(target);
            File.Move(old, target);
            Log.Info("update rolled back: the previous build is in place");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Error("update rollback failed — the previous build is at " + old, e); }
    }

    static bool FileMatches(string file, UpdateInfo u)
    {
        using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        return fs.Length == u.Size && Convert.ToHexStringLower(SHA256.HashData(fs)) == u.Sha256.ToLowerInvariant();
    }

    /// <summary>Run once at launch: the previous build left by an update, a leftover copy that never
    /// got swapped in, and staging directories for versions not newer than this build.</summary>
    public static void Cleanup()
    {
        if (Environment.ProcessPath is { } p)
        {
            // A ".new" copy is never the running build, so it can be removed straight away.
            TryDeleteQuiet(p + ".new");
            // The ".old" build may still be locked for a moment after the swap, so retry in the background.
            string old = p + ".old";
            // Try once inline. Only on failure, retry in the background up to 10 times, 2 s apart
            // (about 20 s).
            if (File.Exists(old) && !TryDeleteQuiet(old))
                new Thread(() => { for (int i = 0; i < 10 && File.Exists(old) && !TryDeleteQuiet(old); i++) Thread.Sleep(2000); }) { IsBackground = true }.Start();
        }
        try
        {
            if (!Directory.Exists(StageRoot)) return;
            foreach (string d in Directory.GetDirectories(StageRoot))
                if (ParseVersion(Path.GetFileName(d)) is not { } v || v <= Current) Directory.Delete(d, recursive: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Warn($"update cleanup: {e.Message}"); }
    }

    /// <summary>
    /// Returns false rather than logging, so the retry loop can run quietly.
    /// </summary>
    static bool TryDeleteQuiet(string path) { try { File.Delete(path); return true; } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; } }

    static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Warn($"delete {path}: {e.Message}"); }
    }
}
