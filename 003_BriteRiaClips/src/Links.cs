using System.Diagnostics;
using System.IO;
using BriteRia.Clips.Core;

namespace BriteRia.Clips;

/// <summary>
/// All ways of handing a link/file off to Explorer, in one place.
///
/// Every call catches the case where Explorer can't be started and only logs it, so the app keeps running.
/// Site pages are checked against the configured base URL before they are opened.
/// </summary>
public static class Links
{
    /// <summary>Open a page of the configured site. An off-site URL is refused.</summary>
    public static void OpenSitePage(string url, string siteBase)
    {
        if (!IsSitePage(url, siteBase)) { Log.Warn("refused to open a link that isn't the site's: " + url); return; }
        // AbsoluteUri percent-escapes spaces and quotes, so the quoted URL reaches Explorer as one
        // argument.
        Explorer("\"" + new Uri(url).AbsoluteUri + "\"");
    }

    /// <summary>Same host as the configured base URL, over https (or http on loopback when the base is http too,
    /// for a local dev server). Not a URL at all → false.</summary>
    public static bool IsSitePage(string url, string siteBase)
    {
        // Both strings must parse as absolute URIs, so a malformed site base refuses every link.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || !Uri.TryCreate(siteBase, UriKind.Absolute, out var b)) return false;
        if (!string.Equals(u.Host, b.Host, StringComparison.OrdinalIgnoreCase)) return false; // the scheme doesn't have to match (dev http, prod https)
        // Https to the same host passes whatever scheme the base uses.
        if (u.Scheme == Uri.UriSchemeHttps) return true;
        return u.Scheme == Uri.UriSchemeHttp && b.Scheme == Uri.UriSchemeHttp // only allow http:// itself on loopback (dev)
            && u.IsLoopback;
    }

    /// <summary>Open a clip's mp4 with its registered handler. Anything that isn't an existing mp4 is not
    /// opened — it is shown in its folder instead.</summary>
    public static void OpenVideo(string path)
    {
        // The check ignores case, so .MP4 also counts. A missing file falls back to showing its
        // folder.
        if (!string.Equals(Path.GetExtension(path), ".mp4", StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
        { Log.Warn("not opened as a video: " + path); ShowInFolder(path); return; }
        Explorer("\"" + path + "\"");
    }

    /// <summary>
    /// The /select, switch opens the containing folder with the item highlighted.
    /// </summary>
    public static void ShowInFolder(string path) => Explorer("/select,\"" + path + "\"");
    public static void OpenFolder(string dir) => Explorer("\"" + dir + "\"");

    private static void Explorer(string args)
    {
        // Start failures are logged here rather than thrown to the caller.
        try { Process.Start(new ProcessStartInfo("explorer.exe", args) { UseShellExecute = false })?.Dispose(); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception || e is InvalidOperationException) { Log.Warn("explorer: " + e.Message); }
    }
}
