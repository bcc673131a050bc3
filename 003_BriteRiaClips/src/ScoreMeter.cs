using System.Windows;
using System.Windows.Media;

namespace BriteRia.Clips;

/// <summary>
/// One match score as a thin bar against its threshold. Lit when the score meets the
/// threshold; a notch marks the threshold exactly.
/// </summary>
public sealed class ScoreMeter : FrameworkElement
{
    /// <summary>
    /// This threshold applies until Set is called.
    /// </summary>
    private double _score, _threshold = 0.86;

    public ScoreMeter() { Height = 22; }

    public void Set(double score, double threshold)
    {
        _score = score;
        _threshold = threshold;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var track = new Rect(0, 7, ActualWidth, 8);
        dc.DrawRoundedRectangle((Brush)Application.Current.Resources["ControlFillHover"], null, track, 4, 4);
        // The score is clamped to 0..1, so the bar never runs past the track.
        double w = track.Width * Math.Clamp(_score, 0, 1);
        // A score equal to the threshold counts as a match.
        Brush fill = _score >= _threshold ? (Brush)Application.Current.Resources["Up"] : (Brush)Application.Current.Resources["InkMuted"];
        dc.DrawRoundedRectangle(fill, null, new Rect(track.X, track.Y, w, track.Height), 4, 4);
        // Threshold notch: where this score has to land to count as a match.
        double x = track.Width * _threshold;
        dc.DrawLine(new Pen((Brush)Application.Current.Resources["InkBright"], 2),
            new Point(x, 2), new Point(x, 20));
    }
}
