using System.Buffers.Binary;

namespace BriteRia.Clips.Core;

/// <summary>
/// The clips' channel mark, for landscape and vertical clips alike. A site mark wins when one is active, then
/// the built-in stacked mark, then the plain logo in the bottom-right corner (or centred at the top of a vertical clip).
/// </summary>
public static class Watermark
{
    private const double HeightShare = 0.05, RightMargin = 0.012, BottomAt = 0.805;
    private const double VerticalWidthShare = 0.075, VerticalTopAt = 0.115;
    // Height of the built-in mark on a vertical clip, as a share of the clip's width.
    private const double BuiltInLogoVertical = 0.085;

    // One copy of the embedded logo on disk, rewritten when its length no longer matches the embedded one.
    public static string File
    {
        get
        {
            var path = Path.Combine(Paths.DataDir, "watermark.png");
            // Serialises callers so two clips never write the same file at once or read it
            // half-written.
            lock (Gate)
            {
                using var src = typeof(Watermark).Assembly.GetManifestResourceStream("watermark.png")!;
                // Only the length is compared, so an embedded logo of the same byte length as the
                // file on disk does not trigger a rewrite.
                if (System.IO.File.Exists(path) && new FileInfo(path).Length == src.Length) return path;
                Directory.CreateDirectory(Paths.DataDir);
                using var dst = System.IO.File.Create(path);
                src.CopyTo(dst);
            }
            return path;
        }
    }

    /// <summary>
    /// The landscape logo: scaled to the clip, converted to the clip's matrix and overlaid near the bottom-right corner.
    /// </summary>
    public static string Overlay(string inLabel, int wmInput, int width, int height, string outLabel,
        string matrix, bool tenBit)
    {
        var h = MarkHeight(height);
        var m = MarkMargin(width);
        var y = MarkBottom(height);
        var mark = Mark(wmInput, h, matrix);
        // The overlay subtracts the mark's height, so y is where its bottom edge lands.
        return mark
               + $"[{inLabel}][wm]overlay=W-w-{m}:{y}-h"
               + $":format={(tenBit ? "yuv420p10" : "yuv420")}[{outLabel}]";
    }

    // Height of the logo: a share of the clip's height, kept even and at least 16px.
    private static int MarkHeight(int height)
        => Math.Max(16, (int)Math.Round(height * HeightShare / 2) * 2);

    // Right margin as a share of the clip's width.
    private static int MarkMargin(int width)
        => (int)Math.Round(width * RightMargin);

    // Where the logo's bottom edge sits, as a share of the clip's height.
    private static int MarkBottom(int height) => (int)Math.Round(height * BottomAt);

    /// <summary>
    /// The GPU pass's mark: overlay_d3d11 composites the same graphic at the same rect the CPU chain uses.
    /// </summary>
    public static string GpuFilter(int width, int height, string png)
    {
        var (x, y, _, _) = Rect(width, height);
        return $"overlay_d3d11=file={FilterArg(png)}:x={x}:y={y}:h={MarkHeight(height)}";
    }

    /// <summary>
    /// Where the plain logo lands on a landscape clip, and how big; the width follows the graphic's own aspect.
    /// </summary>
    public static (int X, int Y, int Width, int Height) Rect(int width, int height)
    {
        var h = MarkHeight(height);
        var (iw, ih) = PngSize();
        var w = (int)Math.Round((double)iw * h / ih, MidpointRounding.AwayFromZero);
        // Both coordinates are kept even, because 4:2:0 chroma covers 2x2 pixels. For 1920x1080
        // with a 200x100 logo: h=54, w=108, margin 23, bottom 869, so x=1788 and y=814.
        return (Math.Max(0, width - w - MarkMargin(width)) & ~1,
                Math.Max(0, MarkBottom(height) - h) & ~1, w, h);
    }

    // A libavfilter path argument's two escaping layers: first the option layer, then the filtergraph layer.
    private static string FilterArg(string path)
    {
        static string Esc(string s, string special)
            => string.Concat(s.Select(c => special.Contains(c) ? @$"\{c}" : c.ToString()));
        // Backslashes become forward slashes first. "C:\a.png" becomes "C:/a.png", then
        // "C\:/a.png" after the option layer, then "C\\:/a.png" after the filtergraph layer.
        return Esc(Esc(path.Replace('\\', '/'), @"\':"), @"\'[],;");
    }

    // The logo's pixel size, read from the PNG header of the embedded resource.
    private static (int W, int H) PngSize()
    {
        using var s = typeof(Watermark).Assembly.GetManifestResourceStream("watermark.png")!;
        var buf = new byte[24];
        s.ReadExactly(buf);
        // A PNG starts with an 8-byte signature and the IHDR length and type, so the big-endian
        // width sits at offset 16 and the height at 20.
        return (BinaryPrimitives.ReadInt32BigEndian(buf.AsSpan(16)),
                BinaryPrimitives.ReadInt32BigEndian(buf.AsSpan(20)));
    }

    /// <summary>
    /// The vertical logo: a share of the clip's width, centred horizontally near the top.
    /// </summary>
    public static string OverlayVertical(string inLabel, int wmInput, int width, int height, string outLabel,
        string matrix)
    {
        // mw is passed to Mark as the scale height. Math.Round rounds halves to even, so for width
        // 1080, 40.5 becomes 40 and mw is 80.
        var mw = Math.Max(16, (int)Math.Round(width * VerticalWidthShare / 2) * 2);
        var y = (int)Math.Round(height * VerticalTopAt);
        return Mark(wmInput, mw, matrix)
               + $"[{inLabel}][wm]overlay=(W-w)/2:{y}:format=yuv420[{outLabel}]";
    }

    // Scales the logo input and converts it to yuva420p in the clip's matrix, labelled [wm].
    private static string Mark(int wmInput, int h, string matrix)
    {
        // scale names this matrix bt601, while setparams keeps the clip's own name.
        var target = matrix == "bt470bg" ? "bt601" : "bt709";
        return $"[{wmInput}:v]scale=-1:{h}:flags=lanczos,format=rgba,"
                + $"scale=out_color_matrix={target}:out_range=tv,format=yuva420p,setparams=colorspace={matrix}:range=tv[wm];";
    }

    // The clip's matrix, keyed by the source's own colour space.
    public static string MatrixOf(ProbeInfo info) =>
        info.ColorSpace is "gbr" or "bt470bg" or "smpte170m" ? "bt470bg" : "bt709";

    public static Placement For(Settings s, int width, int height)
        => Site(s, width, height, false) ?? BuiltIn(s, width, height, false)
           ?? new Placement(File, width, height, false, null);

    public static Placement ForVertical(Settings s, int width, int height)
        => Site(s, width, height, true) ?? BuiltIn(s, width, height, true)
           ?? new Placement(File, width, height, true, null);

    private static Placement? BuiltIn(Settings s, int width, int height, bool vertical)
        => Stacked(MarkDesign.BuiltIn, null, s.WatermarkNick ? SiteMark.Nick : null, s.WatermarkNick,
            width, height, vertical, false);

    // The active site mark, rendered and placed by its design's anchor and margins.
    private static Placement? Site(Settings s, int width, int height, bool vertical)
    {
        if (SiteMark.Current is not { } current) return null;
        var (design, logo, nick) = current;
        if (design.Stacked)
            return Stacked(design, logo, nick, s.WatermarkNick, width, height, vertical, true);

        var line = design.LineFor(nick, s.WatermarkNick);
        var h = vertical
            ? (int)Math.Round(width * VerticalWidthShare * design.Height / HeightShare / 2) * 2
            : (int)Math.Round(height * design.Height / 2) * 2;
        // When nothing can be rendered, this returns null and For falls through to the built-in
        // mark.
        if (MarkArt.Png(design, logo, line, h) is not { } art) return null;

        // Too wide for the clip: render again at a height that fits.
        var maxWidth = vertical
            ? width - 2 * (int)Math.Round(width * 0.03)
            : width - 2 * (int)Math.Round(height * design.MarginX);
        // A long keeps h*maxWidth from overflowing. The division truncates, so the retry is never
        // taller than needed. If the retry renders nothing, the too-wide art is kept.
        if (art.Width > maxWidth && maxWidth > 0
            && MarkArt.Png(design, logo, line, (int)((long)h * maxWidth / art.Width)) is { } smaller)
            art = smaller;

        var (png, w, ph) = art;
        int x, y;
        if (vertical)
        {
            x = (width - w) / 2;
            y = (int)Math.Round(height * VerticalTopAt);
        }
        else
        {
            var mx = (int)Math.Round(height * design.MarginX);
            var my = (int)Math.Round(height * design.MarginY);
            // Any anchor not ending in "right" goes left, and any not starting with "bottom" goes
            // top. Both margins are shares of the clip's height.
            x = design.Anchor.EndsWith("right") ? width - w - mx : mx;
            y = design.Anchor.StartsWith("bottom") ? height - ph - my : my;
        }
        // The Math.Max keeps Clamp's upper bound from dropping below zero when the mark is wider
        // or taller than the clip.
        x = Math.Clamp(x, 0, Math.Max(0, width - w)) & ~1;
        y = Math.Clamp(y, 0, Math.Max(0, height - ph)) & ~1;
        return new Placement(png, width, height, vertical, (x, y, w, ph), true);
    }

    // A stacked design (logo plus text lines), rendered and placed by its anchor and margins.
    private static Placement? Stacked(MarkDesign d, string? logo, string? nick, bool showNick, int width, int height,
        bool vertical, bool isSite)
    {
        var lines = d.Lines.Items.Select(l => d.Fill(l.Text, nick, showNick)).ToList();
        var h = (int)Math.Round(vertical
            ? width * BuiltInLogoVertical * d.Height / MarkDesign.BuiltIn.Height
            : height * d.Height);
        var maxWidth = (int)Math.Round(vertical ? width * 0.9 : height * d.MaxWidth);
        if (MarkArt.Stacked(d, logo, lines, h, maxWidth) is not { } art) return null;

        var (png, w, ph, pad) = art;
        int x, y;
        if (vertical)
        {
            x = (width - w) / 2;
            y = (int)Math.Round(height * VerticalTopAt);
        }
        else
        {
            var mx = (int)Math.Round(height * d.MarginX);
            var my = (int)Math.Round(height * d.MarginY);
            // Margins are measured to the visible content, so the art's padding is allowed to run
            // past them. A negative result is clamped to 0 below.
            x = d.Anchor.EndsWith("right") ? width - mx - (w - pad) : mx - pad;
            y = d.Anchor.StartsWith("bottom") ? height - my - (ph - pad) : my - pad;
        }
        x = Math.Clamp(x, 0, Math.Max(0, width - w)) & ~1;
        y = Math.Clamp(y, 0, Math.Max(0, height - ph)) & ~1;
        return new Placement(png, width, height, vertical, (x, y, w, ph), isSite);
    }

    private static readonly object Gate = new();

    /// <summary>The mark's graphic and placement for one clip and layout, with the matching filter strings.</summary>
    public sealed record Placement(string File, int Width, int Height, bool Vertical,
        (int X, int Y, int W, int H)? Rect, bool IsSite = false)
    {
        /// <summary>The CPU overlay: a placed graphic lands at its rect, otherwise the plain logo's overlay is used.</summary>
        public string Overlay(string inLabel, int wmInput, string outLabel, string matrix, bool tenBit)
        {
            // Without a rect, the plain logo's own size and position rules apply.
            if (Rect is not (var x, var y, _, _))
                return Vertical
                    ? Watermark.OverlayVertical(inLabel, wmInput, Width, Height, outLabel, matrix)
                    : Watermark.Overlay(inLabel, wmInput, Width, Height, outLabel, matrix, tenBit);
            var target = matrix == "bt470bg" ? "bt601" : "bt709";
            // A placed graphic was rendered at its final size, so it is only converted, not
            // scaled.
            return $"[{wmInput}:v]format=rgba,scale=out_color_matrix={target}:out_range=tv,format=yuva420p,"
                   + $"setparams=colorspace={matrix}:range=tv[wm];"
                   + $"[{inLabel}][wm]overlay={x}:{y}:format={(tenBit && !Vertical ? "yuv420p10" : "yuv420")}"
                   + $"[{outLabel}]";
        }

        /// <summary>The GPU filter for this placement.</summary>
        public string GpuFilter() => Rect is var (x, y, _, _)
            ? $"overlay_d3d11=file={Watermark.FilterArg(File)}:x={x}:y={y}:h=0"
            : Watermark.GpuFilter(Width, Height, File);
    }
}
