/*
 * Draws a bitmap, or one pixel rectangle of it, scaled uniformly to fit and centred, over a dark
 * rounded backdrop. It shows a placeholder when there is no image. Overlays are given in image
 * pixels and go through the same Geometry mapping as the picture. When Selectable is set, a
 * left-button drag draws a dashed box and, on release, maps it back to image pixels and raises
 * Selected. SetImage and SetOverlays only store state and request a redraw; OnRender does all the
 * drawing.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BriteRia.Clips;

/// <summary>
/// Fit-to-box image with optional drag selection. Overlays and the selection draw in
/// image-pixel coordinates mapped through the same transform as the image, so a box
/// lands where it should regardless of window size.
/// </summary>
public sealed class ImageCanvas : FrameworkElement
{
    private BitmapSource? _img;
    /// <summary>
    /// Null means the whole image is shown.
    /// </summary>
    private Int32Rect? _view;

    public bool Selectable { get; set; }
    public string Placeholder { get; set; } = Core.Loc.T("canvas.no_image");
    public event Action<Int32Rect>? Selected;

    private List<(Int32Rect R, Brush C, string Text)> _overlays = new();
    private Point? _drag, _cur;

    public ImageCanvas()
    {
        ClipToBounds = true;
        Cursor = Cursors.Arrow;
        MinHeight = 200;
    }

    public void SetImage(BitmapSource? img, Int32Rect? view = null)
    {
        _img = img;
        _view = view;
        InvalidateVisual();
    }

    /// <summary>
    /// The list is kept as given, not copied.
    /// </summary>
    public void SetOverlays(List<(Int32Rect R, Brush C, string Text)> ov)
    {
        _overlays = ov;
        InvalidateVisual();
    }

    /// <summary>
    /// Where the current view sits in the box: its rect, the scale onto it, and the
    /// (x, y, w, h) view it shows. Null when there is nothing to map.
    /// </summary>
    private (Rect Box, double Scale, Int32Rect View)? Geometry()
    {
        if (_img is null) return null;
        Int32Rect v = _view ?? new(0, 0, _img.PixelWidth, _img.PixelHeight);
        // The smaller axis ratio wins so the view fits whole. For example, a 1920×1080 image in a
        // 960×600 control gives t = min(0.5, 0.556) = 0.5, a 960×540 box at y = 30.
        double t = Math.Min(ActualWidth / v.Width, ActualHeight / v.Height);
        double w = v.Width * t, h = v.Height * t;
        return (new Rect((ActualWidth - w) / 2, (ActualHeight - h) / 2, w, h), t, v);
    }

    private static readonly Typeface Face = new(UiFont.Family, FontStyles.Normal, FontWeights.Medium, FontStretches.Normal);

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(0x66, 0, 0, 0)), null,
            new Rect(0, 0, ActualWidth, ActualHeight), 12, 12);
        if (Geometry() is not { } geo)
        {
            var ph = new FormattedText(Placeholder, Core.Loc.Culture, FlowDirection.LeftToRight, Face, 14,
                (Brush)Application.Current.Resources["InkFaint"],
                VisualTreeHelper.GetDpi(this).PixelsPerDip) { MaxTextWidth = Math.Max(10, ActualWidth - 40), TextAlignment = TextAlignment.Center };
            dc.DrawText(ph, new Point(20, (ActualHeight - ph.Height) / 2));
            return;
        }
        var (box, t, v) = geo;
        dc.PushClip(new RectangleGeometry(box));
        // The full image is offset so that the view's origin lands on the box origin; the clip
        // hides everything outside the view. At t = 2 with a view at (100, 50), the image is
        // shifted 200 left and 100 up.
        var px = new Rect(box.X - v.X * t, box.Y - v.Y * t, _img!.PixelWidth * t, _img.PixelHeight * t);
        // Above 2× zoom, nearest-neighbour scaling keeps the individual pixels sharp.
        RenderOptions.SetBitmapScalingMode(this, t > 2
            ? BitmapScalingMode.NearestNeighbor
            : BitmapScalingMode.HighQuality);
        dc.DrawImage(_img, px);
        dc.Pop();

        foreach (var (r, c, text) in _overlays)
        {
            // Same mapping as the image: box.X + (r.X − v.X)·t.
            var rect = new Rect(box.X + (r.X - v.X) * t, box.Y + (r.Y - v.Y) * t, r.Width * t, r.Height * t);
            dc.DrawRectangle(null, new Pen(c, 2), rect);
            if (text.Length > 0)
            {
                var ft = new FormattedText(text, Core.Loc.Culture, FlowDirection.LeftToRight, Face, 12, c,
                    VisualTreeHelper.GetDpi(this).PixelsPerDip);
                // The label sits just above the box, clamped to 0 so a box at the top edge keeps
                // its label inside the control.
                dc.DrawText(ft, new Point(rect.X, Math.Max(0, rect.Y - ft.Height - 2)));
            }
        }
        // The drag preview is drawn in control coordinates, straight from the two pointer
        // positions.
        if (_drag is { } a && _cur is { } b)
            dc.DrawRectangle(
                new SolidColorBrush(Color.FromArgb(0x22, 0xff, 0xd6, 0x0a)),
                new Pen((Brush)Application.Current.Resources["Pointer"], 1.5) { DashStyle = DashStyles.Dash },
                new Rect(a, b));
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (!Selectable || _img is null) return;
        _drag = _cur = e.GetPosition(this);
        // Capture keeps move and release events coming even if the pointer leaves the control
        // mid-drag.
        CaptureMouse();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        Cursor = Selectable && _img is not null ? Cursors.Cross : Cursors.Arrow;
        if (_drag is null) return;
        _cur = e.GetPosition(this);
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        // A release with no drag in progress, or with no image, only resets the drag and the capture.
        if (_drag is not { } a || Geometry() is not { } geo) { _drag = _cur = null; ReleaseMouseCapture(); return; }
        var (box, t, v) = geo;
        ReleaseMouseCapture();
        var b = e.GetPosition(this);
        _drag = _cur = null;
        InvalidateVisual();
        // Inverse of the draw mapping: (screen − box.X)/t + v.X. With box.X = 0, t = 0.5 and no
        // view, screen x = 100 becomes pixel 200. The corners are sorted first, so a drag in any
        // direction works.
        double x0 = (Math.Min(a.X, b.X) - box.X) / t + v.X, y0 = (Math.Min(a.Y, b.Y) - box.Y) / t + v.Y;
        double x1 = (Math.Max(a.X, b.X) - box.X) / t + v.X, y1 = (Math.Max(a.Y, b.Y) - box.Y) / t + v.Y;
        // Clamping to the image bounds trims a drag that starts or ends outside the drawn image.
        int ax = (int)Math.Clamp(x0, 0, _img!.PixelWidth), ay = (int)Math.Clamp(y0, 0, _img.PixelHeight);
        int bx = (int)Math.Clamp(x1, 0, _img.PixelWidth), by = (int)Math.Clamp(y1, 0, _img.PixelHeight);
        // A box under 4 pixels on either side is dropped, so a plain click raises nothing.
        if (bx - ax >= 4 && by - ay >= 4) Selected?.Invoke(new(ax, ay, bx - ax, by - ay));
    }
}
