using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OpenCvSharp;
using BriteRia.Clips.Core;

namespace BriteRia.Clips;

/// <summary>
/// Display helpers in the running culture. Today and yesterday spell themselves, a past
/// date is the culture's short day-month without a year.
/// </summary>
public static class Fmt
{
    /// <summary>
    /// Computed on the first DayMonth call and reused afterwards, even if Loc.Culture changes.
    /// </summary>
    private static string? _dayMonth;

    /// <summary>Short time: HH:mm where the culture uses a 24-hour clock, otherwise its own pattern.</summary>
    public static string Time(DateTime d)
    {
        var c = Loc.Culture; string p = c.DateTimeFormat.ShortTimePattern;
        // An 'H' in the pattern marks a 24-hour culture; the pattern is then replaced outright by
        // HH:mm.
        return d.ToString(p.Contains('H') ? "HH:mm" : p, c);
    }

    public static string ClockTime(DateTime d)
    {
        var c = Loc.Culture; string p = c.DateTimeFormat.LongTimePattern;
        return d.ToString(p.Contains('H') ? "HH:mm:ss" : p, c);
    }

    public static string DayMonth(DateTime d)
    {
        var c = Loc.Culture;
        // This strips a leading or trailing year together with its separators: "dd.MM.yyyy"
        // becomes "dd.MM", and "yyyy-MM-dd" becomes "MM-dd". A result that is empty, still holds a
        // y, or lacks d or M falls back to MonthDayPattern.
        return d.ToString(_dayMonth ??= (Regex.Replace(c.DateTimeFormat.ShortDatePattern, @"^[^dM]*y+[^dM]*|[^dM]*y+[^dM]*$", "") is { Length: > 0 } p && !p.Contains('y') && p.Contains('d') && p.Contains('M')
            ? p
            : c.DateTimeFormat.MonthDayPattern), c);
    }

    public static string When(DateTime d)
    {
        var t = DateTime.Today;
        // Only today and yesterday get words; future dates fall through to DayMonth.
        string day = d.Date == t ? Loc.T("date.today")
            : d.Date == t.AddDays(-1) ? Loc.T("date.yesterday")
            : DayMonth(d);
        return Loc.T("date.when", day, Time(d));
    }

    public static string Duration(double sec)
    {
        // Negative input shows as 0:00, and minutes are not wrapped into hours: 125.6 gives
        // "2:06", and 3725 gives "62:05".
        int s = (int)Math.Max(0, Math.Round(sec));
        return $"{s / 60}:{s % 60:D2}";
    }

    /// <summary>Unix seconds to local time.</summary>
    public static DateTime Local(double unix) => DateTimeOffset.FromUnixTimeMilliseconds((long)(unix * 1000)).LocalDateTime;

    /// <summary>Session title: the day and time span, or the analysis label.</summary>
    public static string SessionTitle(Session sess)
    {
        if (sess.Id.StartsWith("Анализ")) // analysis sessions are named by the rest of their id
        {
            // There are at most 4 parts, and the last keeps any further spaces. An id with no
            // space yields the whole id.
            var p = sess.Id.Split(' ', 4);
            return Loc.T("session.analysis", p[^1]);
        }
        var a = Local(sess.Start); var b = Local(sess.End);
        // Unlike When, this has no "yesterday" case.
        string day = a.Date == DateTime.Today ? Loc.T("date.today") : DayMonth(a);
        // Comparing at minute precision drops the end time when both ends fall in the same minute.
        string span = Time(a) + (b.ToString("yyyyMMddHHmm") == a.ToString("yyyyMMddHHmm") ? "" : "–" + Time(b));
        return Loc.T("date.when", day, span);
    }

    /// <summary>Bitmap decode at card width: the grid holds hundreds without the memory pain.</summary>
    public static BitmapSource? Thumb(string path, int decodeWidth)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad reads the file during EndInit, so the file is not held open. IgnoreImageCache
            // makes a rewritten file at the same path decode again.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            // Only the width is set, so the height follows the image's own aspect.
            bi.DecodePixelWidth = decodeWidth;
            bi.UriSource = new Uri(path);
            bi.EndInit();
            // A frozen bitmap can be handed across threads.
            bi.Freeze();
            return bi;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UriFormatException or FileFormatException)
        {
            return null; // vanished mid-scan, cut short or not an image: skip the card
        }
    }

    /// <summary>Decode PNG bytes into a frozen bitmap.</summary>
    public static BitmapSource? FromPng(byte[] png)
    {
        using var ms = new MemoryStream(png);
        // OnLoad decodes now, because the stream is disposed when this method returns.
        var fr = BitmapDecoder.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
        fr.Freeze();
        return fr;
    }

    /// <summary>A Gray8 Mat to a WPF image. The pixels are copied, so callers still free `gray`.</summary>
    public static BitmapSource FromGray(Mat gray)
    {
        // The row stride is gray.Step(), which may be wider than Cols, so the buffer size is Step
        // times Rows.
        var img = BitmapSource.Create(gray.Cols, gray.Rows, 96, 96, PixelFormats.Gray8,
            null, gray.Data, (int)(gray.Step() * gray.Rows), (int)gray.Step());
        img.Freeze();
        return img;
    }
}
