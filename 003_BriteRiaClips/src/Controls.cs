using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Collections.Specialized;

namespace BriteRia.Clips;

/// <summary>
/// Attached properties for a chip: an icon key and an optional image, plus a read-only
/// flag that says whether an image is set.
/// </summary>
public static class Chip
{
    /// <summary>
    /// An empty string is the default, so an unset Icon reads as "" rather than null.
    /// </summary>
    public static readonly DependencyProperty IconProperty = DependencyProperty.RegisterAttached("Icon", typeof(string), typeof(Chip), new PropertyMetadata(""));
    public static string GetIcon(DependencyObject o) => (string)o.GetValue(IconProperty);
    public static void SetIcon(DependencyObject o, string v) => o.SetValue(IconProperty, v);
    public static readonly DependencyProperty ImageProperty = DependencyProperty.RegisterAttached(nameof(Image), typeof(ImageSource), typeof(Chip),
        new PropertyMetadata(null, (o, e) => o.SetValue(HasImageKey, e.NewValue is not null)));
    public static ImageSource GetImage(DependencyObject o) => (ImageSource)o.GetValue(ImageProperty);
    public static void SetImage(DependencyObject o, ImageSource v) => o.SetValue(ImageProperty, v);
    /// <summary>
    /// The key stays private, so outside code can read HasImage but only the Image callback can
    /// change it.
    /// </summary>
    private static readonly DependencyPropertyKey HasImageKey = DependencyProperty.RegisterAttachedReadOnly("HasImage", typeof(bool), typeof(Chip), new PropertyMetadata(false));
    public static readonly DependencyProperty HasImageProperty = HasImageKey.DependencyProperty;
    public static bool GetHasImage(DependencyObject o) => (bool)o.GetValue(HasImageProperty);
}

/// <summary>
/// Wrapping grid of equal cells. Every cell is a 16:9 box sized from the column width
/// plus a fixed TextBand under it, so rows can be computed up front.
/// 
/// It virtualizes: measure realizes only the rows near the viewport, one row above and
/// two below, and removes the containers of the rest through the ItemContainerGenerator.
/// </summary>
public sealed class FillGridPanel : VirtualizingPanel, IScrollInfo
{
    public double MinCell { get; set; } = 270;
    public double TextBand { get; set; } = 46;
    public double Gap { get; set; } = 12;

    private Size _extent, _viewport;
    private double _offset, _cellW, _cellH;
    private int _cols = 1;
    private const double Line = 16;

    /// Columns that fit `width`: as many MinCell-wide cells, spaced Gap apart, as the
    /// width takes, never fewer than one.
    private int Columns(double width) => Math.Max(1, (int)((width + Gap) / (MinCell + Gap)));

    /// Cell for a width, derived from Columns. The width shares out the space left after
    /// the gaps; the height is a 16:9 box for that width plus TextBand.
    private (double W, double H) CellSize(double width)
    {
        int cols = Columns(width);
        // Line (16) is also the 16 in 16:9, so it sets the cell's aspect as well as the scroll
        // step. For example, width 1000 gives 3 columns, w = floor(976 / 3) = 325, and h =
        // round(313 * 9 / 16) + 12 + 46 = 234.
        double w = Math.Floor((width - (Gap * (cols - 1))) / cols);
        return (w, Math.Round((w - 12) * 9 / Line) + 12 + TextBand);
    }

    private int ItemCount => ItemsControl.GetItemsOwner(this)?.Items.Count ?? 0;
    /// Distance between successive row tops.
    private double RowStep => _cellH + Gap;

    protected override Size MeasureOverride(Size available)
    {
        // An unbounded width falls back to three MinCells, so the column count stays finite.
        double width = double.IsInfinity(available.Width) ? MinCell * 3 : available.Width;
        (_cellW, _cellH) = CellSize(width);
        _cols = Columns(width);
        // This is ceiling division: 10 items in 3 columns make 4 rows. No items make 0 rows and a
        // height of 0.
        int count = ItemCount, rows = (count + _cols - 1) / _cols;
        double height = Math.Max(0, rows * _cellH + Math.Max(0, rows - 1) * Gap);
        var extent = new Size(width, height);
        var viewport = new Size(width, double.IsInfinity(available.Height) ? height : available.Height);
        // ScrollOwner is only notified on a real change; notifying on every pass would re-enter
        // layout.
        if (extent != _extent || viewport != _viewport)
        {
            _extent = extent; _viewport = viewport;
            // A removed card can leave the offset past the new bottom before the
            // ScrollViewer notices, which strands the viewport on blank space. Clamp here.
            _offset = Math.Max(0, Math.Min(_offset, _extent.Height - _viewport.Height));
            ScrollOwner?.InvalidateScrollInfo();
        }

        // Only the rows near the viewport exist as containers; the rest are removed below.
        int first = 0, last = count - 1;
        if (count > 0 && RowStep > 0)
        {
            // The range is one row above and two below the viewport. For example, with offset 500,
            // RowStep 246, viewport 600 and 3 columns, first = 3 and last = 17, which covers rows
            // 1 to 5.
            first = Math.Max(0, (int)(_offset / RowStep) - 1) * _cols;
            last = Math.Min(count - 1, ((int)((_offset + _viewport.Height) / RowStep) + 2) * _cols - 1);
        }

        var kids = InternalChildren;
        var gen = ItemContainerGenerator;

        if (count > 0)
        {
            GeneratorPosition pos = gen.GeneratorPositionFromIndex(first);
            // Offset 0 means item `first` already owns the child at Index. Otherwise it falls
            // after that child, so new containers go in at Index + 1.
            int insertAt = pos.Offset == 0 ? pos.Index : pos.Index + 1;
            // With allowStartAtRealizedItem set to true, existing containers come back with fresh
            // = false and keep their slot.
            using (gen.StartAt(pos, GeneratorDirection.Forward, true))
                for (int i = first; i <= last; i++)
                {
                    if (gen.GenerateNext(out bool fresh) is not UIElement el) break;
                    if (fresh)
                    {
                        if (insertAt >= kids.Count) AddInternalChild(el); else InsertInternalChild(insertAt, el);
                        gen.PrepareItemContainer(el);
                    }
                    el.Measure(new Size(_cellW, _cellH));
                    // insertAt advances for reused containers too, so the child order keeps
                    // following the item order.
                    insertAt++;
                }
        }

        // The loop walks backwards so a removal never shifts a child it has not yet visited.
        for (int i = kids.Count - 1; i >= 0; i--)
        {
            var pos = new GeneratorPosition(i, 0);
            int idx = gen.IndexFromGeneratorPosition(pos);
            // With no items, every child fails this test and is removed.
            if (idx >= first && idx <= last && count > 0) continue;
            // Keep a card that holds keyboard focus, even when it is out of range.
            if (kids[i].IsKeyboardFocusWithin) continue;
            gen.Remove(pos, 1);
            // The generator entry and the child are removed together, so child index i keeps
            // matching GeneratorPosition(i, 0).
            RemoveInternalChildRange(i, 1);
        }

        return new Size(width, double.IsInfinity(available.Height) ? height : Math.Min(height, available.Height));
    }

    protected override Size ArrangeOverride(Size final)
    {
        var gen = ItemContainerGenerator;
        for (int i = 0; i < InternalChildren.Count; i++)
        {
            int idx = gen.IndexFromGeneratorPosition(new GeneratorPosition(i, 0));
            // The slot comes from the item index, not the child index, because the children are
            // only the realized slice.
            InternalChildren[i].Arrange(new Rect((idx % _cols) * (_cellW + Gap), (idx / _cols) * RowStep - _offset, _cellW, _cellH));
        }
        return final;
    }

    protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
    {
        // The generator has already dropped these containers. Removing the same children keeps the
        // two lists aligned.
        if (args.Action is NotifyCollectionChangedAction.Remove or NotifyCollectionChangedAction.Replace or NotifyCollectionChangedAction.Move)
            RemoveInternalChildRange(args.Position.Index, args.ItemUICount);
        base.OnItemsChanged(sender, args);
    }

    protected override void BringIndexIntoView(int index)
    {
        if (index < 0 || _cols == 0) return;
        double top = (index / _cols) * RowStep;
        // The view scrolls as little as possible: rows above align to the top, and rows below
        // align their bottom to the viewport bottom.
        if (top < _offset) SetVerticalOffset(top);
        else if (top + _cellH > _offset + _viewport.Height) SetVerticalOffset(top + _cellH - _viewport.Height);
    }

    // IScrollInfo
    public ScrollViewer? ScrollOwner { get; set; }
    public bool CanVerticallyScroll { get; set; }
    public bool CanHorizontallyScroll { get; set; }
    public double ExtentWidth => _extent.Width;
    public double ExtentHeight => _extent.Height;
    public double ViewportWidth => _viewport.Width;
    public double ViewportHeight => _viewport.Height;
    /// <summary>
    /// The width always fits the viewport, so horizontal offset stays 0 and the horizontal members
    /// do nothing.
    /// </summary>
    public double HorizontalOffset => 0;
    public double VerticalOffset => _offset;

    public void LineUp() => SetVerticalOffset(_offset - Line);
    public void LineDown() => SetVerticalOffset(_offset + Line);
    public void PageUp() => SetVerticalOffset(_offset - _viewport.Height);
    public void PageDown() => SetVerticalOffset(_offset + _viewport.Height);
    /// <summary>
    /// With 3 system wheel lines, one notch moves 48 px.
    /// </summary>
    public void MouseWheelUp() => SetVerticalOffset(_offset - Line * SystemParameters.WheelScrollLines);
    public void MouseWheelDown() => SetVerticalOffset(_offset + Line * SystemParameters.WheelScrollLines);
    public void LineLeft() { }
    public void LineRight() { }
    public void PageLeft() { }
    public void PageRight() { }
    public void MouseWheelLeft() { }
    public void MouseWheelRight() { }
    public void SetHorizontalOffset(double offset) { }
    public void SetVerticalOffset(double offset)
    {
        // When the content is shorter than the viewport the upper bound goes negative, and the
        // offset settles at 0.
        offset = Math.Max(0, Math.Min(offset, _extent.Height - _viewport.Height));
        // Changes under half a pixel are ignored, so float noise at the limits does not
        // trigger another layout pass.
        if (Math.Abs(offset - _offset) < 0.5) return;
        _offset = offset;
        ScrollOwner?.InvalidateScrollInfo();
        // A remeasure is needed because the realized row range depends on the offset.
        InvalidateMeasure();
    }
    /// Scrolls the row holding `visual` into view and hands the rectangle back unchanged.
    public Rect MakeVisible(Visual visual, Rect rectangle)
    {
        for (int i = 0; i < InternalChildren.Count; i++)
        {
            if (InternalChildren[i] == visual || InternalChildren[i].IsAncestorOf(visual))
            {
                BringIndexIntoView(ItemContainerGenerator.IndexFromGeneratorPosition(new GeneratorPosition(i, 0)));
                break;
            }
        }
        return rectangle;
    }
}
