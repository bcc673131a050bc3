/*
 * Home page code-behind that mirrors the recorder controller's events (state changes, log lines,
 * kills, saved clips and, in dev builds, preview frames) into a status tile, a facts line, a
 * capped log list, a profile panel, library-wide clip stats and the clip list of one session.
 * Controller events and a one-second background timer both feed RefreshFacts, which reads the
 * _kills and _clips counters kept here. ShowProfile and ShowLink fill the profile panel, and
 * RefreshClipStats decides whether the panel stays up, so it must run after ShowLink. _profile is
 * checked inside async image callbacks to drop results from an older profile. _shownSession keeps
 * the listed session fixed while a recording runs.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using OpenCvSharp;
using BriteRia.Clips.Core;

namespace BriteRia.Clips;

public partial class HomePage : UserControl
{
    /// <summary>
    /// Owning window; settings (S), controller (Ctl), library (Lib), API client and navigation are
    /// all reached through it.
    /// </summary>
    private readonly MainWindow _win;
    /// <summary>
    /// Only OnKill changes this, adding each reported batch; this class never resets it.
    /// </summary>
    private int _kills;
    private int _clips;
    /// <summary>
    /// Tick count of the last preview frame that was drawn; OnPreviewWorker posts its UI work to
    /// the Dispatcher, so reads and writes here go through Interlocked.
    /// </summary>
    private long _lastPreview;
    /// <summary>
    /// View models behind the Recent list, kept so opening a clip and RefreshPending use the same
    /// list that is on screen.
    /// </summary>
    private List<ClipVm> _recent = new();
    private readonly SessionSummaryView _summary;
    /// <summary>
    /// Besides feeding the panel, async image loads compare against this to discard results meant
    /// for an older profile.
    /// </summary>
    private PlayerProfile? _profile;
    /// <summary>
    /// Can be set without a profile; RefreshClipStats uses it to decide whether clip stats alone
    /// keep the panel visible.
    /// </summary>
    private string? _profileName;
    private BradafenLink? _link;
    /// <summary>
    /// Last detection message logged: null before the first OnDetection, empty while detection is
    /// fine.
    /// </summary>
    private string? _detectionNote;
    /// <summary>
    /// Id of the session whose clips are listed; null when no session qualifies.
    /// </summary>
    private string? _shownSession;

    public HomePage(MainWindow win)
    {
        _win = win;
        InitializeComponent();
        // Built after InitializeComponent, because SummaryHost exists only once the XAML has
        // loaded.
        _summary = new SessionSummaryView(win) { Margin = new Thickness(0, 0, 0, 16) };
        SummaryHost.Content = _summary;
        Auto.IsChecked = win.S.AutoRecord;

        var ctl = win.Ctl;
        ctl.StateChanged += OnState;
        ctl.LogMsg += AddLog;
        ctl.Kill += OnKill;
        ctl.ClipSaved += OnClip;
        // Only dev builds get the live preview; other builds hide the Vision tab entirely.
        if (BuildInfo.Dev)
        {
            ctl.Preview += OnPreviewWorker;
            // Showing or hiding the page changes whether a preview is wanted, so the shared flag
            // is recomputed.
            IsVisibleChanged += (_, _) => PreviewUi();
        }
        else
        {
            TabVision.Visibility = Visibility.Collapsed;
        }
        // Posted to the Dispatcher so AddLog, which edits LogList, runs on the UI thread whatever
        // thread reports the failure.
        Bg.Failed += (name, ex) => Dispatcher.BeginInvoke(() => AddLog(Loc.T("log.internal_error", name, ex.Message), "err"));

        // Ticks once a second at Background priority on this page's Dispatcher, keeping the
        // elapsed recording time in the facts line moving between events.
        new System.Windows.Threading.DispatcherTimer(TimeSpan.FromSeconds(1), System.Windows.Threading.DispatcherPriority.Background, (_, _) => RefreshFacts(), Dispatcher).Start();
        // Events raised before the page loaded were missed, so loading rebuilds the recent list
        // and replays the controller's current state.
        Loaded += (_, _) => { ReloadRecent(); OnState(ctl.State, ctl.Detail); };
    }

    // Shared profile panel - fed from the sign-in result, or blank until one
    // comes in (a recording started from the tray on its own, say).
    private Brush Res(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// Collapses every optional part first and re-shows only what has data; ShowLink and
    /// RefreshClipStats run before the null check so a link notice and clip stats still appear
    /// without a profile.
    /// </summary>
    public void ShowProfile(PlayerProfile? p, string? name, BradafenLink? link = null)
    {
        _profile = p;
        _profileName = name;
        _link = link;
        ProfileName.Text = name ?? "";
        BadgeBox.Visibility = ProfileRank.Visibility = ProfileSub.Visibility = ProfileOpen.Visibility
            = RolesList.Visibility = ProfileStats.Visibility = ProfileHint.Visibility = Visibility.Collapsed;
        ShowLink(link);
        // RefreshClipStats reads LinkBox.Visibility to decide on the panel, so it has to come
        // after ShowLink.
        RefreshClipStats();
        if (p == null) return;
        BadgeBox.Visibility = Visibility.Visible;
        ProfileRank.Text = p.WardogLevel is { } level ? Loc.T("profile.wardog_level", level) : "";
        ProfileRank.Visibility = ProfileRank.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Minutes become whole hours by integer division: 125 minutes shows 2; null or zero hides
        // the line.
        ProfileSub.Text = p.PlaytimeMinutes is > 0 ? Loc.T("profile.playtime", (p.PlaytimeMinutes.Value / 60).ToString("N0", Loc.Culture)) : "";
        ProfileSub.Visibility = ProfileSub.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        ProfileOpen.Visibility = p.Url.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Cleared before the async load; the callback sets the image only if this profile is still
        // current, so a slow earlier load can't overwrite a newer one.
        RankBadge.Source = null;
        RemoteImages.Load(_win.Api, p.RankIcon, img =>
        {
            if (_profile == p) RankBadge.Source = img;
        });

        RolesList.Items.Clear();
        foreach (var r in p.Roles)
            RolesList.Items.Add(RoleTile(r, p));
        RolesList.Visibility = p.Roles.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // The community record shows through the same tiles, with a note
        // saying where the numbers come from.
        ProfileStats.Children.Clear();
        if (p.Cash is { } cash) ProfileStats.Children.Add(Stat(Loc.T("profile.cash"), "$" + cash.ToString("N0", Loc.Culture)));
        if (p.Gold is { } gold) ProfileStats.Children.Add(Stat(Loc.T("profile.gold"), gold.ToString("N0", Loc.Culture)));
        if (p.Community is { } c)
        {
            if (c.Kills is { } k) ProfileStats.Children.Add(Stat(Loc.T("profile.kills"), k.ToString("N0", Loc.Culture)));
            // With zero deaths the ratio falls back to the kill count: 12 kills, 0 deaths shows
            // 12.00; 12 kills, 5 deaths shows 2.40.
            if (c.Kills is { } kk && c.Deaths is { } d) ProfileStats.Children.Add(Stat("K/D", (d > 0 ? (double)kk / d : kk).ToString("0.00", Loc.Culture)));
            if (c.Headshots is { } hs) ProfileStats.Children.Add(Stat(Loc.T("profile.headshots"), hs.ToString("N0", Loc.Culture)));
        }
        ProfileStats.Visibility = ProfileStats.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (p.Community != null) ProfileStats.ToolTip = Loc.T("profile.community_hint");

        // Only level, roles and cash count as data here; gold or a community record alone still
        // counts as no data.
        bool noData = p.WardogLevel == null && p.Roles.Count == 0 && p.Cash == null;
        // No link: the link hint shows only when there is no data. Linked but hidden: the hidden
        // note. Any other case shows no hint.
        ProfileHint.Text = link == null ? (noData ? Loc.T("profile.link_hint") : "")
            : link is { Hidden: true, State: "linked" } ? Loc.T("bradafen.hidden_note") : "";
        ProfileHint.Visibility = ProfileHint.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // The notice under the league identity. Linked players see nothing - the
    // profile itself is the proof.
    private void ShowLink(BradafenLink? link)
    {
        // Reset first so a later call with a null or linked state leaves no stale notice behind.
        LinkPerks.Children.Clear();
        LinkBox.Visibility = Visibility.Collapsed;
        if (link == null || link.State == "linked") return;

        // Three layouts: disconnected, failing, and any other non-linked state, which gets the
        // invitation with perks.
        bool failing = link.State == "failing";
        bool gone = link.State == "disconnected";
        LinkHead.Kind = gone ? "unplug" : failing ? "alert" : "link";
        LinkHead.Text = Loc.T(gone ? "bradafen.gone_title" : failing ? "bradafen.failing_title" : "bradafen.link_title");
        // For disconnected or failing, a message carried on the link wins over the stock text.
        LinkText.Text = gone || failing ? (link.Message ?? Loc.T(gone ? "bradafen.gone_text" : "bradafen.failing_text")) : Loc.T("bradafen.link_text");

        if (!gone && !failing)
            foreach (var key in new[] { "bradafen.perk_rank", "bradafen.perk_wallet", "bradafen.perk_profile" })
                LinkPerks.Children.Add(Perk(Loc.T(key)));
        LinkPerks.Visibility = LinkPerks.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Failing uses the subdued fill and a ghost button; the other two use the pointer tint and
        // a primary button.
        LinkBox.Background = Res(failing ? "SubFill" : "PointerTint");
        LinkBox.BorderBrush = Res(failing ? "SubEdge" : "PointerEdge");
        LinkButton.Style = (Style)Application.Current.Resources[failing ? "Ghost" : "Primary"];
        LinkButtonIcon.Kind = gone ? "rotate-ccw" : "external";
        LinkButtonText.Text = Loc.T(gone ? "bradafen.reconnect" : failing ? "bradafen.open_account" : "bradafen.link_button");
        // Disconnected points at the reconnect target, the rest at the link URL; an empty target
        // hides the button, and Tag carries it to OnLinkClick.
        string target = gone ? link.ReconnectTarget : link.LinkUrl;
        LinkButton.Visibility = target.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        LinkButton.Tag = target;
        LinkBox.Visibility = Visibility.Visible;
    }

    private FrameworkElement Perk(string text)
    {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var tick = new LucideIcon { Kind = "check", Width = 14, Height = 14, Margin = new Thickness(0, 2, 8, 0), VerticalAlignment = VerticalAlignment.Top };
        // Resource references rather than fixed brushes, so the tick and label follow a theme
        // change.
        tick.SetResourceReference(LucideIcon.ForegroundProperty, "Pointer");
        DockPanel.SetDock(tick, Dock.Left);
        row.Children.Add(tick);
        var label = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13 };
        label.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        row.Children.Add(label);
        return row;
    }

    private void OnLinkClick(object sender, RoutedEventArgs e)
    {
        // Reads the target ShowLink stored in Tag; an empty or missing value does nothing.
        if (LinkButton.Tag is string url && url.Length > 0) _win.OpenBradafenLink(url);
    }

    private void RefreshClipStats()
    {
        var sessions = _win.Lib.Sessions();
        // Clips from every session are pooled into one session so the summary covers the whole
        // library. The pool has no folder, like the folderless groups Library.Sessions makes.
        var s = SessionSummary.Of(new Session("all", sessions.SelectMany(x => x.Clips).ToList(), null!));
        ClipStats.Children.Clear();
        if (s.Clips > 0)
        {
            ClipStats.Children.Add(Stat(Loc.T("profile.clips"), s.Clips.ToString("N0", Loc.Culture)));
            if (s.Kills > 0) ClipStats.Children.Add(Stat(Loc.T("summary.kills"), s.Kills.ToString("N0", Loc.Culture)));
            // Multikill tiles run from the smallest size up, each labelled with the tag name for
            // that kill count.
            foreach (var (kills, count) in s.Multikills.OrderBy(m => m.Size))
                ClipStats.Children.Add(Stat(Tags.Name(Tags.For(kills)), count.ToString("N0", Loc.Culture)));
            // Assists come from the library's own total, not from the pooled summary.
            if (_win.Lib.AssistsTotal is var assists && assists > 0)
                ClipStats.Children.Add(Stat(Loc.T("profile.assists"), assists.ToString("N0", Loc.Culture)));
            // Headshots are shown only when the summary reports the kill feed as known.
            if (s.FeedKnown && s.Headshots > 0) ClipStats.Children.Add(Stat(Loc.T("summary.headshots"), s.Headshots.ToString("N0", Loc.Culture)));
            // Distance and weapon are joined and empty parts dropped, so a clip with no weapon
            // shows the distance text alone.
            if (s.LongestMeters > 0) ClipStats.Children.Add(Stat(Loc.T("summary.longest"), string.Join(" · ", new[] { Loc.T("unit.meters", s.LongestMeters), s.LongestWeapon }.Where(x => x.Length > 0))));
            // The first entry of the summary's weapon list is shown, with its count.
            if (s.Weapons.Count > 0) ClipStats.Children.Add(Stat(Loc.T("profile.top_weapon"), $"{s.Weapons[0].Name} ×{s.Weapons[0].Count}"));
            // Counts sessions holding at least one clip that is not an edit.
            if (sessions.Count(x => x.Clips.Any(c => !SessionSummary.IsEdit(c))) is var n && n > 0)
                ClipStats.Children.Add(Stat(Loc.T("profile.sessions"), n.ToString("N0", Loc.Culture)));
        }
        bool has = ClipStats.Children.Count > 0;
        ClipStatsBox.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        // keeps the panel up for a saved account when there are clip stats or
        // a link notice to show, even without a profile
        bool linkNotice = LinkBox.Visibility == Visibility.Visible;
        // && binds tighter than ||: visible with a profile, or with a name plus either clip stats
        // or a link notice.
        ProfilePanel.Visibility = _profile != null || (has || linkNotice) && _profileName != null ? Visibility.Visible : Visibility.Collapsed;
    }

    // Code-behind tile so each icon loads through the shared cache.
    private FrameworkElement RoleTile(RoleLevel r, PlayerProfile p)
    {
        var icon = new Image { Width = 18, Height = 18, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
        // Same staleness guard as the rank badge: the icon is set only if this profile is still
        // shown.
        RemoteImages.Load(_win.Api, r.Icon, img =>
        {
            if (_profile == p) icon.Source = img;
        });
        var head = new DockPanel();
        var level = new TextBlock { Text = r.Level.ToString(Loc.Culture), FontWeight = FontWeights.SemiBold, Foreground = Res("InkBright"), FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
        Typography.SetNumeralAlignment(level, FontNumeralAlignment.Tabular);
        DockPanel.SetDock(level, Dock.Right);
        head.Children.Add(level);
        head.Children.Add(icon);
        head.Children.Add(new TextBlock { Text = r.Name, FontSize = 12, Foreground = Res("InkSoft"), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
        var stack = new StackPanel();
        stack.Children.Add(head);
        // Level over max, clamped to 0..1: level 3 of 10 fills 0.3 of the bar; a missing or zero
        // max leaves it empty.
        double frac = r.MaxLevel is > 0 ? Math.Clamp((double)r.Level / r.MaxLevel.Value, 0, 1) : 0;
        var bar = new Grid { Height = 3, Margin = new Thickness(0, 6, 0, 0) };
        // Faint white track at alpha 31 behind the fill.
        bar.Children.Add(new Border { Background = new SolidColorBrush(Color.FromArgb(31, 255, 255, 255)), CornerRadius = new CornerRadius(2) });
        var fill = new Border { Background = Res("InkSoft"), CornerRadius = new CornerRadius(2), HorizontalAlignment = HorizontalAlignment.Left };
        // The bar's width is known only after layout, so the fill is resized on every size change.
        bar.SizeChanged += (_, e) => fill.Width = e.NewSize.Width * frac;
        bar.Children.Add(fill);
        stack.Children.Add(bar);

        return new Border
        {
            Child = stack,
            Padding = new Thickness(9, 7, 9, 8),
            Margin = new Thickness(0, 0, 6, 6),
            CornerRadius = new CornerRadius(10),
            Background = Res("SubFill"),
            BorderBrush = Res("SubEdge"),
            BorderThickness = new Thickness(1),
            ToolTip = r.MaxLevel is { } max ? $"{r.Name}: {r.Level} / {max}" : r.Name
        };
    }

    // Plain label first, figure under it.
    private FrameworkElement Stat(string label, string value)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 0, 18, 4) };
        stack.Children.Add(new TextBlock { Text = label, Style = (Style)Application.Current.Resources["Label"] });
        var figure = new TextBlock { Text = value, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Res("InkBright"), Margin = new Thickness(0, 2, 0, 0) };
        // Tabular digits keep figures in neighbouring tiles the same width.
        Typography.SetNumeralAlignment(figure, FontNumeralAlignment.Tabular);
        stack.Children.Add(figure);
        return stack;
    }

    private void OnProfileOpen(object sender, RoutedEventArgs e)
    {
        // Opens only when the profile has a non-empty URL, passing the API base along with it.
        if (_profile?.Url is { Length: > 0 } url) Links.OpenSitePage(url, _win.Api.Base);
    }

    /// <summary>
    /// Maps a controller state to headline, detail text, status dot colour and tray tooltip, then
    /// syncs the record button, the auto switch, the facts line and the session tile.
    /// </summary>
    private void OnState(RecState state, string? detail)
    {
        var s = _win.S;
        var ctl = _win.Ctl;

        string head, text;
        Brush dot;
        string tipWord;
        if (state == RecState.Recording)
        {
            var o = ctl.Session?.Output;
            // The output index is shown one-based; with no session output the size text is empty.
            var size = o == null ? "" : Loc.T("home.where", o.Idx + 1, o.Width, o.Height, s.Fps);
            head = Loc.T("home.head.recording");
            tipWord = Loc.T("tray.tip.recording");
            dot = Res("Down");
            text = s.ManualClips ? Loc.T("home.text.recording", size, s.Hotkey, s.ManualSecs) : Loc.T("home.text.recording_auto", size);
        }
        else if (state == RecState.Waiting && detail == Loc.T("state.restarting"))
        {
            // Restarting is a Waiting state whose detail equals the localized restart text, so it
            // has to be tested before plain Waiting.
            head = Loc.T("home.head.restarting"); tipWord = Loc.T("tray.tip.restarting"); dot = Res("Warn");
            text = Loc.T("home.text.restarting");
        }
        else if (state == RecState.Stopping)
        {
            head = Loc.T("home.head.stopping"); tipWord = Loc.T("tray.tip.stopping"); dot = Res("Warn");
            text = Loc.T("home.text.stopping");
        }
        else if (state == RecState.Waiting)
        {
            head = Loc.T("home.head.waiting"); tipWord = Loc.T("tray.tip.waiting"); dot = Res("Up");
            text = Loc.T("home.text.waiting");
        }
        else
        {
            head = Loc.T("home.head.idle"); tipWord = Loc.T("tray.tip.idle"); dot = Res("InkFaint");
            text = Loc.T("home.text.idle");
        }
        Headline.Text = head;
        Detail.Text = text;
        Dot.Fill = dot;
        RecordText.Text = state == RecState.Recording ? Loc.T("home.btn.stop") : Loc.T("home.btn.start");
        RecordIcon.Kind = state == RecState.Recording ? "stop" : "play";
        RecordBtn.Style = (Style)Application.Current.Resources[state == RecState.Recording ? "Stop" : "Primary"];
        System.Windows.Automation.AutomationProperties.SetName(RecordBtn, RecordText.Text);
        // Disabled while stopping, so no second stop or start can be issued mid-shutdown.
        RecordBtn.IsEnabled = state != RecState.Stopping;

        // Brings the switch in line with the setting (changed from the tray,
        // say) without firing its own handler.
        if (Auto.IsChecked != s.AutoRecord)
        {
            // Unhooked while the value is set, so SetAuto isn't called back and OnState isn't
            // re-entered.
            Auto.Checked -= OnAutoToggled;
            Auto.Unchecked -= OnAutoToggled;
            Auto.IsChecked = s.AutoRecord;
            Auto.Checked += OnAutoToggled;
            Auto.Unchecked += OnAutoToggled;
        }
        _win.UpdateTray(state, tipWord);
        RefreshFacts();
        if (state != RecState.Recording) ShowLastSession(false); // a dead tile would still list kills from the ended session
    }

    private void RefreshFacts()
    {
        var ctl = _win.Ctl;
        var parts = new List<string>();
        if (ctl.Recording)
        {
            int el = (int)(DateTime.Now - ctl.StartedAt).TotalSeconds;
            // Elapsed seconds as h:mm:ss: 3725 seconds shows 1:02:05.
            parts.Add(Loc.T("home.facts.time", $"{el / 3600}:{el / 60 % 60:D2}:{el % 60:D2}"));
        }
        // During a recording the count shows even at zero clips.
        if (_clips > 0 || ctl.Recording) parts.Add(Loc.Plural("plural.clip", _clips));
        // Read the session the recorder announced before our own settings: a
        // preference changed while a session is live must not read as part of it.
        bool detector = ctl.Session?.DetectorConfirmed ?? _win.S.Scales.Count > 0;
        // A session that has no detection says it is waiting; otherwise it reports auto when the
        // detector is confirmed, or when no session exists and scales are saved.
        if (ctl.Session is { HasDetection: false }) parts.Add(Loc.T("home.facts.waiting_site"));
        else parts.Add(detector ? Loc.T("home.facts.auto") : Loc.T("home.facts.learning"));
        Facts.Text = string.Join("   ·   ", parts);
        KillsAnswer.Text = _kills.ToString();
    }

    public void Toggle()
    {
        var ctl = _win.Ctl;
        if (ctl.Recording)
        {
            // Unchecking Auto runs OnAutoToggled, which switches auto mode off through SetAuto
            // before Stop is called.
            if (ctl.Mode == "auto") Auto.IsChecked = false;
            ctl.Stop();
        }
        else ctl.StartManual();
    }

    private void OnRecordClick(object sender, RoutedEventArgs e)
    {
        Toggle();
    }

    // Re-sends the current state so the tile, tray tooltip and auto toggle
    // all catch up to a recording that is already underway.
    public void RefreshState() => OnState(_win.Ctl.State, _win.Ctl.Detail);

    private void OnAutoToggled(object sender, RoutedEventArgs e)
    {
        _win.Ctl.SetAuto(Auto.IsChecked == true);
        OnState(_win.Ctl.State, _win.Ctl.Detail);
    }

    /// <summary>
    /// Every line goes to the log file at its level ("ok" counts as info), then into the on-screen
    /// list.
    /// </summary>
    public void AddLog(string text, string level = "info")
    {
        switch (level)
        {
            case "err": Log.Error(text); break;
            case "warn": Log.Warn(text); break;
            default: Log.Info(text); break;
        }
        // Brushes are chosen at the point of writing, so a switched theme
        // never recolours an already-written row.
        Brush brush = level switch
        {
            "ok" => Res("Up"),
            "warn" => Res("Warn"),
            "err" => Res("Down"),
            _ => Res("InkSoft")
        };
        var row = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13 };
        row.Inlines.Add(new System.Windows.Documents.Run(Fmt.ClockTime(DateTime.Now) + "   ") { Foreground = Res("InkFaint") });
        row.Inlines.Add(new System.Windows.Documents.Run(text) { Foreground = brush });
        // Newest rows go on top, and the list is trimmed from the bottom to 300 rows.
        LogList.Items.Insert(0, row);
        while (LogList.Items.Count > 300) LogList.Items.RemoveAt(LogList.Items.Count - 1);
        // Errors also raise a desktop notification.
        if (level == "err")
            _win.Notify(Loc.T("notify.problem"), text);
    }

    /// <summary>
    /// Logs only on change: null to ok is silent, ok to a reason logs a warning, and a reason back
    /// to ok logs that detection is on.
    /// </summary>
    public void OnDetection(bool ok, string why)
    {
        string note = ok ? "" : why;
        if (note == _detectionNote) return;
        bool first = _detectionNote == null;
        _detectionNote = note;
        if (ok)
        { if (!first) AddLog(Loc.T("log.detect_on"), "ok"); }
        else AddLog(_win.S.ManualClips ? Loc.T("log.detect_wait", why, _win.S.Hotkey)
            : Loc.T("log.detect_wait_nokey", why), "warn");
        RefreshFacts();
    }

    private void OnKill(int added, string tag)
    {
        _kills += added;
        RefreshFacts();
        // A plain KILL gets the generic line; any other tag is logged by its display name.
        AddLog(tag != "KILL" ? Loc.T("log.kill_tag", Tags.Name(tag)) : Loc.T("log.kill"), "warn");
    }

    private void OnClip(Clip clip)
    {
        _clips++;
        RefreshFacts();
        // Tells the window the library changed so other views can reload.
        _win.RaiseLibraryChanged();
        _win.Notify(Loc.T("notify.clip_saved", Tags.Name(clip.Tag)), Loc.T("notify.clip_text", clip.Duration, clip.SizeMb));
    }

    // Throttle first, decode second: turning every rejected hand-off into a
    // WPF bitmap is precisely the work the throttle exists to stop.
    private void OnPreviewWorker(Mat roi, Detection d)
    {
        // A frame within 180 ms of the last drawn one is dropped unless it has hits: last drawn at
        // 1000, a hitless frame at 1100 is dropped, while one with hits is drawn.
        long now = Environment.TickCount64;
        if (now - Interlocked.Read(ref _lastPreview) < 180 && d.Count == 0)
        {
            roi.Dispose(); // a rejected hand-off owns the Mat too
            return;
        }
        Interlocked.Exchange(ref _lastPreview, now); // spends the slot only once it actually draws

        // The bitmap is copied out before the Mat is released, so the posted work never touches
        // the Mat.
        var bmp = Fmt.FromGray(roi); // own copy before the Mat is disposed
        roi.Dispose();

        // Posted to the UI thread; the visibility check runs there, because the tab or page may
        // have been hidden since.
        Dispatcher.BeginInvoke(() =>
        {
            // Hidden tab or window: nothing to draw into
            if (VisionView.Visibility != Visibility.Visible || !IsVisible) return;
            Preview.SetImage(bmp);
            Preview.SetOverlays(d.Hits.Select(h => (new System.Windows.Int32Rect(h.X, h.Y, h.W, h.H), Res("Up"), "")).ToList());
            // Without a session the meter compares against a fixed 0.86.
            Meter.Set(d.Best, _win.Ctl.Session?.Threshold ?? 0.86);
            MeterText.Text = Loc.T("home.match", d.Best, d.Count);
        });
    }

    private void OnTab(object sender, RoutedEventArgs e)
    {
        if (RecentView == null) return; // first Checked fires during InitializeComponent
        bool recent = TabRecent.IsChecked == true;
        RecentView.Visibility = recent ? Visibility.Visible : Visibility.Collapsed;
        VisionView.Visibility = recent ? Visibility.Collapsed : Visibility.Visible;
        // Switching tabs changes whether the Vision view is on screen, so the preview flag is
        // recomputed.
        PreviewUi();
    }

    // The shared flag asks for a live picture; it is wanted only while this
    // page and its Vision tab are both on screen.
    private void PreviewUi()
    {
        // Always false outside dev builds.
        bool want = BuildInfo.Dev && IsVisible && VisionView.Visibility == Visibility.Visible;
        LiveSession.PreviewWanted = want;
    }

    private void OnAllClips(object sender, RoutedEventArgs e) => _win.Go(1);

    private void OnRecentOpen(object sender, MouseButtonEventArgs e)
    {
        // Double-clicking a clip's star must not also open it
        if (ClipVm.OnStar(e.OriginalSource as DependencyObject)) return;
        // The whole recent list is handed over along with the chosen clip.
        if (Recent.SelectedItem is ClipVm vm) _win.EditClip(vm.Clip, _recent.Select(v => v.Clip).ToList());
    }

    // Ctrl+C copies the highlighted recording as a file, for pasting into chat
    private void OnRecentKey(object sender, KeyEventArgs e)
    {
        // Modifiers must equal Control exactly, so Ctrl+Shift+C is ignored.
        if (e.Key != Key.C || Keyboard.Modifiers != ModifierKeys.Control || Recent.SelectedItem is not ClipVm vm) return;
        // The copy reports back a note, which is logged only when it is not empty.
        Sharing.CopyClips(_win, new[] { vm.Clip }, note => { if (note.Length > 0) AddLog(note); });
        e.Handled = true;
    }

    public void RefreshPending()
    {
        // Passes the refresh on to each listed clip's view model.
        foreach (var clip in _recent) clip.RefreshPending();
    }

    // A recording could have arrived while none of this was up, so every way
    // back onto Home refreshes.
    public void ReloadRecent()
    {
        // Pruning is requested before the sessions are read for the tile and the stats.
        _win.Lib.PruneSoon();
        ShowLastSession(true);
        RefreshClipStats(); // stats still reflect whole library
    }

    // Shows the library's last session, so a finished run isn't a dead end.
    private void ShowLastSession(bool rebuild)
    {
        // Picks the session to show and updates the summary tile every time; the list itself is
        // rebuilt only when asked to or when the shown session has changed.
        var sessions = _win.Lib.Sessions();
        Session? last = null;
        // While recording, stay on the session already shown.
        if (_win.Ctl.Recording && _shownSession != null)
            last = sessions.FirstOrDefault(x => x.Id == _shownSession);
        // Otherwise the first one holding a recording, not only edits.
        last ??= sessions.FirstOrDefault(x => x.Clips.Any(c => !SessionSummary.IsEdit(c)));

        // Compared before _shownSession is overwritten; a change from one session to none also
        // counts.
        bool changed = last?.Id != _shownSession;
        _shownSession = last?.Id;
        _summary.Show(last);

        if (!rebuild && !changed) return; // nothing to redo

        // With no session the list is empty, which hides Recent and shows the empty notice.
        var clips = (last?.Clips ?? new List<Clip>()).Select(c => new ClipVm(c)).ToList();
        Recent.ItemsSource = clips;
        _recent = clips;
        bool empty = clips.Count == 0;
        Recent.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        RecentEmpty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
    }
}
