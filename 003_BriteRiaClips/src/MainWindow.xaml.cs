/*
 * Builds and runs the main window, which ties the app's parts together: the constructor loads
 * settings, opens the clip library, creates the controller, the pages, the tray icon, the hotkeys
 * and the timers, then starts low-priority threads for cleanup, the ffmpeg probe, the weapon
 * backfill, kill recounts, preview pruning and export posters. Background threads hand their
 * results to the UI thread through Dispatcher.BeginInvoke, and pages refresh when LibraryChanged
 * or PendingChanged is raised. PcBusy (a game running, a recording, a stop in progress, or
 * snapshot mode) is the shared gate: CheckGame flips it on a 20-second timer and then calls
 * PauseBackground or KickBackground. Account checks, the sign-in gate, update download and
 * install, and the close-to-tray behaviour all run through this class as well. Every exit path
 * sets _quitting before shutting the controller down.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using H.NotifyIcon;
using BriteRia.Clips.Core;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using Path = System.IO.Path;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using UserControl = System.Windows.Controls.UserControl;

namespace BriteRia.Clips;

public partial class MainWindow : Window
{
    /// <summary>
    /// Used only by DarkTitleBar, which passes a 4-byte int by reference as the attribute value.
    /// </summary>
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(
        nint hwnd, int attr, ref int value, int size);

    /// <summary>
    /// Registers the window to receive WM_DROPFILES; DropHook then reads the drop with
    /// DragQueryFile and releases it with DragFinish.
    /// </summary>
    [DllImport("shell32.dll")] static extern void DragAcceptFiles(nint hwnd, bool accept);
    /// <summary>
    /// DropHook calls this in two ways: with index uint.MaxValue and a null buffer it returns how
    /// many files were dropped, and with an index and a buffer it copies that one path into the
    /// buffer.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern uint DragQueryFile(
        nint hDrop, uint i, StringBuilder? file, uint size);
    /// <summary>
    /// Frees the drop handle once every path has been read; DropHook calls it after its loop.
    /// </summary>
    [DllImport("shell32.dll")] static extern void DragFinish(nint hDrop);
    /// <summary>
    /// AcceptDroppedFiles passes action 1 for each message it wants let through the window's
    /// message filter.
    /// </summary>
    [DllImport("user32.dll")] static extern bool ChangeWindowMessageFilterEx(
        nint hwnd, uint msg, uint action, nint info);

    /// <summary>
    /// Loaded once in the constructor and shared by reference with the controller, the finisher,
    /// AfterGame and every background thread; changes made here persist only after S.Save().
    /// </summary>
    public Settings S { get; }
    /// <summary>
    /// Replaced by ReloadLibrary. Background passes copy it into a local when they start, so a swap
    /// during a pass does not mix two libraries, while the finisher reads it through a lambda each
    /// time it needs it.
    /// </summary>
    public Library Lib { get; private set; }
    public Finisher Finish { get; }
    public Controller Ctl { get; }
    public SiteApi Api { get; }
    public Account Account { get; }
    /// <summary>
    /// A LocalDetectionSource in dev builds and a SiteDetectionSource otherwise, chosen once in the
    /// constructor.
    /// </summary>
    public IDetectionSource Detection { get; }
    public AfterGame After { get; }

    /// <summary>
    /// Every 15 minutes it runs CheckAccount, unless snapshot mode is on.
    /// </summary>
    readonly DispatcherTimer _profileTimer = new() { Interval = TimeSpan.FromMinutes(15) };
    /// <summary>
    /// Polls the account every 30 seconds only while a link opened by OpenBradafenLink is pending;
    /// OnLinkTick stops it.
    /// </summary>
    readonly DispatcherTimer _linkTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Ids of exports whose poster failed to build. The set only grows during a run, and is locked
    /// because only the thumbnail thread writes it.
    /// </summary>
    readonly HashSet<string> _thumbsFailed = [];
    /// <summary>
    /// Any non-empty value turns it on. It makes PcBusy true, which keeps background work paused,
    /// and it skips cleanup, updates and account checks.
    /// </summary>
    public static bool SnapshotMode { get; } =
        Environment.GetEnvironmentVariable("WXPC_SNAPSHOT") is { Length: > 0 };

    /// <summary>
    /// Each tick runs CheckGame and retries a disk-limit pass that earlier work pushed back.
    /// </summary>
    readonly DispatcherTimer _gameTimer = new() { Interval = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Ids of the clips in the open editor. The set is replaced as a whole and never changed in
    /// place, so the disk-limit thread reading the volatile field sees one complete set.
    /// </summary>
    volatile HashSet<string> _editorClips = [];
    /// <summary>
    /// Ids of clips being compressed; readers take a lock on the set itself, as InCompress does.
    /// </summary>
    public readonly HashSet<string> Compressing = [];
    /// <summary>
    /// Passed to DiskLimit.Enforce as its failure set, and also used as the lock that guards
    /// _limitCts.
    /// </summary>
    readonly HashSet<string> _limitFailed = [];
    /// <summary>
    /// Holds the saved encoder from the constructor until Probe replaces it with the probed list.
    /// </summary>
    public List<string> Encoders { get; private set; } = null!;
    public event Action<List<string>>? EncodersProbed;
    public event Action? GpuMarkProbed;

    /// <summary>
    /// Set by every exit path before shutdown; background loops stop on it, and OnClosing uses it
    /// to tell a real close from a hide to the tray.
    /// </summary>
    bool _quitting;

    // Work that out off the UI thread and hand it back over.
    public void ProbeGpuMark()
    {
        // Settings are read on the UI thread before the task starts, so the background check uses
        // those values even if they change meanwhile.
        var ff = S.Ffmpeg;
        var enc = S.Encoder;
        // Nothing happens when ffmpeg is unusable or GpuMark.Peek already holds a result for this
        // ffmpeg and encoder pair.
        if (!FfmpegSetup.Usable(ff) || GpuMark.Peek(ff, enc) != null) return;
        Task.Run(() =>
        {
            GpuMark.Check(ff, enc);
            // The event is raised on the UI thread, so handlers can touch controls directly.
            Dispatcher.BeginInvoke(() => GpuMarkProbed?.Invoke());
        });
    }

    public event Action<List<string>, List<string>>? AudioDevicesProbed;

    // The library can be changed from a background thread (registering a new
    // clip): every page that shows it re-reads it when this is raised.
    public event Action? LibraryChanged;
    /// <summary>
    /// Raised when finisher state or the busy state changes; the home page refreshes its pending
    /// list on it.
    /// </summary>
    public event Action? PendingChanged;

    public HomePage Home { get; }
    public ClipsPage ClipsView { get; }
    public AnalyzePage AnalyzeView { get; }
    public SettingsPage SettingsView { get; }
    public ExportsPage ExportsView { get; }
    public SupportPage SupportView { get; }
    /// <summary>
    /// Replaced by OpenExports, both at startup and after ReloadLibrary.
    /// </summary>
    public ExportList Exports { get; private set; } = null!;

    /// <summary>
    /// The order of steps matters: settings, library and controller come first, the pages need
    /// them, and the event wiring needs the pages and the finisher to exist.
    /// </summary>
    public MainWindow()
    {
        // Runs first so the named elements (Backdrop, NavPanel, PageHost and so on) exist before
        // the constructor touches them.
        InitializeComponent();

        S = Settings.Load();
        S.Save();                           // write defaults on first run

        // OpenLibrary may fall back to the default folder, so the cleanup thread takes the folder
        // actually opened from Lib.Dir and not the configured one.
        Lib = OpenLibrary(S.ClipsDir);
        var clipsDir = Lib.Dir;
        // A background thread at the lowest priority, so it cannot keep the process alive or
        // compete with recording.
        if (!SnapshotMode) new Thread(Bg.Guard(() => Library.CleanLeftovers(clipsDir)))
        {
            IsBackground = true, Name = "cleanup", Priority = ThreadPriority.Lowest,
        }.Start();
        // Imports only when the settings name an old folder, and logs only when at least one clip
        // came over.
        if (S.LegacyClipsDir is { } old &&
            Lib.ImportFrom(old) is var imported && imported > 0)
            Log.Info($"imported {imported} clips from KillClipper ({old})");
        // A one-item list until Probe fills in the encoders ffmpeg actually offers.
        Encoders = [S.Encoder];

        Api = new SiteApi(null);
        Account = Account.Load();
        Detection = BuildInfo.Dev ? new LocalDetectionSource(S) : new SiteDetectionSource(Api, Account);
        // The synchronization context is captured here on the UI thread and handed to the
        // controller.
        Ctl = new Controller(S, Lib, SynchronizationContext.Current, Detection);
        // A release build with no sign-in starts locked; the gate goes up further down once the
        // pages exist.
        if (!BuildInfo.Dev && !Account.SignedIn) Ctl.Locked = true;
        Backdrop.Source = Plate(0);

        Home = new HomePage(this);
        ClipsView = new ClipsPage(this);
        AnalyzeView = new AnalyzePage(this);
        SettingsView = new SettingsPage(this);
        // Runs before ExportsPage is built; the list's Changed handler uses ExportsView?., so a
        // change raised before the page exists is skipped.
        OpenExports();
        ExportsView = new ExportsPage(this);
        SupportView = new SupportPage(this);
        // The order has to match the nav buttons' Tags and the indexes Go is called with: 0 home,
        // 1 clips, 2 analyze, 3 settings, 4 exports, 5 support.
        _pages = [Home, ClipsView, AnalyzeView, SettingsView, ExportsView, SupportView];
        PageHost.Content = Home;

        // Checking a nav button calls Go with the number in its Tag. Go checks the button again
        // itself, but by then the page is already in place, so the second call returns at once.
        foreach (var rb in NavPanel.Children.OfType<RadioButton>())
            rb.Checked += (_, _) => Go(int.Parse((string)rb.Tag));

        BuildTray();

        // Lambdas instead of values, so the finisher sees the library that ReloadLibrary swaps in
        // and the busy state at the moment it asks.
        Finish = new Finisher(S, () => Lib, () => PcBusy);
        // Finished can arrive on a worker thread, so the refresh and the disk-limit check are
        // moved to the UI thread.
        Finish.Finished += _ => Dispatcher.BeginInvoke(() =>
        {
            RaiseLibraryChanged();
            CheckDiskLimit();
        });
        Finish.Changed += () => Dispatcher.BeginInvoke(RaisePendingChanged);
        ClipVm.PendingLabel = PendingLabel;
        // Writes the favourite to the library first, then queues the list refresh on the UI
        // thread.
        ClipVm.SetFavourite = (c, on) =>
        {
            Lib.SetFavourite([c], on);
            Dispatcher.BeginInvoke(RaiseLibraryChanged);
        };

        // The cue plays only while recording with sounds on, but SaveManual is called either way.
        _hotkey = new GlobalHotkey(() => Dispatcher.BeginInvoke(() =>
        {
            if (Ctl.Recording && S.SaveSounds) Cues.Accepted();
            Ctl.SaveManual();
        }));
        // Kicking the finisher straight after a save starts work on the new clip without waiting
        // for a timer.
        Ctl.ClipSaved += _ => { if (S.SaveSounds) Cues.Saved(); Finish.Kick(); };
        // Gets the same busy test as the finisher; Ctl.After is set so the controller can hand
        // work to it.
        After = new AfterGame(S, () => PcBusy);
        Ctl.After = After;
        After.ClipSaved += _ => Dispatcher.BeginInvoke(() => { RaiseLibraryChanged(); Finish.Kick(); });
        After.HitsRead += _ => Dispatcher.BeginInvoke(RaiseLibraryChanged);
        // The cue plays only when Bookmark reports that a bookmark was taken.
        _bookmarkKey = new GlobalHotkey(() => Dispatcher.BeginInvoke(() =>
        {
            if (Ctl.Bookmark() && S.SaveSounds) Cues.Accepted();
        }));
        // Called after both hotkey objects exist, because BindHotkey binds or unbinds both of
        // them.
        BindHotkey();
        Footer();
        // The first handler updates the recording controls; the second pauses or restarts
        // background work to match the new busy state.
        Ctl.StateChanged += (_, _) => SetRecording(Ctl.Recording);
        Ctl.StateChanged += (_, _) => { if (PcBusy) PauseBackground(); else KickBackground(); RaisePendingChanged(); };
        // Starts another probe thread when the controller finds no ffmpeg, unless an install is
        // running; the flag is read with Volatile.Read because the install thread writes it.
        Ctl.FfmpegMissing += () =>
        {
            if (!SnapshotMode && Volatile.Read(ref _ffmpegInstalling) == 0)
                new Thread(Bg.Guard(Probe)) { IsBackground = true, Name = "ffmpeg" }.Start();
        };

        // Run once now so _gameAlive is correct before CheckDiskLimit and the background starts
        // below read PcBusy.
        CheckGame();
        _gameTimer.Tick += (_, _) =>
        {
            CheckGame();
            // A disk-limit pass pushed back by other work is retried on this same 20-second tick.
            if (_limitDeferred) CheckDiskLimit();
        };
        _gameTimer.Start();
        SetRecording(Ctl.Recording);

        LibraryChanged += () => Home.ReloadRecent();
        PendingChanged += () => Home.RefreshPending();
        Ctl.DetectionState += Home.OnDetection;
        // Sign-out can be raised off the UI thread, so the handler is queued onto it.
        Account.SignedOut += () => Dispatcher.BeginInvoke(OnSignedOut);
        AccountUi();
        _profileTimer.Tick += (_, _) => { if (!SnapshotMode) CheckAccount(); };
        SiteMark.RefreshWanted += () => Dispatcher.BeginInvoke(() =>
        {
            if (!SnapshotMode) CheckAccount();
        });
        _profileTimer.Start();
        StartUpdateChecks();
        // A locked window shows the gate; otherwise the account is checked straight away for
        // profile and rank.
        if (Ctl.Locked) ShowGate();
        else CheckAccount();
        new Thread(Bg.Guard(Probe)) { IsBackground = true, Name = "probe" }.Start();

        // A saved icon position is handed to the kill feed before it learns one; a learned value
        // is rounded to one decimal and saved, so 123.456 is stored as 123.5.
        if (S.FeedIconX > 0) KillFeed.OwnX = S.FeedIconX;
        KillFeed.Changed += () => Dispatcher.BeginInvoke(() =>
        {
            // Cached icons are dropped first so the rows redraw with the new kill-feed images.
            ClipVm.ForgetIcons();
            RaiseLibraryChanged();
        });
        KillFeed.OwnXLearned += x => Dispatcher.BeginInvoke(() =>
        {
            S.FeedIconX = Math.Round(x, 1);
            S.Save();
        });
        StartWeaponBackfill();
        StartRecount();

        // Pruning runs on its own background thread, away from startup.
        new Thread(Bg.Guard(() =>
        {
            Editor.PrunePreviews(Lib);
            MarkedCopy.Prune(Lib);
        }))
        { IsBackground = true, Name = "previews" }.Start();
        KickExportThumbs();
        CheckDiskLimit();

        // SourceInitialized is the first point where the window has a handle, which both the
        // title-bar colouring and the drop registration need.
        SourceInitialized += (_, _) => { DarkTitleBar(); AcceptDroppedFiles(); };
    }

    /// <summary>
    /// Eight backdrop image names, used in turn as pages change.
    /// </summary>
    static readonly string[] Plates =
    [
        "mh-6__twotone-desert", "humvee__twotone-desert", "ak74__blackandgold",
        "m4__digitalwood", "bobcat__twotone-desert", "sv98__digitalwood",
        "dune-buggy__twotone-desert", "m249-saw__twotone-desert",
    ];
    /// <summary>
    /// Counts page changes; Plate takes it modulo the list length.
    /// </summary>
    int _plate;

    /// <summary>
    /// Any non-negative index wraps around the list: with eight plates, _plate 9 gives 9 % 8 = 1,
    /// the second image. The bitmap is frozen so it can no longer be changed and can be shared
    /// between threads.
    /// </summary>
    static BitmapImage Plate(int i)
    {
        var bmp = new BitmapImage(new Uri(
            $"pack://application:,,,/Backdrops/{Plates[i % Plates.Length]}.jpg"));
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// 0 or 1, set with Interlocked.Exchange and cleared with Volatile.Write.
    /// </summary>
    int _ffmpegInstalling;
    /// <summary>
    /// Minutes to wait after each failed unpack; from the fourth failure on, every wait is 60.
    /// </summary>
    static readonly int[] RetryMinutes = [1, 5, 15, 60];

    // ffmpeg is needed for everything, so when none was found install one
    // from here, then list the encoders and audio devices it can use.
    void Probe()
    {
        // Tries an install only when ffmpeg is unusable; false means another install is already
        // running, and this probe stops. A finished install is checked again on the next line.
        if (!FfmpegSetup.Usable(S.Ffmpeg) && !InstallFfmpeg()) return;
        if (FfmpegSetup.Usable(S.Ffmpeg))
        {
            // Removing old copies and leftovers is done only when the configured ffmpeg is the one
            // this app installed, compared as full paths without regard to case.
            if (!SnapshotMode) FfmpegSetup.RemoveOld(S.Ffmpeg);
            if (!SnapshotMode && FfmpegSetup.Installed is { } own &&
                string.Equals(Path.GetFullPath(own), Path.GetFullPath(S.Ffmpeg),
                    StringComparison.OrdinalIgnoreCase))
                Leftovers.Remove(Paths.BaseDir, Paths.DataDir, S.Ffmpeg);
            // An empty list falls back to h264_mf with a warning, so encs[0] below always has a
            // value.
            var encs = Ff.CachedEncoders(S.Ffmpeg, S.Encoder);
            if (encs.Count == 0)
            {
                Log.Warn("no usable video encoder found");
                encs = ["h264_mf"];
            }
            // Benchmarks the encoder that will end up in use: the saved one if it is still listed
            // and not flagged as migrated, otherwise the first one found. This is the same test
            // applied at the next step.
            GpuMark.Check(S.Ffmpeg, encs.Contains(S.Encoder) && !S.EncoderMigrated ? S.Encoder : encs[0]);
            // Settings and the encoder list change on the UI thread; the saved encoder is
            // replaced, and the migration flag cleared, only when the probe rules it out.
            Dispatcher.BeginInvoke(() =>
            {
                Encoders = encs;
                if (!encs.Contains(S.Encoder) || S.EncoderMigrated)
                {
                    S.Encoder = encs[0];
                    S.EncoderMigrated = false;
                    S.Save();
                }
                EncodersProbed?.Invoke(encs);
                GpuMarkProbed?.Invoke();
            });
        }
        else Dispatcher.BeginInvoke(() =>
        {
            Home.AddLog(Loc.T("log.no_ffmpeg"), "err");
        });

        // Audio devices are listed even when ffmpeg is missing; a failure is logged and the event
        // is not raised.
        try
        {
            var devs = AudioTrack.Devices(false);
            var mics = AudioTrack.Devices(true);
            // The Devices(false) list is passed first and the Devices(true) list second.
            Dispatcher.BeginInvoke(() => AudioDevicesProbed?.Invoke(devs, mics));
        }
        catch (Exception e) { Log.Error("audio device probe failed", e); }
    }

    // True if the install ran, false if one is already underway. A second
    // install would race the first on the same folder.
    bool InstallFfmpeg()
    {
        // Exchange sets the flag and reports its old value in one step, so only one caller gets
        // past; the finally clears it even if the install throws.
        if (Interlocked.Exchange(ref _ffmpegInstalling, 1) == 1) return false;
        try { InstallFfmpegNow(); }
        finally { Volatile.Write(ref _ffmpegInstalling, 0); }
        // True only means this call ran the install, not that ffmpeg now works; Probe checks
        // Usable again.
        return true;
    }

    void InstallFfmpegNow()
    {
        // Dispatcher.Invoke waits for the UI thread, so S.Ffmpeg is set before Probe checks
        // whether it is usable.
        if (FfmpegSetup.Installed is { } have)
        {
            // Use the copy already in place instead of unpacking another.
            Dispatcher.Invoke(() => { S.Ffmpeg = have; S.Save(); });
            return;
        }
        // Without an embedded copy there is nothing to unpack, and Probe then reports that ffmpeg
        // is missing.
        if (!FfmpegSetup.Embedded) return;
        Dispatcher.BeginInvoke(() => Home.AddLog(Loc.T("log.ffmpeg_unpacking"), "info"));
        var attempt = 0;
        // Retries until an unpack succeeds, sleeping this thread meanwhile: the third failure
        // (attempt 2) waits 15 minutes. The install flag stays set for the whole time, so
        // FfmpegMissing starts no second install.
        while (true)
        {
            if (FfmpegSetup.Install() is { } exe)
            {
                // Synchronous for the same reason as above: the path has to be saved before Probe
                // looks at it.
                Dispatcher.Invoke(() => { S.Ffmpeg = exe; S.Save(); Home.AddLog(Loc.T("log.ffmpeg_ready"), "ok"); });
                return;
            }
            Dispatcher.BeginInvoke(() => Home.AddLog(Loc.T("log.ffmpeg_failed"), "err"));
            Thread.Sleep(TimeSpan.FromMinutes(
                RetryMinutes[Math.Min(attempt++, RetryMinutes.Length - 1)]));
        }
    }

    /// <summary>
    /// Redraws every account display from Account and must run on the UI thread; CheckAccount
    /// queues it there after each reply.
    /// </summary>
    public void AccountUi()
    {
        // SiteMark gets an empty id when signed in without player data, and null when signed out.
        SiteMark.SetAccount(Account.SignedIn ? Account.Player?.SteamId ?? "" : null, Account.Player?.Name);
        SettingsView.AccountUi();
        Home.ShowProfile(Account.SignedIn ? Account.Profile : null, Account.Player?.Name, Account.SignedIn ? Account.Bradafen : null);
        var account = Account;
        var name = account.Player?.Name;
        AccountName.Text = account.SignedIn
            ? (string.IsNullOrWhiteSpace(name) ? Loc.T("account.signed_in") : name)
            : "BriteRia";
        AccountSub.Text = account.SignedIn
            ? Loc.T("settings.account")
            : Loc.T("account.not_signed_in");
        AccountCard.ToolTip = account.SignedIn ? name + " · Steam " + account.Player?.SteamId : null;
        AccountDot.Visibility = account.SignedIn ? Visibility.Visible : Visibility.Collapsed;
        // Runs after AccountSub is set, because a wardog level replaces that text.
        AccountRankLine();
        // Shows the first letter of the trimmed name in upper case, or "W" when there is no name.
        AvatarLetter.Text = string.IsNullOrWhiteSpace(name) ? "W" : name!.Trim()[..1].ToUpperInvariant();
        // The avatar is our server's copy of the Steam image; see RemoteImages.
        var url = account.SignedIn ? account.Player?.Avatar : null;
        // The same address means the image on screen is already right; this skips a reload on
        // every account check.
        if (url == _avatarUrl) return;
        _avatarUrl = url;
        // The old image is hidden until the new one arrives.
        AvatarImage.Visibility = Visibility.Collapsed;
        if (string.IsNullOrEmpty(url)) return;
        // The callback checks that the address is still current, so a slow earlier load cannot
        // overwrite a newer avatar.
        RemoteImages.Load(Api, url,
            img =>
            {
                if (_avatarUrl != url) return;
                AvatarImage.Fill = new ImageBrush(img) { Stretch = Stretch.UniformToFill };
                AvatarImage.Visibility = Visibility.Visible;
            });
    }

    // With a wardog level the card's second line shows it, next to the rank icon.
    void AccountRankLine()
    {
        // Without a level the badge is hidden and the second line keeps the text AccountUi set.
        var p = Account.SignedIn ? Account.Profile : null;
        if (p?.WardogLevel is { } level)
        {
            AccountSub.Text = Loc.T("profile.wardog_level", level);
            RemoteImages.Load(Api, p.RankIcon, img =>
            {
                // Drops the icon if the profile was replaced while it loaded.
                if (Account.Profile != p) return;
                AccountBadge.Source = img;
                AccountBadge.Visibility = Visibility.Visible;
            });
            return;
        }
        AccountBadge.Visibility = Visibility.Collapsed;
    }

    string? _avatarUrl;

    // The link state comes back only in a reply, so while the user may be on
    // the site keep asking for a while.
    DateTime _linkUntil = DateTime.MinValue;
    /// <summary>
    /// Tick count of the last check's start, written with Interlocked in CheckAccount and read by
    /// RequestAccountCheck.
    /// </summary>
    long _lastAccountCheck;

    /// <summary>
    /// Each call pushes the poll window to ten minutes from now. The handler is removed before it
    /// is added, so repeated opens do not attach it twice.
    /// </summary>
    public void OpenBradafenLink(string url)
    {
        Links.OpenSitePage(url, Api.Base);
        _linkUntil = DateTime.UtcNow.AddMinutes(10);
        if (!_linkTimer.IsEnabled)
        {
            _linkTimer.Tick -= OnLinkTick;
            _linkTimer.Tick += OnLinkTick;
            _linkTimer.Start();
        }
    }

    void OnLinkTick(object? sender, EventArgs e)
    {
        // Polling ends when the ten minutes have run out or the link reports "linked".
        if (DateTime.UtcNow > _linkUntil || Account.Bradafen?.State == "linked")
        {
            _linkTimer.Stop();
            return;
        }
        CheckAccount();
    }

    // At most one check a minute from opening the window or the home page.
    void RequestAccountCheck()
    {
        // A window shown 40 seconds after the last check skips it; after 60 seconds it checks
        // again.
        if (Environment.TickCount64 - Interlocked.Read(ref _lastAccountCheck) < 60_000) return;
        CheckAccount();
    }

    /// <summary>
    /// Opens the settings page (index 3); in a dev build that is not signed in, it shows the
    /// sign-in layer instead.
    /// </summary>
    void OnAccountCard(object sender, RoutedEventArgs e)
    {
        if (!Account.SignedIn && BuildInfo.Dev) { SignInFromDev(); return; }
        Go(3);
    }

    /// <summary>
    /// Dev-only flag, so the local detection feed is fetched once per run.
    /// </summary>
    bool _localFeed;

    SignInPage? _signIn;

    // The window is shown when it is locked too (first run, Sign out), so the gate has
    // to be a layer over the page host rather than inside a page the user never sees.
    void ShowGate(string message = "")
    {
        // The page is built once and reused; only in a dev build does it get HideGate as a way to
        // leave without signing in.
        _signIn ??= new SignInPage(Api, Account, OnSignedIn,
            BuildInfo.Dev ? HideGate : null);
        _signIn.Reset(message);
        GateHost.Content = _signIn;
        GateHost.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Removing the page from the host as well as hiding the layer detaches it until the next
    /// ShowGate.
    /// </summary>
    void HideGate()
    {
        GateHost.Visibility = Visibility.Collapsed;
        GateHost.Content = null;
    }

    void OnSignedIn()
    {
        // The controller is unlocked before the account UI updates, so recording can start as soon
        // as the layer is gone.
        HideGate();
        Ctl.Locked = false;
        AccountUi();
        Home.AddLog(Loc.T("log.signed_in", Account.Player?.Name ?? "BriteRia"), "ok");
        // Rank, stats and the wardog link come with the profile: fetch it now.
        CheckAccount();
        // The support page is refreshed if it was showing behind the layer.
        if (PageHost.Content == SupportView) SupportView.Opened();
    }

    void OnSignedOut()
    {
        (Detection as SiteDetectionSource)?.Clear();
        AccountUi();
        SupportBadge.Visibility = Visibility.Collapsed;
        SupportView.Reset();
        // Same unread, new owner: without this the next account's first reply
        // hides behind the old one's count.
        if (S.SupportNotifiedUnread != 0) { S.SupportNotifiedUnread = 0; S.Save(); }
        if (BuildInfo.Dev) return;        // no account is not a reason to stop recording
        Ctl.Locked = true;
        ShowGate(Loc.T("gate.signed_out"));
        // Also tells the user through the tray, since the window may be hidden when the site ends
        // the session.
        Notify(Loc.T("notify.signin_title"), Loc.T("notify.signin_text"));
    }

    void CheckAccount(bool afterGame = false)
    {
        // In dev builds the first call also loads the local detection profile for the primary
        // screen.
        if (BuildInfo.Dev && !_localFeed)
        {
            _localFeed = true;
            new Thread(Bg.Guard(() =>
            {
                var o = SystemInfo.PrimaryOutput(SystemInfo.ListOutputs());
                if (o != null) Detection.Get(o.Width, o.Height);
            }))
            { IsBackground = true, Name = "local-profile" }.Start();
        }
        var token = Account.Token;
        // With no token there is nothing to ask the site, and the throttle stamp is not updated.
        if (token == null) return;
        // Stamped before the thread starts, so RequestAccountCheck holds back while this request
        // is still running.
        Interlocked.Exchange(ref _lastAccountCheck, Environment.TickCount64);
        new Thread(Bg.Guard(() =>
        {
            // One call returns the player, the publish right, expiry, the reason for a failure,
            // the profile, the link state and the latest version with the support unread count.
            var (player, canPublish, expired, why, profile, profileJson, bradafen, (latest, unread)) = Api.Me(token);
            // An expired token hands the token to Account.SignedOutBySite and stops; nothing else
            // is updated.
            if (expired) { Account.SignedOutBySite(token); return; }
            // No player without expiry is logged with its reason and leaves the account as it was.
            if (player == null) { Log.Warn($"account check: {why}"); return; }
            Account.CanPublish = canPublish;
            Account.Profile = profile;
            Account.Bradafen = bradafen;
            // UpdatePlayer runs only when the reply differs from the stored player.
            if (player != Account.Player) Account.UpdatePlayer(player);
            SiteMark.SetAccount(player.SteamId, player.Name);
            SiteMark.Apply(profileJson, Api, player.SteamId);
            // With the watermark on, it is built again for the primary screen's size after the
            // account data changes.
            if (S.Watermark && SystemInfo.PrimaryOutput(SystemInfo.ListOutputs()) is { } wo)
                Watermark.For(S, wo.Width, wo.Height);
            Dispatcher.BeginInvoke(() =>
            {
                AccountUi();
                // A linked state ends the link polling started by OpenBradafenLink.
                if (bradafen?.State == "linked") _linkTimer.Stop();
                if (afterGame) TellDisconnected(bradafen);
                // A reply carries an unread count only sometimes; without one the badge stays as
                // it was.
                if (unread is { } u)
                {
                    // Reopen the thread only when the number moved.
                    var moved = Account.SupportUnread is { } was && was != u;
                    SetSupportUnread(u);
                    TellSupportReply(u);
                    if (moved && IsVisible && PageHost.Content == SupportView)
                        SupportView.Opened();
                }
                if (latest != null) OnLatestVersion(latest);
            });
            // Release builds fetch the detection profile after the account is known; dev builds
            // did it at the top.
            if (!BuildInfo.Dev && SystemInfo.PrimaryOutput(SystemInfo.ListOutputs()) is { } o)
                Detection.Get(o.Width, o.Height);
        }))
        { IsBackground = true, Name = "account" }.Start();
    }

    void TellDisconnected(BradafenLink? link)
    {
        // Only a disconnected link is told, and only while no game and no recording is running.
        if (link?.State != "disconnected" || _gameAlive || Ctl.Recording) return;
        // The round-trip timestamp marks this disconnect, so each one is announced once; a link
        // with no Since uses "?" and is announced only once until it gets one.
        var since = link.Since?.ToString("O") ?? "?";
        if (S.BradafenNotifiedSince == since) return;
        S.BradafenNotifiedSince = since;
        S.Save();
        var url = link.ReconnectTarget;
        // The click action opens the reconnect page only when a target is given.
        Notify(Loc.T("notify.bradafen_title"), link.Message ?? Loc.T("notify.bradafen_text"),
            url.Length > 0 ? () => OpenBradafenLink(url) : null);
    }

    /// <summary>
    /// Shows the count on the badge and, when the count drops, lowers the stored notified count to
    /// match. With 3 stored and 1 unread, 1 is stored, so a later rise to 2 is announced.
    /// </summary>
    public void SetSupportUnread(int n)
    {
        Account.SupportUnread = n;
        // Say "99+" once there are hundreds, otherwise the pill spends its width on a
        // number nobody reads.
        SupportBadgeText.Text = n > 99 ? "99+" : n.ToString(System.Globalization.CultureInfo.InvariantCulture);
        SupportBadge.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (n < S.SupportNotifiedUnread && !SnapshotMode)
        {
            S.SupportNotifiedUnread = n;
            S.Save();
        }
    }

    // A reply is announced once, and not while a game or a recording is running.
    void TellSupportReply(int unread)
    {
        // With 1 stored and 2 unread, it notifies and stores 2; a second report of 2 then does
        // nothing.
        if (unread <= S.SupportNotifiedUnread || _gameAlive || Ctl.Recording || SnapshotMode)
            return;
        S.SupportNotifiedUnread = unread;
        S.Save();
        Notify(Loc.T("notify.support_title"), Loc.T("notify.support_text"),
            () => OpenSupport());
    }

    // From the tray and the notification.
    public void OpenSupport(bool startNew = false)
    {
        // While the sign-in layer is up, the window is brought forward but no page changes.
        ShowWindow();
        if (GateHost.Visibility == Visibility.Visible) return;
        // Go returns early for the page already shown, so Opened is called directly to refresh it.
        if (PageHost.Content == SupportView) SupportView.Opened();
        else Go(5);
        if (startNew) SupportView.StartNew(null);
    }

    public void SignOut()
    {
        // Easy to hit by accident with the rest of the page open behind it, so it says
        // what it is about to do instead of only confirming once.
        if (!Dialog.Ask(this, Loc.T("signout.title"),
            BuildInfo.Dev ? Loc.T("signout.text_dev") : Loc.T("signout.text"),
            Loc.T("signout.yes"), null)) return;
        // Logout goes to the site on its own thread with the token captured now, so the local
        // sign-out does not wait on the network.
        if (Account.Token is { } token)
            new Thread(Bg.Guard(() => Api.Logout(token)))
            { IsBackground = true, Name = "logout" }.Start();
        // The window stays up and locks behind the layer: anything else at startup or
        // right after signing out reads as the program closing itself.
        Account.SignOut(null);
    }

    public void SignInFromDev() { ShowGate(); }

    // Selection order is what lets the export log the games in the order they
    // were played instead of whatever order the user ticked them across filters:
    // it is the order the rows were on screen.
    public void OpenEditor(List<Clip> clips, List<Clip>? order = null)
    {
        // An empty selection opens nothing; without an order, the clips page's current order is
        // used.
        if (clips.Count == 0) return;
        ShowEditor(clips, order ?? ClipsView.Order());
    }

    /// <summary>
    /// The last editor shown; the Unloaded handler uses it to tell whether a closing page is still
    /// current.
    /// </summary>
    EditorPage? _editor;

    void ShowEditor(List<Clip> clips, List<Clip> order)
    {
        NavClips.IsChecked = true;              // highlight what it launched from
        var page = new EditorPage(this, clips, order);
        _editor = page;
        // Set at once and again on Loaded, so the disk-limit pass skips these clips from the
        // moment the page is created.
        _editorClips = page.ClipIds();
        // Prev/Next swap the clips on screen while this object stays put, so a
        // reference test would keep the old set after the first switch.
        page.Loaded += (_, _) => _editorClips = page.ClipIds();
        // Clears only while this page is still the current editor, so an old page unloading after
        // a new one opened leaves the new set in place.
        page.Unloaded += (_, _) => { if (ReferenceEquals(_editor, page)) _editorClips = []; };
        PageHost.Content = page;
        // Editor pages get the same backdrop change as a normal page switch.
        CrossFadeBackdrop();
    }

    public void EditorClipsChanged(EditorPage page)
    {
        // Ignored unless the page is the one shown.
        if (PageHost.Content == page) _editorClips = page.ClipIds();
    }

    public void CloseEditor()
    {
        // Clearing the host unloads the editor, whose Unloaded handler empties _editorClips; Go(1)
        // then shows the clips page.
        PageHost.Content = null;
        Go(1);
    }

    readonly UserControl[] _pages;

    public void Go(int i)
    {
        // An index outside 0 to 5 throws. The early return skips the reload and the fade when the
        // page is already showing, and ends the re-entry from the nav button's Checked handler.
        if (PageHost.Content == _pages[i]) return;
        // Most-recent-first lists are captured when a page loads, so one left
        // open is missing everything recorded since. Check when it is opened.
        PageHost.Content = _pages[i];
        // First sets the page, then checks the matching nav button; First throws if no button has
        // that Tag.
        NavPanel.Children.OfType<RadioButton>()
            .First(rb => (string)rb.Tag == i.ToString(System.Globalization.CultureInfo.InvariantCulture)).IsChecked = true;
        // Only the home page asks for a (throttled) account check; clips, exports and support each
        // reload their own data.
        if (i == 0 && !SnapshotMode) RequestAccountCheck();
        if (i == 1) ClipsView.Reload(false);
        if (i == 4) ExportsView.Reload();
        if (i == 5) SupportView.Opened();
        CrossFadeBackdrop();
    }

    // Only a brand-new export list searches the library for older exports.
    void OpenExports()
    {
        // A new list for the current library folder; ReloadLibrary calls this again after a folder
        // change.
        Exports = new ExportList(Lib.Dir);
        // Only a newly created list searches the library, and never in snapshot mode.
        if (Exports.IsNew && !SnapshotMode) Exports.FindOld(Lib);
        // This fires on a background thread.
        Exports.Changed += () => Dispatcher.BeginInvoke(() => ExportsView?.ListChanged());
    }

    int _thumbsRunning;

    // Makes the posters exports are missing, one pass at a time; one that
    // fails is not tried again this run.
    public void KickExportThumbs()
    {
        // Skips when the PC is busy or a pass is already running; KickBackground starts it again
        // once the PC is free.
        if (PcBusy || Interlocked.Exchange(ref _thumbsRunning, 1) == 1) return;
        // Settings and the export list are captured, so the pass keeps working on the list it
        // started with.
        var s = S;
        var exports = Exports;
        new Thread(Bg.Guard(() =>
        {
            try
            {
                foreach (var e in exports.MissingThumbs())
                {
                    // Stops when the PC turns busy, the app quits, or ReloadLibrary has swapped in
                    // another export list.
                    if (PcBusy || _quitting || !ReferenceEquals(exports, Exports)) return;
                    lock (_thumbsFailed) if (_thumbsFailed.Contains(e.Id)) continue;
                    // A failed export goes into the set and is skipped for the rest of the run.
                    if (!exports.MakeThumb(s, e)) lock (_thumbsFailed) _thumbsFailed.Add(e.Id);
                }
            }
            finally { Volatile.Write(ref _thumbsRunning, 0); }
        }))
        { IsBackground = true, Name = "export-thumbs", Priority = ThreadPriority.Lowest }.Start();
    }

    // The new plate starts nearly transparent so the whole image fades in
    // rather than revealing itself from one edge.
    void CrossFadeBackdrop()
    {
        // Advances to the next plate; Plate wraps the count back around.
        _plate++;
        BackdropNext.Source = Plate(_plate);
        // Fades the top image from 0 to 0.90 opacity over 800 ms, slowing towards the end.
        var fade = new DoubleAnimation(0, 0.90, TimeSpan.FromMilliseconds(800))
        {
            EasingFunction = new ExponentialEase { EasingMode = EasingMode.EaseOut }
        };
        // On completion the bottom image takes the new plate, and the animation is removed so the
        // top layer's opacity of 0 applies again, ready for the next fade.
        fade.Completed += (_, _) =>
        {
            Backdrop.Source = BackdropNext.Source;
            BackdropNext.BeginAnimation(OpacityProperty, null);
            BackdropNext.Opacity = 0;
        };
        BackdropNext.BeginAnimation(OpacityProperty, fade);
    }

    void Footer()
    {
        // Trailing backslashes are trimmed so GetFileName returns the folder's own name:
        // "D:\Clips\" gives "Clips".
        Foot.Text = Loc.T("nav.footer", Path.GetFileName(S.ClipsDir.TrimEnd('\\')));
        FootFolder.ToolTip = S.ClipsDir;
        // The year comes from the local clock each time the footer is built.
        Copyright.Text = $"© {DateTime.Now.Year} BriteRia · v{SiteApi.Version}";
    }

    void OnFootFolder(object sender, RoutedEventArgs e)
    {
        // Created first, so opening works even when the folder has not been made yet.
        Directory.CreateDirectory(S.ClipsDir);
        Links.OpenFolder(S.ClipsDir);
    }

    /// <summary>
    /// Keeps the settings page and the Analyze page's file controls in step with the recording
    /// state.
    /// </summary>
    public void SetRecording(bool rec) { SettingsView.SetRecording(rec); AnalyzeView.FilesUi(); }

    public void RaiseLibraryChanged() => LibraryChanged?.Invoke();

    // Screenshot every page, then exit.
    public async Task SnapshotPages(string dir)
    {
        // Shows every page with data, not the sign-in layer, so the gate is hidden first.
        Directory.CreateDirectory(dir);
        HideGate();
        // Profile, link and support data can each be filled from a JSON file named by an
        // environment variable; a missing file is skipped.
        if (Environment.GetEnvironmentVariable("WXPC_SNAPSHOT_PROFILE") is { Length: > 0 } snapProfile
            && File.Exists(snapProfile))
            Account.Profile = PlayerProfile.Parse(
                System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(snapProfile)));
        if (Environment.GetEnvironmentVariable("WXPC_SNAPSHOT_BRADAFEN") is { Length: > 0 } snapBradafen
            && File.Exists(snapBradafen))
            Account.Bradafen = BradafenLink.Parse(
                System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(snapBradafen)));
        Home.ShowProfile(Account.Profile, Account.Player?.Name, Account.Bradafen);
        if (Environment.GetEnvironmentVariable("WXPC_SNAPSHOT_SUPPORT") is { Length: > 0 } snapSupport
            && File.Exists(snapSupport)
            && System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(snapSupport)) is System.Text.Json.Nodes.JsonObject so)
            SupportView.SnapshotFill(so);
        // The names follow the _pages order, so Go(i) shows the page each file is named after.
        string[] names = ["home", "clips", "analyze", "settings", "exports", "support"];
        for (var i = 0; i < names.Length; i++)
        {
            Go(i);
            // Waits a fixed time after each switch so the page and the backdrop fade can settle
            // before the capture.
            await Task.Delay(1500);
            SaveSnapshot(Path.Combine(dir, names[i] + ".png"));
            if (i == 1)
            {
                ClipsView.SnapshotSelect();
                await Task.Delay(600);
                SaveSnapshot(Path.Combine(dir, "clips_selected.png"));
                ClipsView.SnapshotSession();
                await Task.Delay(600);
                SaveSnapshot(Path.Combine(dir, "clips_session.png"));
                // The editor opens on the first three clips of the library.
                OpenEditor(Lib.Clips.Take(3).ToList());
                await Task.Delay(1500);
                SaveSnapshot(Path.Combine(dir, "editor.png"));
                // The navigation shots need at least two clips to move between.
                if (Lib.Clips is { Count: > 1 } many)
                {
                    EditClip(many[0], many);
                    await Task.Delay(1500);
                    SaveSnapshot(Path.Combine(dir, "editor_nav.png"));
                    (PageHost.Content as EditorPage)?.SnapshotFlip();
                    await Task.Delay(1500);
                    SaveSnapshot(Path.Combine(dir, "editor_nav2.png"));
                }
                // Closing the editor returns to the clips page before the share-menu capture.
                CloseEditor();
                Sharing.SnapshotMenu(Path.Combine(dir, "clip_menu_share.png"));
            }
            if (i == 5)
            {
                SupportView.SnapshotThread();
                await Task.Delay(600);
                SaveSnapshot(Path.Combine(dir, "support_thread.png"));
                SupportView.SnapshotNew();
                await Task.Delay(400);
                SaveSnapshot(Path.Combine(dir, "support_new.png"));
            }
            if (i == 3)
            {
                SettingsView.SnapshotAdvanced();
                await Task.Delay(400);
                SaveSnapshot(Path.Combine(dir, "settings_adv.png"));
                SettingsView.SnapshotLicences();
                await Task.Delay(600);
                SaveSnapshot(Path.Combine(dir, "settings_licences.png"));
            }
        }
        // The sign-in layer is captured last, then the app shuts down.
        ShowGate();
        await Task.Delay(600);
        SaveSnapshot(Path.Combine(dir, "signin.png"));
        _quitting = true;
        Ctl.Shutdown();
        _tray?.Dispose();
        System.Windows.Application.Current.Shutdown();
    }

    // Renders the window's content to a PNG file.
    void SaveSnapshot(string path)
    {
        // Layout is brought up to date first so the sizes reflect the page just shown; the window
        // content is rendered at 96 DPI at its layout size, with the width and height cut down to
        // whole pixels.
        var root = (FrameworkElement)Content;
        root.UpdateLayout();
        var rtb = new RenderTargetBitmap((int)root.ActualWidth, (int)root.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(root);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(rtb));
        using var fs = File.Create(path);
        enc.Save(fs);
    }

    /// <summary>
    /// Each new backfill increments this; an older thread sees its number no longer matches and
    /// stops. After ReloadLibrary raises it from 1 to 2, the first thread exits at its next check.
    /// </summary>
    int _backfillGen;

    // Clips recorded before weapon data existed have none: read their
    // killfeeds now, in the background, stepping aside while the PC is busy.
    void StartWeaponBackfill()
    {
        // Nothing runs in snapshot mode or when no weapon data can be read.
        if (SnapshotMode || !Weapons.Available) return;
        var gen = ++_backfillGen;
        var s = S;
        var lib = Lib;
        var source = Detection;
        new Thread(Bg.Guard(() =>
        {
            // Fetches the detection profile for the primary screen first; getting one refreshes
            // the lists.
            var output = SystemInfo.PrimaryOutput(SystemInfo.ListOutputs());
            if (output != null && source.Get(output.Width, output.Height) != null)
                Dispatcher.BeginInvoke(RaiseLibraryChanged);
            var done = 0;
            foreach (var c in lib.WithoutFeed())
            {
                while (PcBusy && gen == _backfillGen && !_quitting) Thread.Sleep(5000);
                if (gen != _backfillGen || _quitting) return;
                // Clips whose file is gone are skipped.
                if (!File.Exists(c.Path)) continue;
                var pi = Ff.Probe(s.Ffprobe, c.Path);
                // The profile is asked for at the clip's own resolution; with no profile for it,
                // the whole pass ends.
                var profile = source.Get(pi.Width, pi.Height);
                if (profile == null) return;
                // Reads the weapons at each kill offset plus 1.0 and stores them as the clip's
                // hits.
                lib.SetHits(c, Weapons.ReadKills(s, profile, c.Path, c.KillOffsets.Select(k => k + 1.0), 2));
                // The lists refresh after every fifth clip (5, 10, 15), plus once at the end.
                if (++done % 5 == 0) Dispatcher.BeginInvoke(RaiseLibraryChanged);
                Thread.Sleep(300);         // let the rest of the machine's disk through
            }
            if (done > 0)
            {
                Log.Info($"weapons read for {done} older clips");
                Dispatcher.BeginInvoke(RaiseLibraryChanged);
            }
        }))
        { IsBackground = true, Name = "weapons-backfill", Priority = ThreadPriority.BelowNormal }.Start();
    }

    /// <summary>
    /// Works the same way as _backfillGen: a newer pass makes older threads stop.
    /// </summary>
    int _recountGen;

    // Clips whose kills need counting again are counted one at a time,
    // stepping aside while the PC is busy.
    void StartRecount()
    {
        if (SnapshotMode) return;
        var gen = ++_recountGen;
        var s = S;
        var lib = Lib;
        var source = Detection;
        // With nothing to recount no thread is started; the thread fetches the list again for
        // itself.
        if (lib.ToRecount().Count == 0) return;
        new Thread(Bg.Guard(() =>
        {
            var done = 0;
            // Both tests go to Recount.One, so it can stop part way through a clip when the PC
            // turns busy or a newer pass starts.
            Func<bool> stopped = () => gen != _recountGen || _quitting;
            Func<bool> busy = () => PcBusy || stopped();
            foreach (var c in lib.ToRecount())
            {
                Recount.Result r;
                // Later means that clip is waited on and tried again; Stopped ends the thread.
                do
                {
                    while (PcBusy && !stopped()) Thread.Sleep(5000);
                    if (stopped()) return;
                    r = Recount.One(s, source, lib, c, busy);
                    if (r == Recount.Result.Stopped) return;
                } while (r == Recount.Result.Later);
                // As in the backfill, the lists refresh every fifth clip and once at the end.
                if (++done % 5 == 0) Dispatcher.BeginInvoke(RaiseLibraryChanged);
                Thread.Sleep(300);
            }
            if (done > 0)
            {
                Log.Info($"kills counted again for {done} older clips");
                Dispatcher.BeginInvoke(RaiseLibraryChanged);
            }
        }))
        { IsBackground = true, Name = "kills-recount", Priority = ThreadPriority.BelowNormal }.Start();
    }

    // Pending clips are finished first, so what is handed on is the complete
    // file; the label says so while it takes.
    public void WhenFinished(IEnumerable<Clip> clips, Action then)
    {
        // With nothing pending the action runs straight away, on the caller's thread.
        var pending = clips.Where(c => c.Pending).ToList();
        if (pending.Count == 0) { then(); return; }
        Mouse.OverrideCursor = Cursors.AppStarting;
        ClipsView.Hint(Loc.T("clips.finishing", pending.Count));
        // The work token is disposed on the UI thread after the action runs, so Bg.Busy counts
        // this job until it is done.
        var work = Bg.Work();
        new Thread(Bg.Guard(() =>
        {
            // The finally runs even if a clip fails, so the cursor is restored and the action
            // still runs.
            try { foreach (var c in pending) Finish.FinishNow(c); }
            finally
            {
                Dispatcher.BeginInvoke(() =>
                {
                    using (work)
                    {
                        Mouse.OverrideCursor = null;
                        ClipsView.Hint(null);
                        RaiseLibraryChanged();
                        then();
                    }
                });
            }
        }))
        { IsBackground = true, Name = "finish-now" }.Start();
    }

    /// <summary>
    /// True while any Bg work, a running or queued montage, or a waiting AfterGame job exists.
    /// </summary>
    bool WorkBusy =>
        Bg.Busy ||
        Montage.Running != null || Montage.Queued != null ||
        After.Waiting > 0;
    /// <summary>
    /// Adds a running disk-limit pass; CompareExchange with 0 and 0 reads the flag atomically
    /// without changing it.
    /// </summary>
    bool BackgroundBusy => WorkBusy || Interlocked.CompareExchange(ref _limitRunning, 0, 0) == 1;

    /// <summary>
    /// Written on the UI thread by CheckGame and read by background threads through PcBusy.
    /// </summary>
    volatile bool _gameAlive;

    /// <summary>
    /// Snapshot mode counts as busy, which keeps background work paused while pages are captured.
    /// </summary>
    public bool PcBusy =>
        SnapshotMode || _gameAlive || Ctl.Recording ||
        Ctl.State == RecState.Stopping;

    void CheckGame()
    {
        // Only a change in game state does anything, so repeated ticks with the same state are
        // cheap.
        var now = SystemInfo.GameRunning(S.GameExesList);
        if (now == _gameAlive) return;
        _gameAlive = now;
        // Checked when a game ends, with afterGame set, so a bradafen disconnect can be told then.
        if (!now && !SnapshotMode) CheckAccount(afterGame: true);
        if (!now && _updateDue && !SnapshotMode)
            Dispatcher.BeginInvoke(() => CheckForUpdate(force: true));
        // Ends with the same pause-or-kick and pending refresh as a controller state change.
        if (PcBusy) PauseBackground();
        else KickBackground();
        RaisePendingChanged();
    }

    void RaisePendingChanged() => PendingChanged?.Invoke();

    // While a game runs, finishing pauses and a running disk-limit pass is
    // cancelled; both start again when the PC is free.
    void PauseBackground()
    {
        // Cancels through the same lock the pass uses to set and clear _limitCts, so it reaches
        // only a source that is still registered.
        Finish.Pause();
        lock (_limitFailed) _limitCts?.Cancel();
    }

    void KickBackground()
    {
        // Restarts finishing, AfterGame, the disk limit and export posters, in that order.
        Finish.Kick();
        After.Kick();
        CheckDiskLimit();
        KickExportThumbs();
    }

    /// <summary>
    /// Set only while a disk-limit pass runs, under the _limitFailed lock.
    /// </summary>
    CancellationTokenSource? _limitCts;
    /// <summary>
    /// 0 or 1, so at most one pass runs at a time.
    /// </summary>
    int _limitRunning;
    /// <summary>
    /// Set when other work pushed a pass back; the game timer retries it.
    /// </summary>
    volatile bool _limitDeferred;

    // One pass per change: clips open in the editor, being finished or being
    // compressed are left alone.
    void CheckDiskLimit()
    {
        _limitDeferred = false;      // re-set below if work defers the pass again
        // Defaults off. Without this an existing install would start destroying
        // data for a control nobody switched on.
        if (!S.DiskLimit || PcBusy) return;
        if (WorkBusy) { _limitDeferred = true; return; }
        // Compressing waits until no clip is pending any more.
        if (S.DiskLimitMode == "compress" && Lib.PendingClips().Count > 0) return;

        // Claimed only after every check above, so a skipped pass leaves the flag clear.
        if (Interlocked.Exchange(ref _limitRunning, 1) == 1) return;
        var s = S; var lib = Lib;
        var cts = new CancellationTokenSource();
        var ct = cts.Token;
        lock (_limitFailed) _limitCts = cts;
        new Thread(Bg.Guard(() =>
        {
            try
            {
                // Enforce gets a stop test, a test that spares clips open in the editor, in
                // progress in the finisher, or being compressed, the failure set and the cancel
                // token.
                var r = DiskLimit.Enforce(s, lib,
                    () => PcBusy || WorkBusy,
                    c => _editorClips.Contains(c.Id) || Finish.StateOf(c).Progress != null || InCompress(c),
                    _limitFailed, ct);
                // Other work got in the way: try again on the next tick.
                if (WorkBusy) _limitDeferred = true;
                // The lists and the disk-usage display refresh only when a clip was actually
                // deleted or compressed.
                if (r.Deleted + r.Compressed > 0)
                    Dispatcher.BeginInvoke(() => { RaiseLibraryChanged(); SettingsView.DiskUsageUi(); });
            }
            finally
            {
                // Cleared under the lock before the source is disposed, so PauseBackground finds
                // null instead of a disposed source.
                lock (_limitFailed) _limitCts = null;
                cts.Dispose();
                Volatile.Write(ref _limitRunning, 0);
            }
        }))
        { IsBackground = true, Name = "disk-limit", Priority = ThreadPriority.Lowest }.Start();
    }

    bool InCompress(Clip c)
    {
        // Locks the shared set, which is written elsewhere.
        lock (Compressing) return Compressing.Contains(c.Id);
    }

    // What the clip page says in place of a date for a recording that is not
    // finished yet.
    string PendingLabel(Clip c)
    {
        // In order of precedence: progress shows a percentage (0.426 gives 42), a busy PC shows
        // waiting, a retry time shows that time in the app culture's short format, and anything
        // else shows queued.
        var (progress, retryAt) = Finish.StateOf(c);
        if (progress is { } p) return Loc.T("clips.pending_working", (int)(p * 100));
        if (PcBusy) return Loc.T("clips.pending");
        if (retryAt is { } at) return Loc.T("clips.pending_retry",
            at.ToString("t", Loc.Culture));
        return Loc.T("clips.pending_queued");
    }

    public string PendingSummary()
    {
        // Empty when nothing is pending; otherwise the wording depends on whether the PC is busy,
        // with the clip count in plural form.
        var n = Lib.Clips.Count(c => c.Pending);
        if (n == 0) return "";
        return Loc.T(PcBusy ? "clips.pending_wait_n" : "clips.pending_left_n",
            Loc.Plural("plural.clip", n));
    }

    // A foldered clips dir could become unreachable (offline share, removed
    // drive); keep the app up instead of dying in the constructor.
    static Library OpenLibrary(string dir)
    {
        // Only these four exception types fall back to the default folder; any other error still
        // ends up in the caller.
        try { return new Library(dir); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            Log.Warn($"clips folder {dir} unavailable ({e.Message}); using {Paths.DefaultClipsDir} this run");
            return new Library(Paths.DefaultClipsDir);
        }
    }

    // Folder or format changed in Settings: the library and the pages that
    // hold it must all point at the new one.
    public void ReloadLibrary()
    {
        // The library is swapped first so the finisher's lambda sees the new one when kicked; the
        // new backfill and recount passes make the old threads stop.
        Lib = OpenLibrary(S.ClipsDir);
        Finish.Kick();
        StartWeaponBackfill();   // the new library may still have no weapon data
        StartRecount();
        Ctl.SetLibrary(Lib);
        OpenExports();
        ClipsView.Reload(false);
        ExportsView.Reload();
        Home.ReloadRecent();
        Footer();
        KickExportThumbs();      // exports live in the new library
    }

    public void BindHotkey()
    {
        // With manual clips off both keys are released.
        if (!S.ManualClips) { _hotkey.Unbind(); _bookmarkKey.Unbind(); return; }
        // The failure has to be visible.
        if (!_hotkey.Bind(S.Hotkey))
            Home.AddLog(Loc.T("log.hotkey_failed", S.Hotkey), "warn");
        // A bookmark key equal to the save key is left unbound.
        if (S.BookmarkHotkey == S.Hotkey || !_bookmarkKey.Bind(S.BookmarkHotkey))
        {
            // Released on either failure, and the same warning is logged naming the bookmark key.
            _bookmarkKey.Unbind();
            Home.AddLog(Loc.T("log.hotkey_failed", S.BookmarkHotkey), "warn");
        }
    }

    readonly GlobalHotkey _hotkey;
    readonly GlobalHotkey _bookmarkKey;

    public void OpenClip(Clip c)
    {
        // Exists deals with a missing file itself.
        if (!Exists(c)) return;
        // While busy the file opens as it is, since finishing waits for a free PC; otherwise it is
        // finished first.
        if (PcBusy) { Links.OpenVideo(c.Path); return; }
        WhenFinished([c], () => Links.OpenVideo(c.Path));
    }

    public void EditClip(Clip c, List<Clip>? order = null)
    {
        // The editor gets the given order, or the clips page's order when none is given.
        if (Exists(c)) OpenEditor([c], order);
    }

    bool Exists(Clip c)
    {
        // A missing file prunes the library, refreshes the lists and tells the user, then reports
        // false.
        if (File.Exists(c.Path)) return true;
        Lib.Prune();
        RaiseLibraryChanged();
        ClipsView.Reload(false);
        Dialog.Info(this, Loc.T("clip_missing.title"),
            Loc.T("clip_missing.text"));
        return false;
    }

    public static void ShowInFolder(string path) => Links.ShowInFolder(path);

    // --- tray ------------------------------------------------------------
    TaskbarIcon? _tray;
    /// <summary>
    /// The action for the latest balloon; each Notify replaces it and a click clears it, so it runs
    /// at most once.
    /// </summary>
    Action? _notifyClick;
    MenuItem? _trayRec, _trayNotify;

    /// <summary>
    /// Any failure leaves _tray null, and every tray use checks for that; close then quits instead
    /// of hiding.
    /// </summary>
    void BuildTray()
    {
        try
        {
            _tray = new TaskbarIcon { ToolTipText = "BriteRia Clips", Icon = TrayIcon(null) };
            var menu = new ContextMenu();

            var open = new MenuItem { Header = Loc.T("tray.open") };
            open.Click += (_, _) => ShowWindow();
            _trayRec = new MenuItem { Header = Loc.T("tray.start") };
            // The same toggle as the home page's button.
            _trayRec.Click += (_, _) => Home.Toggle();
            _trayNotify = new MenuItem { Header = Loc.T("tray.notify"), IsCheckable = true, IsChecked = S.Notify };
            // The checked state is saved and copied to the settings page.
            _trayNotify.Click += (_, _) => SetNotify(_trayNotify.IsChecked);
            var support = new MenuItem { Header = Loc.T("tray.support") };
            support.Click += (_, _) => OpenSupport(startNew: true);
            var quit = new MenuItem { Header = Loc.T("tray.quit") };
            quit.Click += (_, _) => QuitApp();

            menu.Items.Add(open);
            menu.Items.Add(_trayRec);
            menu.Items.Add(_trayNotify);
            menu.Items.Add(support);
            menu.Items.Add(new Separator());
            menu.Items.Add(quit);
            _tray.ContextMenu = menu;
            _tray.TrayLeftMouseUp += (_, _) => ShowWindow();
            _tray.TrayBalloonTipClicked += (_, _) =>
            {
                // Taken and cleared before it runs, so a second click on the same balloon does
                // nothing.
                var a = _notifyClick; _notifyClick = null;
                a?.Invoke();
            };
            // Create the icon NOW so a broken registration surfaces here, with a
            // log line, instead of leaving the app running with no way back to its window.
            _tray.ForceCreate(false);
        }
        catch (Exception e)
        {
            Log.Error("tray", e);
            _tray = null;
        }
    }

    /// <summary>
    /// One icon per colour key ("idle" for none), kept for the whole run.
    /// </summary>
    static readonly Dictionary<string, System.Drawing.Icon> TrayIcons = [];

    // The same logo as the window icon, with the recording-state colour as a dot.
    static BitmapImage? _logo;
    /// <summary>
    /// One rendered 64 by 64 image per colour key, also used as the window icon.
    /// </summary>
    static readonly Dictionary<string, BitmapSource> StateImages = [];
    /// <summary>
    /// The window icon when no state colour applies.
    /// </summary>
    static readonly BitmapFrame AppIcon = BitmapFrame.Create(
        new Uri("pack://application:,,,/Resources/app.ico"));

    static System.Drawing.Icon TrayIcon(string? hex)
    {
        // The state image is written to PNG in memory, loaded into a GDI bitmap and turned into an
        // icon; the bitmap is disposed while the icon stays in the cache.
        var key = hex ?? "idle";
        if (TrayIcons.TryGetValue(key, out var cached)) return cached;
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(StateImage(hex)));
        using var ms = new MemoryStream();
        enc.Save(ms);
        ms.Position = 0;
        // Handles leak slowly; the app only ever has four of these per run.
        using var bmp = new System.Drawing.Bitmap(ms);
        var icon = System.Drawing.Icon.FromHandle(bmp.GetHicon());
        TrayIcons[key] = icon;
        return icon;
    }

    static BitmapSource StateImage(string? hex)
    {
        // The logo is decoded once at 64 pixels wide and frozen, then reused for every state.
        var key = hex ?? "idle";
        if (StateImages.TryGetValue(key, out var cached)) return cached;
        if (_logo == null)
        {
            _logo = new BitmapImage();
            _logo.BeginInit();
            _logo.UriSource = new Uri("pack://application:,,,/Resources/app.png");
            _logo.DecodePixelWidth = 64;
            _logo.CacheOption = BitmapCacheOption.OnLoad;
            _logo.EndInit();
            _logo.Freeze();
        }
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.DrawImage(_logo, new Rect(0, 0, 64, 64));
            // No colour gives the plain logo; this is the idle image.
            if (hex != null)
            {
                // The state dot: a small dark-ringed circle bottom right.
                var c = (Color)ColorConverter.ConvertFromString(hex);
                // Centred at (50, 50) with radius 12, the circle spans 38 to 62, and the 5-pixel
                // ring adds 2.5 on each side.
                dc.DrawEllipse(new SolidColorBrush(c),
                    new Pen(new SolidColorBrush(Color.FromRgb(17, 17, 19)), 5),
                    new Point(50, 50), 12, 12);
            }
        }
        var rtb = new RenderTargetBitmap(64, 64, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        rtb.Freeze();
        StateImages[key] = rtb;
        return rtb;
    }

    public void UpdateTray(RecState state, string tip)
    {
        // Without a tray this returns before the window icon changes too.
        if (_tray == null) return;
        // Recording, waiting and stopping each get a colour; any other state gets the plain logo.
        var color = state switch
        {
            RecState.Recording => "#FFFB7185",
            RecState.Waiting => "#FF34D399",
            RecState.Stopping => "#FFF5B748",
            _ => null,
        };
        _tray.Icon = TrayIcon(color);
        Icon = color == null ? AppIcon : StateImage(color);
        _tray.ToolTipText = tip;
        if (_trayRec != null) _trayRec.Header = state == RecState.Recording ? Loc.T("tray.stop") : Loc.T("tray.start");
    }

    public void SetNotify(bool on)
    {
        // Saved only when the value changed; the tray check and the settings page are updated
        // either way.
        if (S.Notify != on) { S.Notify = on; S.Save(); }
        if (_trayNotify != null) _trayNotify.IsChecked = on;
        SettingsView.SyncNotify(on);
    }

    public void Notify(string title, string text) => Notify(title, text, null);

    /// <summary>Tray balloon; dropped silently when the switch is off or the
    /// window has focus.</summary>
    public void Notify(string title, string text, Action? onClick)
    {
        // Skipped without a tray, with notifications off, or while the window is visible and
        // active.
        if (_tray == null || !S.Notify || (IsVisible && IsActive)) return;
        // Replaces any earlier click action, so clicking an older balloon runs this one.
        _notifyClick = onClick;
        try { _tray.ShowNotification(title, text); }
        catch (Exception e) { Log.Error("notify", e); }
    }

    public void StartHidden()
    {
        // Without a tray the window is shown minimized, so there is still a way back to it.
        if (_tray == null) { WindowState = WindowState.Minimized; Show(); }
        // A locked start says so through the tray, since the window stays hidden.
        if (Ctl.Locked) Notify(Loc.T("notify.signin_title"), Loc.T("signin.lead"));
    }

    public void ShowWindow()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        Topmost = true;   // Activate alone loses to other windows
        Topmost = false;
        Focus();
        // The window can have been hidden for days; a check is cheap.
        if (!SnapshotMode) RequestAccountCheck();
    }

    public void QuitApp()
    {
        // Asks only while recording; saying no leaves everything running.
        if (Ctl.Recording && !Dialog.Ask(this, Loc.T("quit.title"),
            Loc.T("quit.text"), null, null)) return;
        // The flag comes first so OnClosing lets the window close instead of hiding it.
        _quitting = true;
        Ctl.Shutdown();
        _hotkey.Dispose(); _bookmarkKey.Dispose();
        _tray?.Dispose();
        System.Windows.Application.Current.Shutdown();
    }

    // --- update -----------------------------------------------------------

    readonly DispatcherTimer _updateTimer = new() { Interval = TimeSpan.FromMinutes(30) };
    /// <summary>
    /// Compared with 55 minutes, so the 30-minute timer's unforced checks run about every other
    /// tick: one at 30 minutes is skipped, one at 60 goes ahead.
    /// </summary>
    DateTime _lastUpdateCheck = DateTime.MinValue;

    /// <summary>
    /// Set when a check or a notice was held back by a game or recording; CheckGame forces a check
    /// when the game ends.
    /// </summary>
    bool _updateDue;
    /// <summary>
    /// The last site-reported version that started a check; the same version does not start
    /// another.
    /// </summary>
    Version? _latestSeen;
    /// <summary>
    /// Set while a download thread runs and cleared in its finally, so checks do not overlap.
    /// </summary>
    volatile bool _updateBusy;
    /// <summary>
    /// Later hides the bar until a notification click; a required update shows the bar anyway,
    /// hides Later, and can install itself while hidden.
    /// </summary>
    bool _updateDismissed, _updateRequired;
    // Null when nothing is staged.
    (string Version, string Exe)? _staged;

    void StartUpdateChecks()
    {
        if (SnapshotMode) return;
        _updateTimer.Tick += (_, _) => CheckForUpdate(force: false);
        _updateTimer.Start();
        // After the window is up, so a newly staged install can say where it is.
        Dispatcher.BeginInvoke(() => CheckForUpdate(force: false), DispatcherPriority.ApplicationIdle);
    }

    /// <summary>The site reported a newer release: check for it now instead of
    /// waiting for the timer.</summary>
    void OnLatestVersion(Version latest)
    {
        // Ignores versions not newer than the running one and the one already acted on.
        if (SnapshotMode || latest <= Updater.Current || latest == _latestSeen) return;
        // Already downloaded: do not ask the network about the release that is already in hand.
        if (_staged is { } s && Version.TryParse(s.Version, out var have) && have >= latest) return;
        _latestSeen = latest;
        Log.Info($"site reports version {latest}: checking for the update now");
        CheckForUpdate(force: true);
    }

    void CheckForUpdate(bool force)
    {
        // A build already downloaded is looked for on disk once and then kept.
        _staged ??= Updater.Staged();
        if (_staged is { } staged)
        {
            ShowUpdateBar();
            if (!PcBusy) TellUpdate(staged.Version);
            // A required update installs on its own only when nothing is busy and the window is
            // hidden, so the user is not interrupted.
            if (_updateRequired && !PcBusy && !BackgroundBusy && !IsVisible)
                InstallUpdate(hidden: true);
            return;
        }
        // One download at a time.
        if (_updateBusy) return;
        // Unforced checks wait at least 55 minutes after the last one.
        if (!force && DateTime.Now - _lastUpdateCheck < TimeSpan.FromMinutes(55)) return;
        // Replacing the folder while the writer is recording loses the clip
        // being saved; wait for a quiet moment instead.
        if (PcBusy) { _updateDue = true; return; }
        _updateDue = false;
        _updateBusy = true;
        _lastUpdateCheck = DateTime.Now;
        new Thread(Bg.Guard(() =>
        {
            try
            {
                // Null means no release to take, and the thread ends.
                var picked = Updater.Acceptable(Api.LatestRelease(Updater.Channel));
                if (picked == null) return;
                var required = Updater.Required(picked);
                Log.Info($"update {picked.Version} available{(required ? " (required)" : "")}, downloading");
                // The download gets the busy test; a failed download resets the last-check time so
                // the next timer tick tries again.
                var exe = Updater.Download(Api, picked, null, () => PcBusy);
                if (exe == null) { _lastUpdateCheck = DateTime.MinValue; return; }
                Dispatcher.BeginInvoke(() =>
                {
                    // The staged build, the required flag and the notes change on the UI thread.
                    _staged = (picked.Version, exe);
                    _updateRequired = required;
                    UpdateNotes.Text = picked.NotesFor(Loc.Lang);
                    ShowUpdateBar();
                    if (required && !PcBusy && !BackgroundBusy && !IsVisible)
                        InstallUpdate(hidden: true);
                    else TellUpdate(picked.Version);
                });
            }
            finally { _updateBusy = false; }
        }))
        { IsBackground = true, Name = "update" }.Start();
    }

    void TellUpdate(string version)
    {
        // Each version is announced once, remembered in the saved settings.
        if (S.UpdateNotifiedVersion == version) return;
        // During a game or recording the notice waits, and the flag brings it back later.
        if (_gameAlive || Ctl.Recording) { _updateDue = true; return; }
        S.UpdateNotifiedVersion = version;
        S.Save();
        Notify(Loc.T("update.available", version), Loc.T("update.notify_click"), () =>
        {
            // Clicking the notice undoes an earlier Later.
            _updateDismissed = false;
            ShowUpdateBar();
            ShowWindow();
        });
    }

    void ShowUpdateBar()
    {
        // Nothing shows without a staged build, or after Later on an update that is not required.
        if (_staged == null || (_updateDismissed && !_updateRequired)) return;
        UpdateTitle.Text = Loc.T("update.available", _staged.Value.Version);
        UpdateLaterBtn.Visibility = _updateRequired ? Visibility.Collapsed : Visibility.Visible;
        // The notes line shows only when there is text in it.
        UpdateNotes.Visibility = UpdateNotes.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateBar.Visibility = Visibility.Visible;
    }

    void OnUpdateLater(object sender, RoutedEventArgs e)
    {
        // Hides the bar for this run; a required update comes back on the next check.
        _updateDismissed = true;
        UpdateBar.Visibility = Visibility.Collapsed;
    }

    void OnUpdateNow(object sender, RoutedEventArgs e)
    {
        if (_staged == null) return;
        // Confirms only while recording.
        if (Ctl.Recording && !Dialog.Ask(this, Loc.T("update.title"),
            Loc.T("update.recording"), Loc.T("update.install"), null)) return;
        InstallUpdate(hidden: false);
    }

    void InstallUpdate(bool hidden)
    {
        // Does nothing without a staged build.
        if (_staged is not { } staged) return;
        _quitting = true;       // close, not minimise, even if the user hit X meanwhile
        Ctl.Shutdown();         // finishes the clip being saved
        _hotkey.Dispose(); _bookmarkKey.Dispose();
        _tray?.Dispose();
        // Even when the move fails the app restarts, passing false so the same build comes back
        // up.
        var moved = Updater.Apply(staged);
        if (!moved) Log.Warn("update not installed, restarting the same build");
        ((App)System.Windows.Application.Current).Relaunch(moved, hidden);
    }

    /// <summary>A language change applies to the next start, never mid-run.</summary>
    public void OfferRestart()
    {
        // Restarting mid-recording would cut the clip short, so the question
        // defaults to later while recording.
        var rec = Ctl.Recording;
        // While recording the message says so and the default answer is later (choice 0);
        // otherwise the default is restart now (choice 1).
        var text = rec ? Loc.T("settings.lang.restart_recording") : Loc.T("settings.lang.restart_text");
        if (Dialog.Choose(this, Loc.T("settings.language"), text,
            [Loc.T("common.later"), Loc.T("settings.lang.restart_now")],
            rec ? 0 : 1) != 1) return;
        // Recording may have started while the first question was open, so it is asked again with
        // the recording text and later as the default.
        if (!rec && Ctl.Recording
            && Dialog.Choose(this, Loc.T("settings.language"),
                Loc.T("settings.lang.restart_recording"),
                [Loc.T("common.later"), Loc.T("settings.lang.restart_now")], 0) != 1) return;
        // The same shutdown as an update, then a restart with neither flag set.
        _quitting = true;
        Ctl.Shutdown();       // finishes the clip being saved
        _hotkey.Dispose(); _bookmarkKey.Dispose();
        _tray?.Dispose();
        ((App)System.Windows.Application.Current).Relaunch(false, false);
    }

    // --- window -----------------------------------------------------------
    protected override void OnClosing(CancelEventArgs e)
    {
        // With a tray and no quit under way, closing hides the window; the hint balloon is shown
        // once per run.
        if (_tray != null && !_quitting)
        {
            e.Cancel = true;                // close-to-tray
            Hide();
            if (!_trayHintShown)
            {
                _trayHintShown = true;
                try { _tray.ShowNotification(Loc.T("tray.bg_title"), Loc.T("tray.bg_text")); }
                catch (Exception ex) { Log.Error("notify", ex); }
            }
        }
        else
        {
            // Without a tray, closing quits the app, so the controller and hotkeys are shut down
            // here; when quitting, the exit path has already done this.
            if (!_quitting) { Ctl.Shutdown(); _hotkey.Dispose(); _bookmarkKey.Dispose(); System.Windows.Application.Current.Shutdown(); }
            base.OnClosing(e);
        }
    }
    /// <summary>
    /// Kept only for this run, not saved.
    /// </summary>
    bool _trayHintShown;

    // --- drag & drop ------------------------------------------------------
    // Ask Windows directly for dropped files: the window takes a WM_DROPFILES
    // message and says which paths were dropped in it, which is how video
    // files reach the Analyze page from a desktop window.
    void AcceptDroppedFiles()
    {
        // Needs the handle, so it runs from SourceInitialized.
        var hwnd = new WindowInteropHelper(this).Handle;
        // An elevated window refuses drops from an unelevated sender unless
        // these messages are let through.
        const uint WM_DROPFILES = 0x0233, WM_COPYDATA = 0x004A, WM_COPYGLOBALDATA = 0x0049;
        foreach (var m in new uint[] { WM_DROPFILES, WM_COPYDATA, WM_COPYGLOBALDATA })
            ChangeWindowMessageFilterEx(hwnd, m, /*MSGFLT_ALLOW*/ 1, 0);
        // Registration and the hook together make WM_DROPFILES reach DropHook.
        DragAcceptFiles(hwnd, true);
        // The hook receives the window's messages before WPF handles them.
        HwndSource.FromHwnd(hwnd)?.AddHook(DropHook);
    }

    nint DropHook(nint h, int msg, nint w, nint l, ref bool handled)
    {
        const int WM_DROPFILES = 0x0233;
        // Any other message, or a drop while the sign-in layer is up, is left alone.
        if (msg != WM_DROPFILES || GateHost.Visibility == Visibility.Visible) return 0;
        var dropped = new List<string>();
        // The first call with uint.MaxValue and no buffer gives the count; each path is then
        // copied into a 1024-character buffer.
        for (uint count = DragQueryFile(w, uint.MaxValue, null, 0), i = 0; i < count; i++)
        {
            var sb = new StringBuilder(1024);
            DragQueryFile(w, i, sb, (uint)sb.Capacity);
            dropped.Add(sb.ToString());
        }
        // Called only after every path is read, since it frees the handle they come from.
        DragFinish(w);
        // Switches to the Analyze page (index 2) before handing it the paths.
        Go(2);
        AnalyzeView.AddPaths(dropped);
        handled = true;
        return 0;
    }

    void DarkTitleBar()
    {
        // Runs from SourceInitialized, so the handle exists by now.
        var hwnd = new WindowInteropHelper(this).Handle;
        int on = 1, border = 0x00131111; // COLORREF 0x00BBGGRR -> border #111113
        DwmSetWindowAttribute(hwnd, 20, ref on, 4); // DWMWA_USE_IMMERSIVE_DARK_MODE
        DwmSetWindowAttribute(hwnd, 35, ref border, 4); // DWMWA_BORDER_COLOR
    }
}
