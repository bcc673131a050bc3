using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using OpenCvSharp;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;

namespace BriteRia.Clips.Core;

/// <summary>
/// Renders watermark images: the logo and/or text are drawn with WPF on a dedicated STA thread. A dark
/// halo is then added around the ink (dilated and blurred alpha at two widths), and the result is
/// encoded as a PNG. Finished images are cached under <see cref="MarksDir"/> by a hash of everything
/// that affects them.
/// </summary>
public static class MarkArt
{
    /// <summary>
    /// Example: total 84 gives content 84 × 0.7619 = 64 px, leaving 10 px on each side.
    /// </summary>
    private const double ContentShare = 0.7619047619047619; // the mark's share of a clip's total size
    private const int StackRev = 2; // bump when the stacked layout changes, to repaint every mark
    private const double Gap = 0.12;  // gap between logo and text (*height)
    private const double Pad = 0.22;  // margin around the content (*logo height)

    // each text row takes Box*size, its baseline sits at BaseAt*size
    private const double Box = 1.2;
    private const double BaseAt = 0.8;

    private static string MarksDir => Path.Combine(SiteMark.Dir, "marks");
    public const string BuiltInPrefix = "builtin-";

    // one drawing at a time; a file that is already there is reused
    private static readonly object Gate = new();
    /// <summary>
    /// Draws the one-line mark (logo and/or one text line) at height total into a cached PNG and
    /// returns its path and size. Returns null when there is nothing to draw or drawing failed.
    /// Anything else that changes the output must also go into the key, or a stale file is reused.
    /// </summary>
    public static (string Path, int Width, int Height)? Png(MarkDesign d, string? logo, string line, int total)
    {
        if (logo == null && line.Length == 0) return null;
        // Rounded before hashing, so 36 and 37 share one file. Examples: 37 gives 36, 9 gives 16.
        total = Math.Max(16, total / 2 * 2); // H.264 wants an even frame size
        var key = $"{d.Version}|{d.LogoSha256}|{logo != null}|{line}|{d.TextColor:X8}|{d.LogoPosition}|{d.Opacity:R}|{total}";
        // The file name is the first 16 hex digits (64 bits) of the key's SHA-256.
        var name = $"v{d.Version}-{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..16].ToLowerInvariant()}.png";
        var path = Path.Combine(MarksDir, name);
        lock (Gate)
        {
            // A file whose header reads counts as finished, and its size is taken from the file.
            if (File.Exists(path) && PngSize(path) is { } s) return (path, s.Width, s.Height);
            try
            {
                var timer = Stopwatch.StartNew();
                var png = Draw(d, logo, line, total, out var width);
                Directory.CreateDirectory(MarksDir);
                // Writing to a temp file and moving it with overwrite means the final path only
                // ever holds a complete PNG.
                var tmp = path + ".tmp";
                File.WriteAllBytes(tmp, png);
                File.Move(tmp, path, true);
                Log.Info($"watermark v{d.Version} drawn {width}x{total} in {timer.ElapsedMilliseconds} ms");
                return (path, width, total);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Log.Warn($"watermark v{d.Version} not drawn ({total} px): {ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }
    }

    /// <summary>
    /// Draws the logo (or the built-in mark) with the non-empty text rows stacked beside it into a cached
    /// PNG, and returns its path, size and margin. Like Png() above it never throws and returns null
    /// when there's nothing to draw or drawing failed.
    /// </summary>
    public static (string Path, int Width, int Height, int Margin)? Stacked(MarkDesign d, string? logoPath, IReadOnlyList<string> texts, int logoH, int maxW)
    {
        var builtIn = ReferenceEquals(d, MarkDesign.BuiltIn);
        // Zip stops at the shorter list, so texts beyond the design's lines are dropped. Rows that
        // are blank after Trim are skipped.
        var lines = d.Lines.Items.Zip(texts, (l, t) => (l, t: t.Trim())).Where(x => x.t.Length > 0).ToList();
        // The built-in mark always has a logo, so it is drawn even without text.
        if (!builtIn && logoPath == null && lines.Count == 0) return null;
        logoH = Math.Max(16, logoH);
        // Example: logoH 100 gives a margin of 22. It is recomputed from the inputs, so a cache
        // hit returns the same value.
        var margin = (int)Math.Ceiling(logoH * Pad);
        // Only whether a logo is present goes in; the logo's content is covered by LogoSha256.
        // StackRev lets a layout change miss every old file.
        var key = $"{StackRev}|{d.Version}|{d.LogoSha256}|{logoPath != null}|{string.Join("|", lines.Select(x => $"{x.t}~{x.l.Size:R}~{x.l.Weight}~{x.l.Color:X8}"))}|{d.Opacity:R}|{logoH}|{maxW}";
        var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..16].ToLowerInvariant();
        // The prefix keeps built-in marks apart from the version-named files.
        var path = Path.Combine(MarksDir, builtIn ? BuiltInPrefix + name + ".png" : $"v{d.Version}-{name}.png");
        var what = builtIn ? "watermark (built-in)" : $"watermark v{d.Version}";
        lock (Gate)
        {
            if (File.Exists(path) && PngSize(path) is { } s) return (path, s.Width, s.Height, margin);
            try
            {
                var timer = Stopwatch.StartNew();
                var (png, width, height) = OnSta(() => StackedLayout(builtIn, logoPath, lines.Select(x => (x.l, x.t)).ToList(), logoH, maxW, margin));
                // The logo height is the content height here, so the halo scales with it.
                var data = Finish(png, width, height, d.Opacity, logoH);
                Directory.CreateDirectory(MarksDir);
                var tmp = path + ".tmp";
                File.WriteAllBytes(tmp, data);
                File.Move(tmp, path, true);
                Log.Info($"{what} drawn {width}x{height} in {timer.ElapsedMilliseconds} ms");
                return (path, width, height, margin);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Log.Warn($"{what} not drawn ({logoH} px): {ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }
    }

    /// <summary>
    /// The stacked layout: the logo at the left, the text rows beside it, each row shortened until it
    /// fits <paramref name="maxW"/>.
    /// </summary>
    private static (byte[] Png, int Width, int Height) StackedLayout(bool builtIn, string? logoPath, List<(MarkLine Line, string Text)> lines, int H, int maxW, int margin)
    {
        // Color is packed as 0xAARRGGBB. An unknown weight falls back to SemiBold.
        FormattedText Text(string text, MarkLine l)
        {
            var c = l.Color;
            var brush = new SolidColorBrush(Color.FromArgb((byte)(c >> 24), (byte)(c >> 16), (byte)(c >> 8), (byte)c));
            brush.Freeze();
            var weight = l.Weight switch { "regular" => FontWeights.Regular, "medium" => FontWeights.Medium, "bold" => FontWeights.Bold, _ => FontWeights.SemiBold };
            return new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                Face(weight, out _), l.Size * H, brush, 1);
        }
        BitmapSource? logo = null;
        // the logo's width follows the image's own aspect
        if (builtIn) using (var png = typeof(MarkArt).Assembly.GetManifestResourceStream("mark.png")!)
            logo = BitmapDecoder.Create(png, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        else if (logoPath != null) logo = BitmapDecoder.Create(new Uri(logoPath), BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreImageCache,
            BitmapCacheOption.OnLoad).Frames[0];
        // Example: H 100 and a 300×150 logo give lw 200.
        var lw = logo == null ? 0d : H * (double)logo.PixelWidth / logo.PixelHeight;
        // This is the text's x offset inside the margin: the logo's width plus 0.12 H, or 0
        // without a logo.
        var textX = logo == null ? 0d : lw + H * Gap;
        var maxTextW = maxW - 2 * margin - textX;
        // Shorten a row one text element at a time until it fits.
        var blocks = new List<(FormattedText FT, double Top)>();
        var y = 0d;
        foreach (var (l, text) in lines)
        {
            var t = Text(text, l);
            // Lengths are counted in text elements. The shortest cut tried keeps 2, so a row can
            // still be wider than maxTextW, and the image wider than maxW.
            for (var keep = new StringInfo(text).LengthInTextElements - 1; t.WidthIncludingTrailingWhitespace > maxTextW && keep > 1; keep--)
                t = Text(MarkDesign.Cut(text, keep), l);
            // Top is the row's baseline. Example: Size 0.3 and H 100 give 30 px text in a 36 px
            // row, with the baseline 24 px down.
            blocks.Add((t, y + BaseAt * l.Size * H));
            y += Box * l.Size * H;
        }
        var maxText = blocks.Count == 0 ? 0d : blocks.Max(x => x.FT.WidthIncludingTrailingWhitespace);
        var cw = Math.Max(logo == null ? 0d : lw, blocks.Count == 0 ? 0d : textX + maxText);
        var ch = Math.Max(logo == null ? 0 : H, y); // the logo's height == H, a text stack can be shorter
        // Shifts bind after +, so this rounds up to even: 201.3 gives 202, and 202 stays 202.
        var width = (int)Math.Ceiling(cw + 2 * margin) + 1 >> 1 << 1;
        var height = (int)Math.Ceiling(ch + 2 * margin) + 1 >> 1 << 1;
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        TextOptions.SetTextRenderingMode(visual, TextRenderingMode.Grayscale);
        using (var dc = visual.RenderOpen())
        {
            if (logo != null) dc.DrawImage(logo, new Rect(margin, margin, lw, H));
            // DrawText places the top of the text at the point, so Baseline is subtracted to put
            // the baseline at Top.
            foreach (var (FT, Top) in blocks) dc.DrawText(FT, new Point(margin + textX, margin + Top - FT.Baseline));
        }
        // At 96 DPI one WPF unit is one pixel. Pbgra32 is premultiplied BGRA, which is what Finish
        // expects.
        var bmp = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        var px = new byte[width * height * 4];
        bmp.CopyPixels(px, width * 4, 0);
        return (px, width, height);
    }

    /// <summary>
    /// Width/height of a PNG, read from its header only (null when the file can't be read).
    /// </summary>
    public static (int Width, int Height)? PngSize(string path)
    {
        try
        {
            using var f = File.OpenRead(path);
            // A PNG has an 8-byte signature, then the IHDR length and type, so width and height
            // sit big-endian at 16 and 20. A file shorter than 24 bytes throws
            // EndOfStreamException, an IOException, and gives null.
            var header = new byte[24];
            f.ReadExactly(header);
            return (BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Lays the mark out on a dedicated STA thread (WPF drawing needs one, the caller may be a pool
    /// thread) and finishes it into PNG bytes.
    /// </summary>
    private static byte[] Draw(MarkDesign d, string? logoPath, string line, int total, out int width)
    {
        var (png, w) = OnSta(() => Layout(d, logoPath, line, total));
        width = w;
        return Finish(png, w, total, d.Opacity, total * ContentShare);
    }

    private static (byte[] Png, int Width) Layout(MarkDesign d, string? logoPath, string line, int total)
    {
        // Example: total 84 gives c 64, off 10 and gap 7.68.
        var c = total * ContentShare;
        var off = (total - c) / 2;
        var gap = c * Gap;
        BitmapSource? logo = null;
        if (logoPath != null) logo = BitmapDecoder.Create(new Uri(logoPath),
            BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreImageCache, BitmapCacheOption.OnLoad).Frames[0];
        var hasLine = line.Length > 0;
        // The logo goes above only when there is both a logo and text.
        var above = d.LogoPosition == "above" && logo != null && hasLine;
        var ch = logo == null ? 0d : above ? c * 0.6 : c;
        var cw = logo == null ? 0d : ch * logo.PixelWidth / logo.PixelHeight;
        // Text height is 0.6c alone, 0.3c under the logo and 0.46c beside it.
        var tSize = !hasLine ? 0d : logo == null ? c * 0.6 : above ? c * 0.3 : c * 0.46;
        var color = d.TextColor;
        var brush = new SolidColorBrush(Color.FromArgb((byte)(color >> 24), (byte)(color >> 16), (byte)(color >> 8), (byte)color));
        brush.Freeze();
        var face = Face(out var caps);
        var text = hasLine ? new FormattedText(line, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, tSize, brush, 1) : null;
        var tw = text?.WidthIncludingTrailingWhitespace ?? 0.0;
        var contentW = above || logo == null || !hasLine ? Math.Max(cw, tw) : cw + gap + tw;
        // Margins plus content, rounded up to even, with a minimum of 2.
        var width = Math.Max(2, (int)Math.Ceiling(off * 2 + contentW + 1) >> 1 << 1);
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        TextOptions.SetTextRenderingMode(visual, TextRenderingMode.Grayscale);
        using (var dc = visual.RenderOpen())
        {
            double x, tx, ty;
            if (above)
            {
                x = off + (contentW - cw) / 2;
                tx = off + (contentW - tw) / 2;
                // ty is the baseline, so the tops of the capitals start 0.1c below the logo.
                ty = off + ch + c * 0.1 + caps * tSize;
            }
            else if (logo == null || !hasLine)
            {
                x = off + (contentW - cw) / 2;
                tx = off;
                // The baseline sits half a cap height below the middle, which centres the capitals
                // vertically.
                ty = off + c / 2 + caps * tSize / 2;
            }
            else switch (d.LogoPosition)
                {
                    case "right":
                        tx = off;
                        x = off + tw + gap;
                        ty = off + c / 2 + caps * tSize / 2;
                        break;
                    default:
                        x = off;
                        tx = off + cw + gap;
                        ty = off + c / 2 + caps * tSize / 2;
                        break;
                }

            if (logo != null) dc.DrawImage(logo, new Rect(x, off, cw, ch));
            if (text != null) dc.DrawText(text, new Point(tx, ty - text.Baseline));
        }
        var bmp = new RenderTargetBitmap(width, total, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        var px = new byte[width * total * 4];
        bmp.CopyPixels(px, width * 4, 0);
        return (px, width);
    }

    /// <summary>
    /// Each name must be an embedded resource under exactly that manifest name.
    /// </summary>
    private static readonly string[] FontFaces =
        ["Onest-SemiBold.ttf", "Onest-Bold.ttf", "Onest-Medium.ttf", "Onest-Regular.ttf"];

    private static Typeface Face(out double caps) => Face(FontWeights.SemiBold, out caps);

    /// <summary>Unpacks the bundled Onest faces into the font folder (when missing or of another size) and
    /// builds a typeface from them, with Windows families as fallback. <paramref name="caps"/> is the
    /// cap height as a share of the em (0.7 when unknown).</summary>
    private static Typeface Face(FontWeight weight, out double caps)
    {
        var dir = Path.Combine(SiteMark.Dir, "font");
        foreach (var name in FontFaces)
        {
            var path = Path.Combine(dir, name);
            using var src = typeof(MarkArt).Assembly.GetManifestResourceStream(name)!;
            // Only the length is compared, so a same-length change is not rewritten.
            if (File.Exists(path) && new FileInfo(path).Length == src.Length) continue;
            Directory.CreateDirectory(dir);
            using var dst = File.Create(path);
            src.CopyTo(dst);
        }
        // The URI ends in a separator so "./#Onest" resolves inside dir. The listed families
        // supply glyphs Onest lacks.
        var face = new Typeface(new FontFamily(
            new Uri(dir + Path.DirectorySeparatorChar), "./#Onest, Segoe UI, Yu Gothic UI, Malgun Gothic, Microsoft YaHei UI, Segoe UI Symbol"),
            FontStyles.Normal, weight, FontStretches.Normal);
        // CapsHeight is a share of the em, so multiplying by the font size gives pixels.
        caps = face.TryGetGlyphTypeface(out var gt) && gt.CapsHeight > 0 ? gt.CapsHeight : 0.7;
        return face;
    }

    /// <summary>
    /// Adds the halo and encodes the PNG. The drawn alpha is dilated by a radius that scales with
    /// <paramref name="hc"/> (the content height, 128 px giving radius 1), then blurred at two widths
    /// (0.1 and 0.025 of the content height) and amplified; the two layers are combined into one halo
    /// of a dark colour laid under the drawn pixels. Everything is multiplied by
    /// <paramref name="opacity"/>, and the output has straight (not premultiplied) alpha.
    /// </summary>
    private static byte[] Finish(byte[] px, int w, int h, double opacity, double hc)
    {
        var n = w * h;
        var tightA = new float[n];
        // Input is premultiplied BGRA, so byte 3 is alpha.
        for (var i = 0; i < n; i++) tightA[i] = px[i * 4 + 3] / 255f;
        // Examples: hc 32 gives 1, hc 64 gives 1, hc 128 gives 2.
        var r = Math.Max(1, (int)Math.Round(2 * hc / 128d));

        // one halo layer: the alpha dilated, blurred and amplified
        float[] Halo(double sigma, double strength)
        {
            using var src = new Mat(h, w, MatType.CV_32FC1);
            src.SetArray(tightA);
            using var dilated = new Mat();
            // The square kernel has side 2r+1.
            using var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(2 * r + 1, 2 * r + 1));
            Cv2.Dilate(src, dilated, kernel);
            using var blurred = new Mat();
            // Size (0,0) lets OpenCV derive the kernel from sigma. Reflect101 keeps the halo from
            // fading at the image edges.
            Cv2.GaussianBlur(dilated, blurred, new OpenCvSharp.Size(0, 0), Math.Max(0.5, sigma), 0, BorderTypes.Reflect101);
            blurred.GetArray(out float[] values);
            // Gain is strength × 1.6, capped at 1: 0.88 for the wide layer and 1.44 for the narrow
            // one.
            for (var i = 0; i < values.Length; i++) values[i] = (float)Math.Min(1, values[i] * strength * 1.6);
            return values;
        }
        var l1 = Halo(hc * 0.10, 0.55);
        var l2 = Halo(hc * 0.025, 0.9);
        const float hr = 10 / 255f, hg = 8 / 255f, hb = 8 / 255f; // the halo
        var wa = (float)opacity;
        var data = new byte[n * 4];
        for (var i = 0; i < n; i++)
        {
            float a = tightA[i];
            // The layers combine as a screen, staying within 0..1. Example: 0.5 and 0.5 give 0.75.
            var halo = l2[i] + l1[i] * (1 - l2[i]);
            // The halo only fills the part the ink leaves uncovered.
            float nb = 1 - a;
            float alpha = (a + halo * nb) * wa;
            // Index 0 is blue in both Pbgra32 and OpenCV's BGRA, so channels pass through in the
            // same order.
            float B = (px[i * 4] / 255f + hb * halo * nb) * wa;
            float G = (px[i * 4 + 1] / 255f + hg * halo * nb) * wa;
            float R = (px[i * 4 + 2] / 255f + hr * halo * nb) * wa;
            // Fully transparent pixels stay all zero.
            if (alpha <= 0) continue;
            // Dividing by alpha un-premultiplies. Opacity scales colour and alpha alike, so it
            // changes only alpha.
            data[i * 4] = (byte)Math.Clamp(Math.Round(B / alpha * 255), 0, 255);
            data[i * 4 + 1] = (byte)Math.Clamp(Math.Round(G / alpha * 255), 0, 255);
            data[i * 4 + 2] = (byte)Math.Clamp(Math.Round(R / alpha * 255), 0, 255);
            data[i * 4 + 3] = (byte)Math.Clamp(Math.Round(alpha * 255), 0, 255);
        }
        using var out8 = new Mat(h, w, MatType.CV_8UC4);
        Marshal.Copy(data, 0, out8.Data, data.Length);
        Cv2.ImEncode(".png", out8, out var png);
        return png;
    }

    private static T OnSta<T>(Func<T> f)
    {
        T? result = default;
        Exception? error = null;
        // A fresh STA thread runs each drawing, and results come back through the captured
        // variables after Join. The dispatcher is shut down in finally so WPF's per-thread
        // resources are released.
        var t = new Thread(() =>
        {
            try { result = f(); }
            catch (Exception ex) { error = ex; }
            finally { Dispatcher.CurrentDispatcher.InvokeShutdown(); }
        }) { IsBackground = true, Name = "mark-draw" };
        // The apartment must be set before Start.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
        // The worker's exception is kept as InnerException.
        if (error != null) throw new InvalidOperationException(error.Message, error);
        return result!;
    }
}
