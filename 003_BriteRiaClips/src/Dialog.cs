/*
 * Builds and shows a modal, chrome-less card window in place of the system message box, and
 * reports which button was pressed. Info, Ask, Choose and Input all go through Show, passing an
 * array of button captions whose index becomes the result, plus the index of the highlighted
 * default button. Show blocks in ShowDialog and returns -1 if the window closes without any button
 * being clicked.
 */
using System.Windows;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Loc = BriteRia.Clips.Core.Loc;

namespace BriteRia.Clips;

/// <summary>Styled modal question — replaces MessageBox. Returns the index of the chosen button.</summary>
public static class Dialog
{
    /// <summary>
    /// With a single button no cancel button exists, so the result is 0 for OK or -1 if the window
    /// is closed another way.
    /// </summary>
    public static void Info(Window owner, string title, string text) => Show(owner, title, text, new[] { Loc.T("common.ok") }, 0);

    /// <summary>
    /// The captions are ordered no, then yes, so only a click on index 1 gives true; Escape, which
    /// presses button 0, gives false.
    /// </summary>
    public static bool Ask(Window owner, string title, string text, string? yes = null, string? no = null)
        => Show(owner, title, text, new[] { no ?? Loc.T("common.cancel"), yes ?? Loc.T("common.yes") }, 1) == 1;

    public static int Choose(Window owner, string title, string text, string[] choices, int primary)
        => Show(owner, title, text, choices, primary);

    public static string? Input(Window owner, string title, string text, string initial = "")
    {
        var tb = new TextBox { Text = initial, Margin = new Thickness(0, 14, 0, 0) };
        // The text box rides along as the extra element, and its text is read only after the modal
        // call returns with Done pressed.
        return Show(owner, title, text, new[] { Loc.T("common.cancel"), Loc.T("common.done") }, 1, tb) == 1 ? tb.Text : null;
    }

    private static int Show(Window owner, string title, string text, string[] buttons, int primary, UIElement? extra = null)
    {
        var res = System.Windows.Application.Current.Resources;
        int result = -1;
        // With a hidden owner the dialog cannot centre over it, so it is centred on screen, kept
        // topmost and shown in the taskbar to stay reachable.
        var w = new Window { Owner = owner.IsVisible ? owner : null, WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner.IsVisible ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            ShowInTaskbar = !owner.IsVisible, Topmost = !owner.IsVisible, Title = title, FontFamily = (FontFamily)res["Onest"] };

        var body = new StackPanel { Width = 440 };
        body.Children.Add(new TextBlock { Text = title, Style = (Style)res["Title"] });
        body.Children.Add(new TextBlock { Text = text, Style = (Style)res["Lead"], Margin = new Thickness(0, 8, 0, 0) });
        if (extra != null) body.Children.Add(extra);

        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 22, 0, 0) };
        for (int i = 0; i < buttons.Length; i++)
        {
            // Each handler captures its own copy; capturing i would make every click report
            // buttons.Length.
            int idx = i;
            // Enter presses the primary button, and Escape presses button 0 only when there are at
            // least two buttons.
            var b = new Button { Content = buttons[i], Margin = new Thickness(8, 0, 0, 0), MinWidth = 96, IsDefault = i == primary, IsCancel = i == 0 && buttons.Length > 1 };
            if (i == primary) b.Style = (Style)res["Primary"];
            b.Click += (_, _) => { result = idx; w.Close(); };
            row.Children.Add(b);
        }
        body.Children.Add(row);

        // Chrome-less floating card: the app material around our own card, no system title bar.
        var card = new Border
        {
            Background = (Brush)res["FloatFill"],
            BorderBrush = (Brush)res["PanelEdge"],
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(24, 22, 24, 20),
            Margin = new Thickness(24),
            Effect = new DropShadowEffect { BlurRadius = 40, ShadowDepth = 18, Opacity = .6, Color = Colors.Black },
            Child = body,
        };
        // DragMove throws unless the left button is down, hence the check.
        card.MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) w.DragMove(); };
        w.Content = card;
        w.Loaded += (_, _) => (extra as TextBox)?.Focus();
        w.ShowDialog();
        return result;
    }
}
