/*
 * Clip library page: a session list drives which clips feed the filter controls (category chips,
 * weapon and distance boxes, sort box), and those in turn decide the rows of the clip grid; Reload
 * rebuilds them in that order. The _filling flag is raised whenever code repopulates or reselects
 * a control, so the selection handlers ignore changes made by code and only user changes trigger a
 * reload. Session selection changes go through a zero-interval background timer, so a burst of
 * them costs one reload. Copy, export, favourite, compress, montage and delete act on the selected
 * clips, with montage and edit falling back to the visible ones. Compression runs on its own
 * thread and posts progress back through the dispatcher.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using RadioButton = System.Windows.Controls.RadioButton;
using CheckBox = System.Windows.Controls.CheckBox;
using Button = System.Windows.Controls.Button;
using MenuItem = System.Windows.Controls.MenuItem;
using ListBox = System.Windows.Controls.ListBox;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;
using System.Globalization;
using BriteRia.Clips.Core;

namespace BriteRia.Clips;

public partial class ClipsPage
{
    readonly MainWindow _win;
    /// <summary>
    /// A null Session marks the all-sessions row that FillSessions always puts first;
    /// SelectedSessions treats any selection that includes it as no session filter at all.
    /// </summary>
    sealed record SessionRow(Session? Session, string Title, string Meta)
    {
        public override string ToString() => Title + ", " + Meta;
    }
    /// <summary>
    /// Combo box entry: Text is shown, Value is the string stored into _weapon, _minMeters or _sort
    /// when picked.
    /// </summary>
    sealed record Opt(string Text, string Value)
    {
        public override string ToString() => Text;
    }
    /// <summary>
    /// Filter tags that are tested per hit rather than per clip; any chip tag listed here becomes a
    /// hit-level condition in Matches.
    /// </summary>
    static readonly string[] Modifiers = ["headshot", "explosion", "penetration", "ricochet", "melee"];
    /// <summary>
    /// Meter thresholds offered by FillDistances; a threshold is listed only when some clip reaches
    /// it or it is the current pick.
    /// </summary>
    static readonly int[] Distances = [25, 50, 100, 200];
    /// <summary>
    /// Current filter state: "all", an empty weapon and 0 meters each mean no restriction, and all
    /// four values go into the view key Reload compares.
    /// </summary>
    string _filter = "all", _weapon = "", _sort = "new";
    int _minMeters;
    /// <summary>
    /// True while code fills or selects items in a control; every selection and filter handler
    /// returns early while it is set.
    /// </summary>
    bool _filling;
    (string, string)? _view;
    /// <summary>
    /// Details panel hosted in SummaryHost; Reload passes it a session only when exactly one is
    /// selected, otherwise null.
    /// </summary>
    readonly SessionSummaryView _summary;
    /// <summary>
    /// Coalesces session selection changes into a single Reload(true) at Background priority.
    /// </summary>
    readonly DispatcherTimer _reloadSoon;
    /// <summary>
    /// Loaded fires again each time the page re-enters the visual tree, so this keeps FitToolbar to
    /// its first run only.
    /// </summary>
    bool _fitted;
    /// <summary>
    /// While non-null, SelectionUi leaves Status alone so the transient text stays visible.
    /// </summary>
    string? _hint;

    /// <summary>
    /// Empty status text is ignored; a null progress hides the bar and any number shows it with
    /// that value.
    /// </summary>
    void CopyClips(List<Clip> clips) =>
        Sharing.CopyClips(_win, clips,
            t => { if (t.Length > 0) Status.Text = t; },
            p => { Progress.Visibility = p is null ? Visibility.Collapsed : Visibility.Visible; Progress.Value = p ?? 0; });

    /// <summary>
    /// The export starts only once _win.WhenFinished lets these clips through; an empty status text
    /// from the export restores the normal selection status.
    /// </summary>
    void ExportClips(List<Clip> clips, Export.Kind kind) =>
        _win.WhenFinished(clips, () => Sharing.Run(_win, clips.Select(c => new Sharing.Job(c, 0, null, null, "")).ToList(), kind,
            t => { if (t.Length > 0) Status.Text = t; else SelectionUi(); },
            p => { Progress.Visibility = p is null ? Visibility.Collapsed : Visibility.Visible; Progress.Value = p ?? 0; }));

    public ClipsPage(MainWindow win)
    {
        _win = win;
        InitializeComponent();
        _summary = new SessionSummaryView(win) { Margin = new Thickness(0, 0, 10, 12) };
        SummaryHost.Content = _summary;
        // This DispatcherTimer constructor starts the timer right away, so the next line stops it;
        // each tick stops the timer before reloading, so it fires once per Start.
        _reloadSoon = new DispatcherTimer(TimeSpan.Zero, DispatcherPriority.Background, (_, _) => { _reloadSoon.Stop(); Reload(true); }, Dispatcher);
        _reloadSoon.Stop();
        // A hidden page ignores library changes; only a visible page is reloaded here.
        win.LibraryChanged += () => { if (IsVisible) Reload(); };
        // Pending state is refreshed on the existing row objects instead of rebuilding the grid,
        // so selection and scroll position are untouched.
        win.PendingChanged += () =>
        {
            if (!IsVisible || ClipGrid.ItemsSource is not List<ClipVm> rows) return;
            foreach (var v in rows) v.RefreshPending();
            SelectionUi();
        };
        Sessions.ItemTemplate = SessionTemplate();
        // Setting SelectedIndex would otherwise reach OnSort; the flag keeps this initial pick
        // from counting as a user choice.
        _filling = true;
        SortBox.ItemsSource = new List<Opt> { new(Loc.T("clips.sort.new"), "new"), new(Loc.T("clips.sort.kills"), "kills"), new(Loc.T("clips.sort.weapon"), "weapon") };
        SortBox.SelectedIndex = 0;
        _filling = false;
        foreach (var (b, m) in ModChips) Chip.SetIcon(b, ModGlyph(m));
        // after layout, grow each action button to its widest state
        Loaded += (_, _) => FitToolbar();
    }

    /// <summary>
    /// Measures every text each toolbar button can show, using 999 and a sample of plural counts as
    /// worst cases, so button widths are fixed once and the toolbar does not shift as selection
    /// counts change.
    /// </summary>
    void FitToolbar()
    {
        if (_fitted) return;
        _fitted = true;
        FitWidth(DeleteBtn, DeleteText, [Loc.T("clips.delete_n", 999)]);
        FitWidth(FolderBtn, FolderText, [Loc.T("clips.folder_session"), Loc.T("clips.folder_clips")]);
        FitWidth(EditBtn, EditText, [Loc.T("clips.edit"), Loc.T("clips.edit_n", 999)]);
        FitWidth(MontageBtn, MontageText, [Loc.T("clips.montage"), Loc.T("clips.montage_session"), Loc.T("clips.montage_selected", 999), .. new[] { 2, 3, 5, 21, 22 }.Select(n => Loc.Plural("plural.montage_sessions", n))]);
    }

    /// <summary>
    /// Width is the widest rendered text plus the label's left margin, a fixed 16, horizontal
    /// padding, borders and 4, rounded up; it never shrinks. Example: text 80.3, margin 6, padding
    /// 8+8, borders 1+1 gives ceil(80.3+6+16+18+4) = 125. The page's DPI is used so measured widths
    /// match what is drawn.
    /// </summary>
    void FitWidth(Button b, TextBlock label, IEnumerable<string> texts)
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        var face = new Typeface(label.FontFamily, label.FontStyle, label.FontWeight, label.FontStretch);
        var w = texts.Max(s => new FormattedText(s, Loc.Culture, FlowDirection.LeftToRight, face, label.FontSize, Brushes.White, dpi.PixelsPerDip).WidthIncludingTrailingWhitespace);
        var chrome = b.Padding.Left + b.Padding.Right + b.BorderThickness.Left + b.BorderThickness.Right;
        b.Width = Math.Max(b.Width, Math.Ceiling(w + label.Margin.Left + 16 + chrome + 4));
    }

    /// <summary>
    /// Two-line session row built in code: a wrapping semibold title and a meta line in the "Label"
    /// style; both resources are looked up from the application when the template is built.
    /// </summary>
    static DataTemplate SessionTemplate()
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        var title = new FrameworkElementFactory(typeof(TextBlock));
        title.SetBinding(TextBlock.TextProperty, new Binding(nameof(SessionRow.Title)));
        title.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        title.SetValue(TextBlock.ForegroundProperty, Application.Current.Resources["InkBright"]);
        title.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        var meta = new FrameworkElementFactory(typeof(TextBlock));
        meta.SetBinding(TextBlock.TextProperty, new Binding(nameof(SessionRow.Meta)));
        meta.SetValue(FrameworkElement.StyleProperty, Application.Current.Resources["Label"]);
        meta.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 3, 0, 0));
        panel.AppendChild(title);
        panel.AppendChild(meta);
        return new DataTemplate { VisualTree = panel };
    }

    /// Highlights two sessions and two clips for a snapshot.
    public void SnapshotSelect()
    {
        // Needs at least four rows (the all-sessions row plus three sessions) and picks the third
        // and fourth. The clip picks are queued at ContextIdle, below the reload timer's
        // Background priority, so they land on the grid rebuilt for the new sessions.
        if (Sessions.Items.Count > 3) { Sessions.SelectedItems.Clear(); Sessions.SelectedItems.Add(Sessions.Items[2]); Sessions.SelectedItems.Add(Sessions.Items[3]); }
        Dispatcher.BeginInvoke(() => { if (ClipGrid.Items.Count > 1) { ClipGrid.SelectedItems.Add(ClipGrid.Items[0]); ClipGrid.SelectedItems.Add(ClipGrid.Items[1]); } }, DispatcherPriority.ContextIdle);
    }

    public void SnapshotSession()
    {
        // Row 1 is the first real session, since row 0 is always the all-sessions row.
        if (Sessions.Items.Count < 2) return;
        Sessions.SelectedItems.Clear();
        Sessions.SelectedItems.Add(Sessions.Items[1]);
    }

    List<Session> SelectedSessions()
    {
        var rows = Sessions.SelectedItems.Cast<SessionRow>().ToList();
        // Selecting the all-sessions row, even together with real sessions, yields an empty list
        // and so means all clips.
        if (rows.Count == 0 || rows.Any(r => r.Session is null)) return [];
        // Sorted by start time so montage naming and summaries use the earliest session first.
        return rows.Select(r => r.Session!).OrderBy(x => x.Start).ToList();
    }

    /// <summary>
    /// Null both for no session and for several, so callers can treat exactly one session as a
    /// special case.
    /// </summary>
    Session? OneSession() { var sel = SelectedSessions(); return sel.Count == 1 ? sel[0] : null; }

    void FillSessions()
    {
        // Session ids are captured before the rows are replaced, because the new SessionRow
        // objects are not the ones currently selected.
        var keep = SelectedSessions().Select(x => x.Id).ToHashSet();
        _filling = true;
        var all = _win.Lib.Clips;
        // The first row's meta counts every clip in the library, not only those grouped into
        // sessions.
        var rows = new List<SessionRow> { new(null, Loc.T("clips.all_sessions"), Loc.Plural("plural.clip", all.Count)) };
        rows.AddRange(_win.Lib.Sessions().Select(s => new SessionRow(s, Fmt.SessionTitle(s), Loc.Plural("plural.clip", s.Clips.Count) + " · " + Loc.Plural("plural.kill", s.Kills))));
        Sessions.ItemsSource = rows;
        Sessions.SelectedItems.Clear();
        foreach (var r in rows)
            if (r.Session is not null && keep.Contains(r.Session.Id)) Sessions.SelectedItems.Add(r);
        // If none of the earlier sessions still exists, selection falls back to the all-sessions
        // row, so the list is never left without a selection.
        if (Sessions.SelectedItems.Count == 0) Sessions.SelectedItems.Add(rows[0]);
        _filling = false;
    }

    IEnumerable<Clip> SessionClips()
    {
        var sel = SelectedSessions();
        // Clips from several sessions are merged newest first; with no session filter the
        // library's own list and order are used unchanged.
        return sel.Count > 0 ? sel.SelectMany(x => x.Clips).OrderByDescending(c => c.Created) : _win.Lib.Clips;
    }

    /// <summary>
    /// Two stages: first a clip-level test for multi, manual and favourite (any other tag passes),
    /// then a hit-level test where modifier, weapon and distance must all hold on the same hit.
    /// Example: filter "headshot", minMeters 50, hits {headshot at 30 m, other at 80 m} fails
    /// because no single hit meets both. Clips without hits fail whenever a hit condition is
    /// active.
    /// </summary>
    static bool Matches(Clip c, string filter, string weapon, int minMeters)
    {
        var ok = filter switch { "multi" => c.Kills >= 2, "manual" => c.Source == "manual", "favourite" => c.Favourite, _ => true };
        if (!ok) return false;
        var mod = Modifiers.Contains(filter) ? filter : null;
        if (mod is null && weapon.Length == 0 && minMeters <= 0) return true;
        return c.Hits?.Any(h => (weapon.Length == 0 || h.Weapon == weapon) && (mod is null || h.Mods.Contains(mod)) && h.Meters >= minMeters) == true;
    }

    (RadioButton btn, string mod)[] ModChips => [(FHeadshot, "headshot"), (FExplosion, "explosion"), (FPenetration, "penetration"), (FRicochet, "ricochet"), (FMelee, "melee")];

    /// <summary>
    /// Anything not listed, melee included, gets the sword glyph.
    /// </summary>
    static string ModGlyph(string mod) => mod switch
    {
        "headshot" => "skull",
        "explosion" => "bomb",
        "penetration" => "penetration",
        "ricochet" => "ricochet",
        _ => "sword",
    };

    bool Matches(Clip c) => Matches(c, _filter, _weapon, _minMeters);

    /// Same rows and order as the grid shows.
    public List<Clip> Order() => Visible();

    /// <summary>
    /// Re-filters and re-sorts on each call. Kills sorts by kill count then newest; weapon puts
    /// clips with no weapon last, then sorts case-insensitively by name, then newest; the default
    /// keeps SessionClips order.
    /// </summary>
    List<Clip> Visible() => _sort switch
    {
        "kills" => SessionClips().Where(Matches).OrderByDescending(c => c.Kills).ThenByDescending(c => c.Created).ToList(),
        "weapon" => SessionClips().Where(Matches).OrderBy(c => c.Weapon.Length == 0).ThenBy(c => c.Weapon, StringComparer.OrdinalIgnoreCase).ThenByDescending(c => c.Created).ToList(),
        _ => SessionClips().Where(Matches).ToList(),
    };

    /// <summary>
    /// Counts, for each weapon, the clips that match the current filter and distance with that
    /// weapon; the current weapon choice itself is ignored so the alternatives stay listed. A
    /// weapon is counted once per clip however many hits use it. Example: clip A hits AK, AK, M4
    /// and clip B hits AK give AK · 2 and M4 · 1, ordered by count and then by name.
    /// </summary>
    void FillWeapons(List<Clip> sessionClips)
    {
        var weapons = sessionClips.Where(c => Matches(c, _filter, "", _minMeters))
            .SelectMany(c => (c.Hits ?? []).Select(h => h.Weapon).Where(w => w.Length > 0).Distinct().Where(w => Matches(c, _filter, w, _minMeters)))
            .GroupBy(w => w).Select(g => (name: g.Key, n: g.Count())).OrderByDescending(x => x.n).ThenBy(x => x.name, StringComparer.OrdinalIgnoreCase).ToList();
        if (_weapon.Length > 0 && weapons.All(x => x.name != _weapon)) weapons.Add((_weapon, 0)); // keep current pick visible
        var opts = new List<Opt> { new(Loc.T("clips.weapon.all"), "") };
        opts.AddRange(weapons.Select(w => new Opt(w.name + " · " + w.n.ToString(Loc.Culture), w.name)));
        _filling = true;
        WeaponBox.ItemsSource = opts;
        // First cannot fail: an empty _weapon matches the all-weapons entry, and any other value
        // was appended above if no clip had it.
        WeaponBox.SelectedItem = opts.First(o => o.Value == _weapon);
        _filling = false;
    }

    /// <summary>
    /// Each threshold counts the clips matching the current filter and weapon at that distance.
    /// Values are written with the invariant culture so OnDistanceFilter parses them back the same
    /// way whatever the display culture is.
    /// </summary>
    void FillDistances(List<Clip> sessionClips)
    {
        var opts = new List<Opt> { new(Loc.T("clips.distance.any"), "0") };
        foreach (var m in Distances)
        {
            var n = sessionClips.Count(c => Matches(c, _filter, _weapon, m));
            if (n > 0 || m == _minMeters) opts.Add(new(Loc.T("clips.distance.min", m) + " · " + n.ToString(Loc.Culture), m.ToString(CultureInfo.InvariantCulture)));
        }
        _filling = true;
        DistanceBox.ItemsSource = opts;
        DistanceBox.SelectedItem = opts.FirstOrDefault(o => o.Value == _minMeters.ToString(CultureInfo.InvariantCulture)) ?? opts[0];
        _filling = false;
    }

    /// <summary>
    /// Unknown tags fall back to the all-clips label.
    /// </summary>
    static string FilterName(string filter) => Loc.T(filter switch
    {
        "favourite" => "clips.filter.favourite", "multi" => "clips.filter.multi", "headshot" => "clips.filter.headshot",
        "explosion" => "clips.filter.explosion", "penetration" => "clips.filter.penetration",
        "ricochet" => "clips.filter.ricochet", "melee" => "clips.filter.melee",
        "manual" => "clips.filter.manual", _ => "clips.filter.all",
    });

    /// <summary>
    /// Each chip's count uses that chip's own tag with the current weapon and distance, so it shows
    /// how many clips switching to it would give. Modifier chips show only the number and keep
    /// their name in a tooltip; the others show name and number.
    /// </summary>
    void FillChips(List<Clip> sessionClips)
    {
        foreach (var chip in new[] { FAll, FFavourite, FMulti, FManual, FHeadshot, FExplosion, FPenetration, FRicochet, FMelee })
        {
            var baseTip = FilterName((string)chip.Tag);
            var n = sessionClips.Count(c => Matches(c, (string)chip.Tag, _weapon, _minMeters));
            var isMod = ModChips.Any(m => m.btn == chip);
            // icon-leaning chips: the count is the point, the name rides along as a tooltip
            var body = new TextBlock();
            if (!isMod) body.Inlines.Add(new Run(baseTip + "  "));
            // The count keeps its own muted color; the TextBlock's bound Foreground does not
            // override it.
            body.Inlines.Add(new Run(n.ToString(Loc.Culture)) { Foreground = (Brush)Application.Current.Resources["InkMuted"] });
            chip.ToolTip = isMod ? baseTip : null;
            ToolTipService.SetShowOnDisabled(chip, true); // empty-filter hints still appear
            // Binding the text color to the chip lets the chip's disabled and checked styling
            // reach the custom content.
            body.SetBinding(TextBlock.ForegroundProperty, new Binding("Foreground") { Source = chip });
            chip.Content = body;
            // Screen readers get the name and count even for chips that show only a number.
            AutomationProperties.SetName(chip, baseTip + ", " + Loc.Plural("plural.clip", n));
            // A chip with no matches is disabled unless it is the active filter, so the active
            // filter stays reachable.
            chip.IsEnabled = n > 0 || chip.IsChecked == true;
        }
    }

    void OnWeaponFilter(object? sender, SelectionChangedEventArgs e)
    {
        // Ignored while the page fills controls or before it has loaded; Reload(true) keeps the
        // session list as it is.
        if (_filling || WeaponBox.SelectedItem is not Opt { } o || !IsLoaded) return;
        _weapon = o.Value;
        Reload(true);
    }

    void OnDistanceFilter(object? sender, SelectionChangedEventArgs e)
    {
        if (_filling || DistanceBox.SelectedItem is not Opt { } o || !IsLoaded) return;
        // Values come from FillDistances in invariant form, so this parse matches how they were
        // written.
        _minMeters = int.Parse(o.Value, CultureInfo.InvariantCulture);
        Reload(true);
    }

    void OnSort(object? sender, SelectionChangedEventArgs e)
    {
        if (_filling || SortBox.SelectedItem is not Opt { } o || !IsLoaded) return;
        _sort = o.Value;
        Reload(true);
    }

    void OnFilter(object? sender, RoutedEventArgs e)
    {
        // The chip's Tag is the filter key that Matches and FilterName understand.
        if (_filling || sender is not RadioButton { Tag: string f } || !IsLoaded) return;
        _filter = f;
        Reload(true);
    }

    void OnSessionsChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Stop then Start restarts the timer, so several changes in a row lead to one reload once
        // the dispatcher reaches Background work.
        if (_filling) return;
        _reloadSoon.Stop();
        _reloadSoon.Start();
    }

    /// <summary>
    /// With keepSessions false the library is pruned, the session list rebuilt and modifier images
    /// refreshed; true leaves the session list as it is. Filter controls are refilled from the
    /// session's clips before the grid, so their counts match the state the grid then uses.
    /// </summary>
    public void Reload(bool keepSessions = false)
    {
        if (!keepSessions)
        {
            _win.Lib.PruneSoon();
            FillSessions();
            foreach (var (b, m) in ModChips) Chip.SetImage(b, ClipVm.ModifierIcon(m));
        }
        var one = OneSession();
        _summary.Show(one);
        FolderText.Text = one?.Folder is not null ? Loc.T("clips.folder_session") : Loc.T("clips.folder_clips");

        var sessionClips = SessionClips().ToList();
        FillWeapons(sessionClips);
        FillDistances(sessionClips);
        FillChips(sessionClips);

        // an unchanged view keeps its scroll position and selection
        var view = (string.Join("|", SelectedSessions().Select(x => x.Id)), $"{_filter}|{_weapon}|{_minMeters}|{_sort}");
        var sameView = _view is { } v && view == v;
        _view = view;
        var sv = FindScroll(ClipGrid);
        // A changed view starts at the top.
        var offset = sameView ? sv?.VerticalOffset ?? 0 : 0;
        // Selection is matched by clip id because the ClipVm rows are recreated on each reload.
        var keep = sameView ? ClipGrid.SelectedItems.Cast<ClipVm>().Select(v => v.Clip.Id).ToHashSet() : [];
        var rows = Visible().Select(c => new ClipVm(c)).ToList();
        ClipGrid.ItemsSource = rows;
        foreach (var r in rows)
            if (keep.Contains(r.Clip.Id)) ClipGrid.SelectedItems.Add(r);
        // The scroll offset is restored at Loaded priority, after the new rows have been laid out.
        if (sv is not null) Dispatcher.BeginInvoke(() => sv.ScrollToVerticalOffset(offset), DispatcherPriority.Loaded);

        var empty = rows.Count == 0;
        ClipGrid.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        GridEmpty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        if (empty) EmptyUi();
        SelectionUi();
    }

    /// <summary>
    /// Two modes: with an empty library or no active filters only a message is shown; otherwise the
    /// active constraints are listed and reset and search-all actions offered.
    /// </summary>
    void EmptyUi()
    {
        var filtered = _filter != "all" || _weapon.Length > 0 || _minMeters > 0;
        if (_win.Lib.Clips.Count == 0 || !filtered)
        {
            GridEmptyText.Text = _win.Lib.Clips.Count == 0 ? Loc.T("clips.empty_none") : Loc.T("clips.empty_filter");
            GridEmptyFilters.Visibility = Visibility.Collapsed;
            GridEmptyActions.Visibility = Visibility.Collapsed;
            return;
        }
        var sel = SelectedSessions();
        var active = new List<string>();
        if (sel.Count == 1) active.Add(Fmt.SessionTitle(sel[0]));
        else if (sel.Count > 1) active.Add(Loc.T("clips.empty_sessions", sel.Count));
        if (_filter != "all") active.Add(FilterName(_filter));
        if (_weapon.Length > 0) active.Add(_weapon);
        if (_minMeters > 0) active.Add(Loc.T("clips.distance.min", _minMeters));
        GridEmptyText.Text = Loc.T("clips.empty_filter");
        GridEmptyFilters.Text = Loc.T("clips.empty_active", string.Join(" · ", active));
        GridEmptyFilters.Visibility = Visibility.Visible;
        GridEmptyActions.Visibility = Visibility.Visible;

        // The reset button shows how many clips the selected sessions hold without filters.
        var inSession = SessionClips().Count();
        ResetFiltersText.Text = Loc.T("clips.reset_filters") + " · " + Loc.Plural("plural.clip", inSession);
        // Since the grid is empty, no matching clip lies in the selected sessions, so this
        // library-wide count is exactly the matches found elsewhere; the button is shown only when
        // some sessions are selected.
        var elsewhere = sel.Count > 0 ? _win.Lib.Clips.Count(Matches) : 0;
        AllSessionsBtn.Visibility = elsewhere > 0 ? Visibility.Visible : Visibility.Collapsed;
        AllSessionsText.Text = Loc.T("clips.search_all") + " · " + Loc.Plural("plural.clip", elsewhere);
    }

    void OnResetFilters(object sender, RoutedEventArgs e)
    {
        _filter = "all";
        _weapon = "";
        _minMeters = 0;
        // FAll is checked under the flag so OnFilter does not reload a second time; the weapon and
        // distance boxes are refilled by Reload, while the sort choice is kept.
        _filling = true;
        FAll.IsChecked = true;
        _filling = false;
        Reload(keepSessions: true);
    }

    void OnAllSessions(object sender, RoutedEventArgs e)
    {
        // Selects the all-sessions row without triggering the timer, cancels any pending timed
        // reload, and reloads at once.
        if (Sessions.ItemsSource is not List<SessionRow> rows || rows.Count == 0) return;
        _filling = true;
        Sessions.SelectedItems.Clear();
        Sessions.SelectedItems.Add(rows[0]);
        _filling = false;
        _reloadSoon.Stop();
        Reload(true);
    }

    /// The grid's own scrollviewer, for pinning it across an in-place refresh.
    static ScrollViewer? FindScroll(DependencyObject d)
    {
        // Depth-first search that returns the first ScrollViewer, including the element itself; it
        // gives null until the grid's template has been applied.
        if (d is ScrollViewer sv) return sv;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
            if (FindScroll(VisualTreeHelper.GetChild(d, i)) is { } inner) return inner;
        return null;
    }

    /// <summary>
    /// Always oldest first, whatever order the grid shows.
    /// </summary>
    List<Clip> Selected() => ClipGrid.SelectedItems.Cast<ClipVm>().Select(v => v.Clip).OrderBy(c => c.Created).ToList();

    void OnGridSelection(object? sender, SelectionChangedEventArgs e) => SelectionUi();

    /// <summary>
    /// Rebuilds the status line (visible count, total size, pending work, selected count) and the
    /// button labels. Sizes above 1024 MB are passed to the GB text divided by 1024.
    /// </summary>
    void SelectionUi()
    {
        int n = ClipGrid.SelectedItems.Count;
        var visible = Visible();
        var sizeMb = visible.Sum(c => c.SizeMb);
        var sz = sizeMb > 1024 ? Loc.T("size.gb", sizeMb / 1024) : Loc.T("size.mb", sizeMb);
        var show = Loc.Plural("plural.clip", visible.Count) + " · " + sz;
        var pending = _win.PendingSummary();
        if (pending is { Length: > 0 }) show += "   ·   " + pending;
        if (n > 0)
        {
            show += "\n" + Loc.T("clips.selected", n);
            MontageText.Text = Loc.T("clips.montage_selected", n);
        }
        else
        {
            var sessions = SelectedSessions();
            // Montage label follows what OnMontage would use: selected clips, one session, several
            // sessions, or all visible clips.
            MontageText.Text = OneSession() is not null ? Loc.T("clips.montage_session")
                : sessions.Count > 0 ? Loc.Plural("plural.montage_sessions", sessions.Count) : Loc.T("clips.montage");
        }
        // A running progress bar or a hint keeps its own status text.
        if (Progress.Visibility != Visibility.Visible && _hint is null) Status.Text = show;
        // Hidden, not Collapsed, so the toolbar keeps the button's space and does not shift.
        DeleteBtn.Visibility = n > 0 ? Visibility.Visible : Visibility.Hidden;
        EditText.Text = n > 0 ? Loc.T("clips.edit_n", n) : Loc.T("clips.edit");
        DeleteText.Text = Loc.T("clips.delete_n", n);
    }

    void OnFolder(object sender, RoutedEventArgs e)
    {
        var dir = OneSession()?.Folder;
        // Falls back to the library folder when no single session is selected or its folder no
        // longer exists.
        Links.OpenFolder((dir is not null && Directory.Exists(dir)) ? dir : _win.Lib.Dir);
    }

    void OnGridOpen(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A double click on the star only toggles it; it does not open the editor.
        if (ClipVm.OnStar(e.OriginalSource as DependencyObject)) return; // let the star toggle
        if ((e.OriginalSource as FrameworkElement)?.DataContext is ClipVm { } vm)
            _win.EditClip(vm.Clip, Visible());
    }

    /// <summary>
    /// Unfavourites all only when every clip is already a favourite, otherwise favourites all; the
    /// change event then reloads this page if it is visible.
    /// </summary>
    void ToggleFavourite(List<Clip> clips)
    {
        if (clips.Count == 0) return;
        _win.Lib.SetFavourite(clips, !clips.All(c => c.Favourite));
        _win.RaiseLibraryChanged();
    }

    void OnGridKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Delete asks for confirmation in DeleteClips; F acts only with no modifier held and C
        // only with exactly Ctrl.
        if (e.Key == System.Windows.Input.Key.Delete) { DeleteClips(Selected()); e.Handled = true; }
        else if (e.Key == System.Windows.Input.Key.Escape) { ClipGrid.SelectedItems.Clear(); e.Handled = true; }
        else if (e.Key == System.Windows.Input.Key.C && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
        { CopyClips(Selected()); e.Handled = true; }
        else if (e.Key == System.Windows.Input.Key.F && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None)
        { ToggleFavourite(Selected()); e.Handled = true; }
    }

    void OnGridMenu(object sender, ContextMenuEventArgs e)
    {
        // Right-clicking outside a row shows no menu.
        if ((e.OriginalSource as FrameworkElement)?.DataContext is not ClipVm vm) { e.Handled = true; return; }
        // Right-clicking an unselected row makes it the only selection; a row that is already
        // selected keeps the multi-selection.
        if (!ClipGrid.SelectedItems.Contains(vm)) { ClipGrid.SelectedItems.Clear(); ClipGrid.SelectedItems.Add(vm); }
        // The menu is rebuilt on each open so its counts match the selection; open and
        // show-in-folder act on the clicked clip only.
        var clips = Selected();
        var menu = ClipGrid.ContextMenu!;
        menu.Items.Clear();
        menu.Items.Add(Item(Loc.T("clips.open"), () => _win.OpenClip(vm.Clip)));
        menu.Items.Add(Item(Loc.T("clips.show_folder"), () => MainWindow.ShowInFolder(vm.Clip.Path)));
        menu.Items.Add(Item(Loc.T("clips.copy_n", clips.Count), () => CopyClips(clips)));
        var fav = Item(clips.All(c => c.Favourite) ? Loc.T("clips.favourite_remove") : Loc.T("clips.favourite_add"), () => ToggleFavourite(clips));
        fav.InputGestureText = "F";
        menu.Items.Add(fav);
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(Loc.T("clips.edit_n", clips.Count), () => _win.OpenEditor(clips)));
        // OnMontage reads Selected() again when clicked instead of using this menu's list.
        menu.Items.Add(Item(Loc.T("clips.montage_selected", clips.Count), () => OnMontage(this, new RoutedEventArgs())));
        menu.Items.Add(Item(Loc.T("clips.compress_n", clips.Count), () => Compress(clips)));
        menu.Items.Add(new Separator());
        foreach (var m in Sharing.ExportItems(k => ExportClips(clips, k))) menu.Items.Add(m);
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(Loc.T("clips.delete_n", clips.Count), () => DeleteClips(clips)));

        MenuItem Item(string header, Action act)
        {
            var m = new MenuItem { Header = header };
            m.Click += (_, _) => act();
            return m;
        }
    }

    void OnDelete(object sender, RoutedEventArgs e) => DeleteClips(Selected());

    // No selection → edit up to 50 of the visible clips, oldest first.
    void OnEdit(object sender, RoutedEventArgs e)
    {
        var clips = Selected();
        if (clips.Count == 0) clips = Visible().OrderBy(c => c.Created).Take(50).ToList();
        // Both the selection and the visible list were empty.
        if (clips.Count == 0) { Dialog.Info(_win, Loc.T("editor.title"), Loc.T("montage.nothing")); return; }
        _win.OpenEditor(clips);
    }

    void DeleteClips(List<Clip> clips)
    {
        if (clips.Count == 0) return;
        if (!Dialog.Ask(_win, Loc.T("clips.delete_title"), Loc.Plural("plural.delete_confirm", clips.Count), Loc.T("clips.delete_yes"))) return;
        // Removes each clip, then does a full reload so the session list is rebuilt as well, and
        // refreshes the home page's recent list.
        foreach (var c in clips) _win.Lib.Remove(c, true);
        Reload();
        _win.Home.ReloadRecent();
    }

    void OnMontage(object sender, RoutedEventArgs e)
    {
        var picked = Selected();
        // Without a selection all visible clips go into the montage, oldest first.
        var clips = picked.Count > 0 ? picked : Visible().OrderBy(c => c.Created).ToList();
        if (clips.Count == 0) { Dialog.Info(_win, Loc.T("montage.title"), Loc.T("montage.nothing")); return; }
        var sessions = SelectedSessions();
        var one = OneSession();
        var dir = one?.Folder is { } d && Directory.Exists(d) ? d : _win.Lib.Dir;
        // The file name uses the session id without leading '~' characters; with several sessions
        // it uses the first id and the count of the others, e.g. ids "~s1", "s2", "s3" give "s1"
        // and 2.
        var name = one is not null ? Loc.T("montage.file", one.Id.TrimStart('~'))
            : sessions.Count > 0 ? Loc.T("montage.file_more", sessions[0].Id.TrimStart('~'), sessions.Count - 1)
            : Loc.T("montage.file", DateTime.Now.ToString("yyyy-MM-dd HH-mm"));
        var outPath = Montage.AskPath(_win, dir, name);
        if (outPath is null) return;
        // The button stays disabled until the done callback runs, so a second montage cannot start
        // meanwhile.
        MontageBtn.IsEnabled = false;
        Progress.Value = 0;
        Progress.Visibility = Visibility.Visible;
        Status.Text = Loc.Plural("plural.montage_building", clips.Count);
        // Progress p is multiplied by 100 to fit the bar's range; on failure the normal selection
        // status returns.
        Montage.Build(_win, clips.Select(c => new Cut(c, 0, double.MaxValue, null)).ToList(), outPath, finishFirst: false,
            (p, text) => { Progress.Value = p * 100; Status.Text = text; },
            (ok, _) => { MontageBtn.IsEnabled = true; Progress.Visibility = Visibility.Collapsed; if (ok) Status.Text = Loc.T("montage.done", outPath); else SelectionUi(); },
            "montage", attended: true);
    }

    /// Transient status line; null restores the normal one.
    public void Hint(string? text)
    {
        // Clearing the hint redraws the normal status at once through SelectionUi.
        _hint = text;
        if (text is null) SelectionUi(); else Status.Text = text;
    }

    /// <summary>
    /// Compression starts only once _win.WhenFinished lets these clips through.
    /// </summary>
    void Compress(List<Clip> clips) => _win.WhenFinished(clips, () => CompressNow(clips));

    void CompressNow(List<Clip> clips)
    {
        // Clips already compressed are skipped.
        clips = clips.Where(c => !c.Compressed).ToList();
        if (clips.Count == 0) { Dialog.Info(_win, Loc.T("compress.title"), Loc.T("compress.already")); return; }
        Progress.Value = 0;
        Progress.Visibility = Visibility.Visible;
        // Settings and library are read on the UI thread before the worker starts.
        var s = _win.S;
        var lib = _win.Lib;
        // Ids are marked under the shared lock before the thread starts; each is cleared after its
        // own attempt, even when compression throws.
        lock (_win.Compressing) _win.Compressing.UnionWith(clips.Select(c => c.Id));
        var work = Bg.Work();
        new Thread(Bg.Guard(() =>
        {
            using (work)
            {
                double saved = 0;
                int done = 0;
                for (int i = 0; i < clips.Count; i++)
                {
                    bool ok = false;
                    double delta = 0;
                    // A failure is logged and the loop continues; the clip still advances progress
                    // but is not counted as done.
                    try { (ok, delta) = ClipTools.CompressExisting(s, lib, clips[i], false); }
                    catch (Exception ex) { Log.Error("compress failed: " + clips[i].Path, ex); }
                    lock (_win.Compressing) _win.Compressing.Remove(clips[i].Id);
                    done += ok ? 1 : 0; saved += delta;
                    // k and sv are copies for this iteration, so the queued update shows these
                    // values and not those of a later pass.
                    var k = i + 1;
                    var sv = saved;
                    Dispatcher.BeginInvoke(() =>
                    {
                        Progress.Value = 100.0 * k / clips.Count;
                        Status.Text = Loc.T("compress.progress", k, clips.Count, sv);
                    });
                }
                // The full Reload runs first and sets the normal status, which the done message
                // then replaces.
                Dispatcher.BeginInvoke(() => { Progress.Visibility = Visibility.Collapsed; Reload(); Status.Text = Loc.T("compress.done", done, clips.Count, saved); });
            }
        }) ) { IsBackground = true, Name = "compress" }.Start();
    }
}
