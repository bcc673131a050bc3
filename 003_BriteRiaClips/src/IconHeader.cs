/*
 * Two DockPanel subclasses each pair a LucideIcon glyph with a TextBlock, building both children
 * once in the constructor. Colours and the text style are bound by resource key, and Kind and Text
 * pass straight through to the icon and the text block.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using BriteRia.Clips.Core;

namespace BriteRia.Clips;

/// <summary>
/// A column heading: a 34px tile with a glyph, beside the section title.
/// </summary>
public sealed class IconHeader : DockPanel
{
    private readonly LucideIcon _icon = new() { Width = 18, Height = 18 };
    private readonly TextBlock _text = new() { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };

    public IconHeader()
    {
        var tile = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9),
            Width = 34, Height = 34, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center,
            Child = _icon
        };
        // SetResourceReference binds by key instead of reading the brush once, so the tile follows
        // a swapped resource dictionary.
        tile.SetResourceReference(Border.BackgroundProperty, "ControlFill");
        tile.SetResourceReference(Border.BorderBrushProperty, "ControlEdge");
        _icon.SetResourceReference(LucideIcon.ForegroundProperty, "Ink");
        _text.SetResourceReference(FrameworkElement.StyleProperty, "Title");
        DockPanel.SetDock(tile, Dock.Left);
        // The tile is added first and docked left; the text goes last, so with DockPanel's default
        // LastChildFill it takes the remaining width and trims with an ellipsis when that runs
        // out.
        Children.Add(tile);
        Children.Add(_text);
    }

    public string Kind { get => _icon.Kind; set => _icon.Kind = value; }
    public string Text { get => _text.Text; set => _text.Text = value; }
}

/// <summary>
/// A section label with a glyph on its left, in the faint ink and the Label style.
/// </summary>
public sealed class IconLabel : DockPanel
{
    private readonly LucideIcon _icon = new()
    {
        Width = 15, Height = 15, Margin = new Thickness(0, 1, 9, 0), VerticalAlignment = VerticalAlignment.Top
    };
    private readonly TextBlock _text = new() { TextWrapping = TextWrapping.Wrap };

    public IconLabel()
    {
        VerticalAlignment = VerticalAlignment.Top;
        Margin = new Thickness(0, 9, 16, 0);
        // The icon docks left and the wrapping text fills the rest; top alignment plus the icon's
        // 1px top margin keep the glyph beside the first line when the label wraps onto several.
        DockPanel.SetDock(_icon, Dock.Left);
        _icon.SetResourceReference(LucideIcon.ForegroundProperty, "InkFaint");
        _text.SetResourceReference(FrameworkElement.StyleProperty, "Label");
        Children.Add(_icon);
        Children.Add(_text);
    }

    public string Kind { get => _icon.Kind; set => _icon.Kind = value; }
    public string Text { get => _text.Text; set => _text.Text = value; }
}
