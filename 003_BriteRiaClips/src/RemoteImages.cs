/*
 * Fetches http(s) images once per URL: the first caller starts a background thread that downloads
 * the bytes through SiteApi, decodes them with OpenCV and re-encodes them as PNG. Callers arriving
 * meanwhile queue their callbacks in Pending. Every result, including a failure stored as null,
 * stays in Cache. Callbacks run on the UI dispatcher, and only when decoding succeeded. Both
 * dictionaries are guarded by the lock on Cache.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using OpenCvSharp;
using BriteRia.Clips.Core;

namespace BriteRia.Clips;

/// <summary>Images from URLs (loaded from the site) with an in-memory cache and downloads
/// off the UI thread. The format goes through OpenCV, which also handles the WebP images
/// that WPF does not decode on its own.</summary>
public static class RemoteImages
{
    static readonly Dictionary<string, BitmapSource?> Cache = [];
    static readonly Dictionary<string, List<Action<BitmapSource>>> Pending = [];

    public static void Load(SiteApi api, string? url, Action<BitmapSource?> done)
    {
        if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme is not ("https" or "http"))
            return;
        lock (Cache)
        {
            // A cached failure returns without calling done, and the URL is not retried.
            if (Cache.TryGetValue(url, out var hit)) { if (hit is not null) done(hit); return; }
            if (Pending.TryGetValue(url, out var waiting)) { waiting.Add(done); return; }
            Pending[url] = [done];
        }
        var ui = Application.Current.Dispatcher;
        new Thread(Bg.Guard(() =>
        {
            BitmapSource? img = null;
            var raw = api.Fetch(url);
            if (raw is { Length: > 0 })
                try
                {
                    using var m = Cv2.ImDecode(raw, ImreadModes.Unchanged);
                    if (!m.Empty())
                    {
                        Cv2.ImEncode(".png", m, out var png);
                        img = Fmt.FromPng(png);
                    }
                }
                catch (OpenCVException e) { Log.Warn("image " + url + ": " + e.Message); }
            List<Action<BitmapSource>> callbacks;
            lock (Cache)
            {
                Cache[url] = img;
                // Taking the callbacks under the same lock means each waiter is either in this
                // list or sees the cache entry.
                callbacks = Pending.Remove(url, out var w) ? w : [];
            }
            if (img is not null)
                ui.BeginInvoke(() => { foreach (Action<BitmapSource> c in callbacks) c(img); });
        })) { IsBackground = true, Name = "image" }.Start();
    }
}
