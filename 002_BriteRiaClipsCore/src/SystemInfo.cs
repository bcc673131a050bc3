/*
 * Gathers machine and game facts: display outputs and GPU identity via DXGI, the game's windows
 * and processes via native window calls, and the game's configured language. ListOutputs builds
 * the Output list that OutputForWindow and PrimaryOutput search, and FindGameWindow supplies the
 * window handle that OutputForWindow maps to a monitor. Each DXGI query creates and disposes its
 * own factory, and any exception there is logged and turned into an empty list, empty string or
 * null instead of propagating. UpdateInfo holds an update record and picks its notes by language.
 */
namespace BriteRia.Clips.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Vortice.DXGI;

public sealed record Output(int Idx, int X, int Y, int Width, int Height, nint HMonitor, string Name) {
    /// <summary>
    /// Only an output whose desktop origin is exactly 0,0 counts as primary; a monitor placed at
    /// 1920,0 does not.
    /// </summary>
    public bool Primary => X == 0 && Y == 0;
}

public sealed record GameWindow(nint Hwnd, string Exe, string Title);

public static class SystemInfo {
    public static List<Output> ListOutputs() {
        var list = new List<Output>();
        try {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            // Only outputs of the first adapter are listed; if adapter 0 can't be enumerated, the
            // empty list is returned.
            if (factory.EnumAdapters1(0, out var adapter).Failure) return list;
            using (adapter) {
                uint idx = 0;
                // EnumOutputs fails once idx passes the last output, which ends the loop, so Idx
                // is the DXGI enumeration index.
                while (adapter.EnumOutputs(idx, out var output).Success) {
                    using (output) {
                        var d = output.Description;
                        var r = d.DesktopCoordinates;
                        // Size is derived from the desktop rectangle, e.g. Left 1920 and Right
                        // 3840 give Width 1920.
                        list.Add(new Output((int)idx, r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top, d.Monitor, d.DeviceName));
                    }
                    idx++;
                }
            }
        } catch (Exception e) { Log.Error("DXGI outputs", e); }
        return list;
    }

    // Stable GPU identity: vendor:device plus driver build, one line per adapter.
    public static string GpuStamp() {
        var sb = new StringBuilder();
        try {
            using var f = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            for (uint a = 0; f.EnumAdapters1(a, out var ad).Success; a++) {
                using (ad) {
                    var d = ad.Description1;
                    // When the interface check succeeds, drv holds the version value it reports;
                    // otherwise 0 is written.
                    var build = ad.CheckInterfaceSupport(typeof(IDXGIDevice).GUID, out var drv).Success ? drv : 0L;
                    // VendorId 0x1 and DeviceId 0x2a format as "0001:002a", followed by the
                    // description and the build in hex.
                    sb.Append($"{d.VendorId:x4}:{d.DeviceId:x4} {d.Description} {build:x}\n");
                }
            }
        } catch (Exception e) {
            Log.Warn("DXGI adapters: " + e.Message);
            // Text gathered before the exception is discarded, so the stamp is either complete or
            // empty.
            return "";
        }
        return sb.ToString();
    }

    // Adapter description for the report; skips software renderers and empty names.
    public static string? GpuName() {
        try {
            using var f = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            for (uint a = 0; f.EnumAdapters1(a, out var ad).Success; a++) {
                using (ad) {
                    var d = ad.Description1;
                    // Adapters are checked in enumeration order and the first hardware one with a
                    // non-blank description wins.
                    if ((d.Flags & AdapterFlags.Software) != 0 || string.IsNullOrWhiteSpace(d.Description)) continue;
                    return d.Description.Trim();
                }
            }
        } catch (Exception e) {
            Log.Warn("DXGI adapters: " + e.Message);
        }
        return null;
    }

    // exeNames: candidate exe names (case-insensitive). Largest visible window belonging to those processes.
    public static GameWindow? FindGameWindow(IEnumerable<string> exeNames) {
        // Blank names are dropped before matching.
        var wanted = new HashSet<string>(
            exeNames.Where(n => !string.IsNullOrWhiteSpace(n)), StringComparer.OrdinalIgnoreCase);
        (long area, GameWindow gw)? best = null;
        var cache = new Dictionary<int, string>();
        // Returning true from the callback keeps enumeration going over every top-level window,
        // while best and cache accumulate across calls.
        Native.EnumWindows((hwnd, _) => {
            if (!Native.IsWindowVisible(hwnd) || Native.IsIconic(hwnd)) return true;
            Native.GetWindowThreadProcessId(hwnd, out int pid);
            // cache every lookup, so a PID isn't re-queried per window
            if (!cache.TryGetValue(pid, out var exe)) cache[pid] = exe = Native.ExeOf(pid);
            if (!wanted.Contains(exe)) return true;
            Native.GetWindowRect(hwnd, out var r);
            long area = (long)(r.Right - r.Left) * (r.Bottom - r.Top);
            // 40,000 pixels is, e.g., a 200 by 200 window.
            if (area < 40_000) return true;   // skip tooltips / hidden helpers
            var sb = new StringBuilder(256);
            Native.GetWindowText(hwnd, sb, 256);
            // Only a strictly larger area replaces the current best, so on a tie the earlier
            // enumerated window is kept.
            if (best == null || area > best.Value.area)
                best = (area, new GameWindow(hwnd, exe, sb.ToString()));
            return true;
        }, 0);
        return best?.gw;
    }

    // (pid, exe) of the window the user is looking at right now
    public static (int pid, string exe) ForegroundExe() {
        Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out int pid);
        return (pid, Native.ExeOf(pid));
    }

    public static bool GameRunning(IEnumerable<string> exeNames) {
        foreach (var n in exeNames) {
            // GetProcessesByName expects a name without extension, so "game.exe" becomes "game";
            // the Process objects are disposed before returning.
            var name = Path.GetFileNameWithoutExtension(n);
            if (name.Length == 0) continue;
            var procs = System.Diagnostics.Process.GetProcessesByName(name);
            bool any = procs.Length > 0;
            foreach (var p in procs) p.Dispose();
            if (any) return true;
        }
        return false;
    }

    public static Output? OutputForWindow(nint hwnd, List<Output> outputs) {
        // Returns null when no listed output has that monitor handle, e.g. one driven by an
        // adapter other than the first.
        nint mon = Native.MonitorFromWindow(hwnd, 2); // MONITOR_DEFAULTTONEAREST
        return outputs.FirstOrDefault(o => o.HMonitor == mon);
    }

    public static Output? PrimaryOutput(List<Output> outputs) =>
        outputs.FirstOrDefault(o => o.Primary) ?? outputs.FirstOrDefault();

    // Language=<code> from the game's GameUserSettings.ini, or null when unset/unreadable.
    // Read from the per-user %LOCALAPPDATA% location.
    public static string? GameLanguage() {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Bradafen", "Saved", "Config", "WindowsClient", "GameUserSettings.ini");
        try {
            if (!File.Exists(path)) return null;
            bool inSection = false;
            foreach (var raw in File.ReadLines(path)) {
                var line = raw.Trim();
                // Any header resets inSection, so only Language= inside this exact,
                // case-sensitive section counts. The first match wins.
                if (line.StartsWith('[')) { inSection = line == "[/Script/WDGame.WDUserSettings]"; continue; }
                // The key is matched case-insensitively, unlike the header.
                if (!inSection || !line.StartsWith("Language=", StringComparison.OrdinalIgnoreCase)) continue;
                var v = line["Language=".Length..].Trim();
                // An empty value yields null at once; later Language= lines are not examined.
                return v.Length > 0 ? v : null;
            }
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Warn("game language: " + e.Message); }
        return null;
    }
}

public sealed record UpdateInfo(string Channel, string Version, string Url, long Size,
    string Sha256, string Signature, Dictionary<string, string> Notes, string MinVersion = "") {
    // requested language, else English, else any available
    public string NotesFor(string lang) =>
        Notes.TryGetValue(lang, out var n) && n.Length > 0 ? n
        : Notes.TryGetValue("en", out var en) ? en
        : Notes.Values.FirstOrDefault() ?? "";
}
