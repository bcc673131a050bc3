using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.IO.Compression;

namespace BriteRia.Clips.Core;

/// <summary>
/// One redistributable ffmpeg build (ZipName, pinned by Sha256) that ships with
/// the app and unpacks once under the data directory. Installed checks the
/// unpacked files against their manifest; RemoveOld clears every other build.</summary>
public static class FfmpegSetup {
    public const string ZipName = "ffmpeg-9.0.2-briteria-slim-shared-vk-lgpl.zip";
    public const string Sha256 = "16f2ecf8cfaa33e4479377ff55f7c0193fcd730bdfd134e7c65cb90b12c7ffbc";
    public const string Build = "9.0.2-slim-lgpl-16f2ecf8";
    public const string SourceUrl = "https://source.example/ffmpeg-build";

    private static string Root => Path.Combine(Paths.DataDir, "ffmpeg");
    /// <summary>
    /// Each build gets its own folder, which lets RemoveOld keep exactly the one named Build.
    /// </summary>
    public static string Dir => Path.Combine(Root, Build);
    private static string Manifest => Path.Combine(Dir, "files.txt");

    private static readonly object Gate = new();
    // false in an app without the embedded pack (assembly missing or unloadable)
    public static bool Embedded {
        // Opens and disposes the pack on every read.
        get {
            using Stream? s = OpenPack();
            return s is not null;
        }
    }
    private static Stream? OpenPack() { try { return FfmpegPack.Pack.Open(); } catch (Exception e) when (e is FileNotFoundException or FileLoadException or BadImageFormatException) { return null; } }

    public static string? Installed {
        get {
            try {
                if (!File.Exists(Manifest)) {
                    return null;
                }
                foreach (string l in File.ReadAllLines(Manifest)) {
                    // "relative/path length", split from the right: a filename
                    // may contain spaces; a missing file means an incomplete unpack
                    int split = l.LastIndexOf(' ');
                    if (split > 0 && !File.Exists(Path.Combine(Dir, l[..split]))) {
                        return null;
                    }
                }
                string exe = Path.Combine(Dir, "ffmpeg.exe");
                return File.Exists(exe) && File.Exists(Path.Combine(Dir, "ffprobe.exe"))
                    ? exe : null;
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                return null;
            }
        }
    }
    public static bool Usable(string exe) {
        if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) {
            return false;
        }
        // an unverified file inside the installed build dir is not usable; outside
        // that dir it is an explicit choice and stays usable
        string full = Path.GetFullPath(exe);
        // The trailing separator stops a sibling folder whose name starts with Build from counting
        // as inside Dir.
        return !full.StartsWith(Dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || Installed != null;
    }

    /// <summary>Removes other staging/retired/partial builds under the ffmpeg
    /// root, once the current build is the verified installed one. Idempotent;
    /// an entry still in use is left for a later call.</summary>
    public static void RemoveOld(string current) {
        string? chosen = Installed;
        // Cleanup runs only when the caller uses the verified installed build, so running from
        // another ffmpeg never deletes anything.
        if (chosen is null || !string.Equals(Path.GetFullPath(current),
            Path.GetFullPath(chosen), StringComparison.OrdinalIgnoreCase)) {
            return;
        }
        try {
            if (!Directory.Exists(Root)) {
                return;
            }
            foreach (string entry in Directory.EnumerateFileSystemEntries(Root)) {
                string name = Path.GetFileName(entry);
                if (string.Equals(name, Build, StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }
                // a LIVE .unpacking-{pid} is another instance mid-extraction; the
                // dead-storage leak is exactly the crashed-pid ones
                if (name.Contains(".unpacking-") && int.TryParse(name[(name.LastIndexOf('-') + 1)..],
                    out int ownerPid) && Alive(ownerPid)) {
                    continue;
                }
                try {
                    // The size is measured before deletion, only for the log line.
                    long size = Directory.Exists(entry)
                        ? new DirectoryInfo(entry).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length)
                        : new FileInfo(entry).Length;
                    if (Directory.Exists(entry)) {
                        Directory.Delete(entry, recursive: true);
                    } else {
                        File.Delete(entry);
                    }
                    Log.Info($"ffmpeg: removed the old {name} ({size / 1048576.0:F0} MB)");
                } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                    // still mapped by a live instance: a later call cleans up
                    Log.Warn($"ffmpeg: old {name} not removed yet (in use?): {ex.Message}");
                }
            }
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            Log.Warn("ffmpeg: old builds not checked: " + ex.Message);
        }
    }

    /// <summary>"Still staging" only while the stamped instance is alive; a
    /// recycled pid reads as dead, which just means the next cleanup removes it.</summary>
    private static bool Alive(int pid) {
        // This instance's own staging folder always counts as alive.
        if (pid == Environment.ProcessId) {
            return true;
        }
        try {
            using Process p = Process.GetProcessById(pid);
            return !p.HasExited;
        } catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) {
            return false; // no such process
        }
    }

    /// <summary>Unpacks the embedded build into Dir and returns the installed ffmpeg.exe; null
    /// when there is no pack, it fails its checksum, or the unpack fails. Files a user already
    /// put in Dir are kept, not overwritten.</summary>
    public static string? Install() {
        lock (Gate) {
            using Stream? pack = OpenPack();
            if (pack is null) {
                return null;
            }
            string hash = Convert.ToHexString(SHA256.HashData(pack));
            if (!hash.Equals(Sha256, StringComparison.OrdinalIgnoreCase)) {
                Log.Warn($"ffmpeg: embedded pack checksum {hash} does not match, not installed");
                return null;
            }
            pack.Position = 0;
            // the pid in the name is what RemoveOld reads to leave a live unpack alone
            string tmp = Path.Combine(Root, $"{Build}.unpacking-{Environment.ProcessId}");
            try {
                if (Directory.Exists(tmp)) {
                    Directory.Delete(tmp, recursive: true);
                }
                ZipFile.ExtractToDirectory(pack, tmp);
                List<string> files = Directory.EnumerateFiles(tmp, "*", SearchOption.AllDirectories).ToList();
                // "relative/path length", one line per file: the format Installed reads
                File.WriteAllLines(Path.Combine(tmp, "files.txt"), files.Select(f =>
                    $"{Path.GetRelativePath(tmp, f).Replace('\\', '/')} {new FileInfo(f).Length}"));
                Directory.CreateDirectory(Dir);
                foreach (string f in files) {
                    string dest = Path.Combine(Dir, Path.GetRelativePath(tmp, f));
                    if (File.Exists(dest)) {
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    File.Move(f, dest);
                }
                // the manifest goes in last, so an unpack cut short never reads as installed
                File.Move(Path.Combine(tmp, "files.txt"), Manifest, overwrite: true);
                Log.Info($"ffmpeg: unpacked {Build}");
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) {
                Log.Warn("ffmpeg: unpack failed: " + ex.Message);
                return null;
            } finally {
                try {
                    if (Directory.Exists(tmp)) {
                        Directory.Delete(tmp, recursive: true);
                    }
                } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                    // left for RemoveOld once this process is gone
                }
            }
            return Installed;
        }
    }
}
