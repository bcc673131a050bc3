/*
 * A WPF card that recaps one match (its time, headline stats and two montage buttons) above the
 * clip grid. Show fills it from a session, or hides it when given null, and works out whether the
 * match has any clips a montage could use. ReelUi repaints the buttons and the status note from
 * the shared static Montage state, both from Show and on each Montage.ReelChanged event subscribed
 * in the constructor. The buttons read _session when clicked, so they always act on the session
 * shown last.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BriteRia.Clips.Core;

namespace BriteRia.Clips;

/// <summary>Post‑match recap — the little card that appears above the clip grid when
/// you pick a match: the match stamp, its headline stats, and its montage buttons.</summary>
public sealed class SessionSummaryView : Border
{
    /// <summary>
    /// Field initializers call this, so the named styles and brushes must already be in the
    /// application resources when the view is built.
    /// </summary>
    static T Res<T>(string key) => (T)Application.Current.Resources[key];

    readonly MainWindow _win;
    readonly TextBlock _title = new() { Style = Res<Style>("Title") };
    readonly TextBlock _when = new()
    { Style = Res<Style>("Label"), VerticalAlignment = VerticalAlignment.Bottom, TextTrimming = TextTrimming.CharacterEllipsis };
    readonly WrapPanel _stats = new() { Margin = new Thickness(0, 12, 0, 0) };
    Session? _session;

    // The two reels: a best‑of cut and the complete match.
    readonly (Button button, TextBlock text, string tip)[] _reels = new (Button, TextBlock, string)[2];
    readonly TextBlock _note = new() { Style = Res<Style>("Hint"), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
    bool _hasKillClips;

    public SessionSummaryView(MainWindow win)
    {
        _win = win;
        Style = Res<Style>("Panel");
        Visibility = Visibility.Collapsed;

        _title.Text = Loc.T("summary.title");
        var top = new DockPanel { LastChildFill = true };

        // Montage buttons, docked to the right of the title row.
        var buttons = new StackPanel {
            Orientation = Orientation.Horizontal, Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        foreach (var kind in new[] { Montage.Reel.Best, Montage.Reel.Full })
        {
            var text = new TextBlock { Margin = new Thickness(8, 0, 0, 0) };
            var button = new Button
            {
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center,
                    Children =
                    {
                        new LucideIcon { Kind = kind == Montage.Reel.Best ? "sparkles" : "film", Width = 16, Height = 16 },
                        text,
                    },
                },
                Margin = new Thickness(kind == Montage.Reel.Best ? 0 : 8, 0, 0, 0),
            };
            // Lets a disabled button still show its tooltip, which then explains why no reel can
            // be built.
            ToolTipService.SetShowOnDisabled(button, true);
            button.Click += (_, _) =>
            {
                // Reads _session at click time rather than capturing it, so a click with no
                // session shown does nothing.
                if (_session is { } session) Montage.SessionReel(_win, session, kind);
            };
            _reels[(int)kind] = (button, text,
                kind == Montage.Reel.Best ? Loc.T("summary.best_tip", BestOf.MaxSeconds) : Loc.T("summary.full_tip"));
            buttons.Children.Add(button);
        }
        DockPanel.SetDock(buttons, Dock.Right);
        top.Children.Add(buttons);

        _title.VerticalAlignment = VerticalAlignment.Center;
        _title.Margin = new Thickness(0, 0, 10, 0);
        _when.VerticalAlignment = VerticalAlignment.Center;
        _when.TextWrapping = TextWrapping.NoWrap;

        top.Children.Add(new WrapPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children = { _title, _when },
        });

        _stats.Margin = new Thickness(0, 10, 0, 0);
        _note.Margin = new Thickness(0, 4, 0, 0);

        var body = new StackPanel();
        body.Children.Add(top);
        body.Children.Add(_stats);
        body.Children.Add(_note);

        Child = body;

        // Keeps the buttons in step with montage jobs started or finished anywhere in the app, not
        // only from this card.
        Montage.ReelChanged += ReelUi;
    }

    public void Show(Session? s)
    {
        _session = s;
        // Null collapses the card and leaves the old stats in place but hidden.
        Visibility = s is null ? Visibility.Collapsed : Visibility.Visible;
        if (s is null) return;

        _when.Text = Fmt.SessionTitle(s);
        var sum = SessionSummary.Of(s);
        // Cleared first so that switching matches replaces the stats instead of appending to them.
        _stats.Children.Clear();
        _stats.Children.Add(Stat(Loc.T("summary.kills"),
            sum.Kills.ToString("N0", Loc.Culture)));
        // Headshots appear only when SessionSummary reports the kill feed as known.
        if (sum.FeedKnown)
            _stats.Children.Add(Stat(Loc.T("summary.headshots"),
                sum.Headshots.ToString("N0", Loc.Culture)));
        if (sum.LongestMeters > 0)
            _stats.Children.Add(Stat(Loc.T("summary.longest"),
                string.Join(" · ", new[] { Loc.T("unit.meters", sum.LongestMeters), sum.LongestWeapon }.Where(x => x.Length > 0))));
        if (sum.Multikills.Count > 0)
            _stats.Children.Add(Stat(Loc.T("summary.multikills"),
                string.Join(" · ", sum.Multikills.Select(m => $"{Tags.Name(Tags.For(m.Size))} ×{m.Count}"))));
        if (sum.Weapons.Count > 0)
            _stats.Children.Add(Stat(Loc.T("summary.weapons"),
                string.Join(" · ", sum.Weapons.Take(3).Select(w => $"{w.Name} ×{w.Count}"))));

        // Montages need at least one clip with kills that is not an edit and whose file still
        // exists on disk; otherwise both buttons stay disabled.
        _hasKillClips = s.Clips.Any(c => c.Kills > 0 && !SessionSummary.IsEdit(c) && File.Exists(c.Path));

        // Runs after _hasKillClips is set because ReelUi reads it to enable the buttons.
        ReelUi();
    }

    static FrameworkElement Stat(string label, string value)
    {
        var col = new StackPanel { Margin = new Thickness(0, 0, 22, 4) };
        col.Children.Add(new TextBlock { Text = label, Style = Res<Style>("Label") });
        var v = new TextBlock { Text = value, FontSize = 15, FontWeight = FontWeights.SemiBold,
            Foreground = Res<Brush>("InkBright"), Margin = new Thickness(0, 2, 0, 0) };
        // Tabular numerals give every digit the same width, so the stat values line up.
        System.Windows.Documents.Typography.SetNumeralAlignment(v, FontNumeralAlignment.Tabular);
        col.Children.Add(v);
        return col;
    }

    /// <summary>Repaint the montage buttons — called on open and whenever the queue/progress
    /// changes, but only ever for the session this bar is showing.</summary>
    void ReelUi()
    {
        var sid = _session?.Id;
        string? status = null;
        foreach (Montage.Reel kind in new[] { Montage.Reel.Best, Montage.Reel.Full })
        {
            var (button, label, tip) = _reels[(int)kind];
            // Building and queued states count only when the job belongs to the session on show;
            // with no session, sid is null and both are false.
            var building = sid != null && Montage.Running is { } r && r.Kind == kind && r.SessionId == sid;
            var queued = sid != null && Montage.Queued is { } q && q.Kind == kind && q.SessionId == sid;

            label.Text = building ? (kind == Montage.Reel.Best ? Loc.T("summary.best_building") : Loc.T("summary.full_building"))
                       : queued ? Loc.T("summary.best_wait") : Montage.Title(kind);
            // Best is handled before Full, so if both apply to this session the Full status ends
            // up in the note.
            if (building) status = Montage.Progress.Text;
            else if (queued) status = kind == Montage.Reel.Best ? Loc.T("summary.best_queued") : Loc.T("summary.full_queued");

            // Any running or queued montage, even for another match, disables both buttons.
            button.IsEnabled = _hasKillClips && Montage.Running == null && Montage.Queued == null;
            button.ToolTip = _hasKillClips ? tip : Loc.T("summary.best_nothing");
            // Screen readers get the same text as the visible label, including the building or
            // waiting wording.
            System.Windows.Automation.AutomationProperties.SetName(button, label.Text);
        }
        // The note stays collapsed unless one of this session's reels is building or queued.
        _note.Text = status ?? "";
        _note.Visibility = status == null ? Visibility.Collapsed : Visibility.Visible;
    }
}
