/*
 * Draws a timeline for a clip of length _dur and turns mouse presses and drags into seek and
 * trim-range events. Load sets the duration, the in and out points and the kill times, and puts
 * the head at the in point. SetRange and Position only store the value and redraw; they raise no
 * events. Times map to pixels through X, and pixels back to times through T, over a track inset by
 * Pad on each side. A press chooses what to drag, captures the mouse, and every move calls Apply
 * until release or lost capture.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Pen = System.Windows.Media.Pen;

namespace BriteRia.Clips;

/// <summary>
/// One bar showing the whole match: handles for what will be kept, a mark
/// for each kill, a head for where we are.
/// </summary>
public sealed class TrimBar : FrameworkElement
{
    /// <summary>
    /// Grab is the pixel distance from a handle within which a press takes that handle.
    /// </summary>
    const double Pad = 8, HandleW = 10, Grab = 9;
    static readonly Brush KeptFill = Frozen(Color.FromArgb(48, 255, 214, 10));

    static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    double _dur, _in, _out, _pos;
    List<double> _kills = [];
    Drag _drag = Drag.None;

    enum Drag { None, Seek, In, Out }

    public TrimBar()
    {
        Focusable = false;
        Cursor = Cursors.Hand;
    }

    public event Action<double>? Seek;
    public event Action<double, double>? RangeChanged;

    /// <summary>
    /// Raised once when a press on the bar starts a drag; DragEnded is raised
    /// once when it ends, and nothing between.
    /// </summary>
    public event Action? DragStarted;
    public event Action? DragEnded;

    public void Load(double duration, double from, double to, List<double> kills)
    {
        _dur = duration; _in = from; _out = to; _pos = from; _kills = kills;
        InvalidateVisual();
    }

    public void SetRange(double from, double to) { _in = from; _out = to; InvalidateVisual(); }

    public double Position { get => _pos; set { _pos = value; InvalidateVisual(); } }

    /// <summary>
    /// At least 1, so T never divides by zero on a control that has no width yet.
    /// </summary>
    double TrackWidth => Math.Max(1, ActualWidth - Pad * 2);
    /// <summary>
    /// With Pad 8 and ActualWidth 216 the track is 200 wide, so t = 30 of _dur = 60 gives 8 + 0.5 ×
    /// 200 = 108. With no duration every time maps to Pad.
    /// </summary>
    double X(double t) => Pad + (_dur > 0 ? t / _dur : 0) * TrackWidth;
    /// <summary>
    /// T is the inverse of X, clamped to [0, _dur], so x = 108 gives 30 again.
    /// </summary>
    double T(double x) => Math.Clamp((x - Pad) / TrackWidth * _dur, 0, _dur);

    static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    protected override void OnRender(DrawingContext dc)
    {
        double h = ActualHeight, top = Pad, bar = h - Pad * 2;

        // The transparent fill makes the whole element, padding included, receive mouse input.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, h));
        dc.DrawRoundedRectangle(Res("ControlFillHover"), null, new Rect(Pad, top, TrackWidth, bar), 6, 6);
        if (_dur <= 0) return;

        var kept = new Rect(X(_in), top, Math.Max(0, X(_out) - X(_in)), bar);
        dc.DrawRoundedRectangle(KeptFill, new Pen(Res("PointerEdge"), 1), kept, 6, 6);

        // Kill times outside [0, _dur] are not drawn.
        foreach (double k in _kills.Where(k => k >= 0 && k <= _dur))
            dc.DrawRoundedRectangle(Res("Pointer"), null,
                new Rect(X(k) - 1.5, top + bar * 0.25, 3, bar * 0.5), 1.5, 1.5);
        foreach (double t in new[] { _in, _out })
            dc.DrawRoundedRectangle(Res("Pointer"), null,
                new Rect(X(t) - HandleW / 2, top - 4, HandleW, bar + 8), 3, 3);

        Brush head = Res("InkBright");
        dc.DrawRectangle(head, null, new Rect(X(_pos) - 1, 0, 2, h));
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (_dur <= 0) return;
        double x = e.GetPosition(this).X;
        // The in handle is tested first, so when both handles lie within Grab of the press, the in
        // handle is taken. A press away from both only seeks.
        _drag = Math.Abs(x - X(_in)) <= Grab ? Drag.In
              : Math.Abs(x - X(_out)) <= Grab ? Drag.Out
              : Drag.Seek;
        // Raised for a plain seek press as well as a handle drag.
        DragStarted?.Invoke();
        CaptureMouse();
        Apply(x);
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        double x = e.GetPosition(this).X;
        if (_drag != Drag.None) { Apply(x); return; }
        Cursor = _dur > 0 && (Math.Abs(x - X(_in)) <= Grab || Math.Abs(x - X(_out)) <= Grab)
            ? Cursors.SizeWE : Cursors.Hand;
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (_drag == Drag.None) return;
        _drag = Drag.None;
        // _drag is cleared before capture is released, so the LostMouseCapture that follows finds
        // no drag and DragEnded fires only once.
        ReleaseMouseCapture();
        DragEnded?.Invoke();
    }

    /// <summary>
    /// Lost capture without a mouse-up ends the drag the same way: a dialog
    /// or alt-tab while dragging.
    /// </summary>
    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        if (_drag == Drag.None) return;
        _drag = Drag.None;
        DragEnded?.Invoke();
    }

    void Apply(double x)
    {
        double t = T(x);
        switch (_drag)
        {
            case Drag.In:
                // The in point stays at least 0.5 before the out point: with _out = 10, dragging
                // to 12 gives 9.5.
                _in = Math.Min(t, Math.Max(0, _out - 0.5));
                RangeChanged?.Invoke(_in, _out);
                Seek?.Invoke(_in);
                break;
            case Drag.Out:
                // The out point stays at least 0.5 after the in point, but never past _dur.
                _out = Math.Max(t, Math.Min(_dur, _in + 0.5));
                RangeChanged?.Invoke(_in, _out);
                Seek?.Invoke(_out);
                break;
            case Drag.Seek:
                Seek?.Invoke(t);
                break;
        }
        InvalidateVisual();
    }
}
