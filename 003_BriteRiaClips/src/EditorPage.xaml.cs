/*
 * Edits a list of pieces, where each piece is a clip with its own In/Out trim and sound-track
 * choice, and turns them into a saved cut, an export or a montage. Selecting a piece tears down
 * the old players and starts a background load. That load hands back a native player or a preview
 * copy for the picture, and a separate sound mix when tracks are picked. The _loadGen counter ties
 * each load to one selection, so results that arrive after another piece was picked are disposed
 * or ignored. While playing, a 33 ms timer moves the bar and time text, stops at the Out point and
 * keeps the mix in step with the picture. Save, export and montage run off the UI thread under
 * Busy, which blocks remove, flip and back until their completion callbacks clear it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BriteRia.Clips.Core;

namespace BriteRia.Clips;

/// <summary>Piece editor: trim the pieces, reorder them, drop one, pick their sound tracks, then save a cut, export it or join all pieces into a montage. Preview runs on the native player where it can, otherwise on a preview copy in the media element.</summary>
public partial class EditorPage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Shortest piece in seconds that MarkIn and MarkOut keep: with Out at 10, In can be set no
    /// later than 9.5.
    /// </summary>
    const double MinPiece = 0.5;
    /// <summary>
    /// During a bar drag, seeks are applied at most once per this interval, and the latest skipped
    /// position waits in _pendingSeek for _seekLater.
    /// </summary>
    static readonly TimeSpan SeekEvery = TimeSpan.FromMilliseconds(40);
    // Paths the native player has failed on: that source skips native playback and goes
    // straight to the preview copy.
    static readonly HashSet<string> NativeFailed = new(StringComparer.OrdinalIgnoreCase);

    readonly MainWindow _win;
    readonly List<Piece> _pieces;
    readonly DispatcherTimer _tick;
    readonly DispatcherTimer _seekLater;
    /// <summary>
    /// True between the bar's DragStarted and DragEnded. While set, bar seeks are throttled and
    /// Flip does nothing.
    /// </summary>
    bool _dragging;
    /// <summary>
    /// Whether playback was running when the drag began, so OnBarUp can restart it.
    /// </summary>
    bool _resumeAfterDrag;
    /// <summary>
    /// Newest drag position not yet applied, or null once FlushSeek has used it.
    /// </summary>
    double? _pendingSeek;
    /// <summary>
    /// TickCount64 of the last throttled seek that was applied.
    /// </summary>
    long _lastSeek;
    /// <summary>
    /// Selected piece. It is null when nothing is shown, after Unshow, and while the native-failure
    /// handler forces a reload.
    /// </summary>
    Piece? _cur;
    bool _playing;
    bool _busy;
    /// <summary>
    /// Bumped on each selection, Unshow and unload. Background work captures it and drops its
    /// result when it no longer matches.
    /// </summary>
    int _loadGen;
    /// <summary>
    /// Separate sound mix. While it exists, the picture plays muted.
    /// </summary>
    PreviewMix? _mix;
    FfPlayer? _native;
    WriteableBitmap? _picture;
    /// <summary>
    /// 1 while a ShowPicture call is queued, so FrameReady posts at most one at a time.
    /// </summary>
    int _picturePosted;
    /// <summary>
    /// While armed, the mix waits for the picture to really start moving before it plays; see
    /// SyncMix.
    /// </summary>
    bool _armed;
    double _armedAt;
    long _armedTick;
    /// <summary>
    /// When the mix was last started or resynced. Resyncs stay at least 250 ms apart.
    /// </summary>
    long _lastSnap;
    // The clips Prev/Next walk through while a single clip is on screen.
    readonly List<Clip> _order;
    // Whether the Sound row was changed by hand; the flip guard asks about it.
    bool _soundPicked;

    /// <summary>A clip during editing. In/Out are the per-piece trim bounds; the bar only knows the selected one.</summary>
    sealed class Piece : INotifyPropertyChanged
    {
        /// <summary>
        /// A new piece spans the whole clip: In stays 0 and Out starts at the clip's duration.
        /// </summary>
        public Piece(Clip clip) { Clip = clip; Out = clip.Duration; Thumb = Fmt.Thumb(clip.Thumb, 200); }
        public Clip Clip { get; }
        public double In { get; set; }
        public double Out { get; set; }
        public BitmapSource? Thumb { get; }
        /// <summary>
        /// Tag name, followed by the weapon after a middle dot when the weapon is not empty.
        /// </summary>
        public string Title => Clip.Weapon.Length > 0 ? Tags.Name(Clip.Tag) + " · " + Clip.Weapon : Tags.Name(Clip.Tag);
        public string Meta => Loc.T("editor.piece_meta", Clock(In), Clock(Out), Fmt.Duration(Out - In));
        /// <summary>
        /// Audio track names from the probe. While null, OnPiece treats the tracks as unknown and
        /// probes for them.
        /// </summary>
        public List<string>? Tracks { get; set; }
        /// <summary>
        /// Null hides the Sound row.
        /// </summary>
        public AudioPick? Pick { get; set; }
        /// <summary>
        /// Built fresh on each read, so it captures the trim and pick as they are at that moment.
        /// </summary>
        public Cut Cut => new(Clip, In, Out, Pick);
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Only Meta is announced, which is enough for the list to redraw the times after a trim.
        /// </summary>
        public void Changed() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Meta)));
        public override string ToString() => $"{Title}, {Meta}";
    }

    public EditorPage(MainWindow win, List<Clip> clips, List<Clip>? order = null)
    {
        _win = win;
        // Copies the order list so that Flip's pruning never changes the caller's list.
        _order = order == null ? [] : [.. order];
        // Clips whose file is gone are left out before any piece exists.
        _pieces = clips.Where(c => File.Exists(c.Path)).Select(c => new Piece(c)).ToList();
        InitializeComponent();
        Pieces.ItemsSource = _pieces;
        Bar.Seek += OnBarSeek;
        Bar.DragStarted += OnBarDown;
        Bar.DragEnded += OnBarUp;
        // Dragging the bar's range handles writes straight into the selected piece.
        Bar.RangeChanged += (a, b) => { if (_cur == null) return; _cur.In = a; _cur.Out = b; _cur.Changed(); };
        _tick = new DispatcherTimer(TimeSpan.FromMilliseconds(33), DispatcherPriority.Render, (_, _) => Tick(), Dispatcher);
        // That constructor starts the timer; it runs only while playing (TogglePlay starts it).
        _tick.Stop();
        _seekLater = new DispatcherTimer(SeekEvery, DispatcherPriority.Input, (_, _) => FlushSeek(), Dispatcher);
        // Warms the native player for the screen size, then selects the first piece, which runs
        // OnPiece.
        Loaded += (_, _) =>
        {
            var (bw, bh) = BoxPixels();
            FfPlayer.Warm(_win.S, bw, bh, null);
            if (Pieces.Items.Count > 0) Pieces.SelectedIndex = 0;
            Focus();
        };
        Unloaded += (_, _) =>
        {
            _tick.Stop(); _seekLater.Stop();
            // Bumping _loadGen first makes any load still in flight discard what it produces.
            _loadGen++; DropMix(); DropNative(); Player.Close();
        };
        ButtonsUi();
    }

    /// <summary>
    /// Formats seconds as minutes, seconds and tenths, showing negatives as 0. For example, 75.34
    /// gives 1:15.3.
    /// </summary>
    static string Clock(double t) => TimeSpan.FromSeconds(Math.Max(0, t)).ToString(@"m\:ss\.f", Loc.Culture);

    /// <summary>Another piece became selected — from the list or an arrow key — so its clip loads and the picture starts paused on its In point.</summary>
    void OnPiece(object sender, SelectionChangedEventArgs e)
    {
        // Ignores a null selection and re-selection of the piece already shown.
        if (Pieces.SelectedItem is not Piece p || p == _cur) return;
        Pause();
        _cur = p;
        Bar.Load(p.Clip.Duration, p.In, p.Out, p.Clip.KillOffsets);
        DropMix();
        DropNative();
        Player.Close(); Player.Source = null;
        PlayerNote.Text = Loc.T("editor.preparing");
        PlayerNote.Visibility = Visibility.Visible;
        // gen is checked on the dispatcher before anything from this load is used.
        var gen = ++_loadGen;
        // Settings, known tracks and box size are read here on the UI thread, because the thread
        // must not touch the page.
        var s = _win.S;
        var known = p.Tracks;
        var (boxW, boxH) = BoxPixels();
        SoundUi();
        OverlayUi();
        new Thread(Bg.Guard(() => {
            // The native route is tried only for paths it has not failed on, and only when
            // FfPlayer.Usable allows it.
            if (!NativeFailed.Contains(p.Clip.Path) && FfPlayer.Usable(s))
            {
                var pi = Editor.Probe(s, p.Clip);
                var tags = ClipTools.FixColorTags(pi);
                // The native player is used only when FixColorTags returns no tags and the probe
                // found a width. Otherwise the code falls through to the preview copy.
                if (tags.Length == 0 && pi.Width > 0)
                {
                    var native = FfPlayer.Open(s, p.Clip.Path, pi, boxW, boxH);
                    if (native != null)
                    {
                        // The player is taken on the UI thread, or disposed if another piece was
                        // selected meanwhile.
                        Dispatcher.BeginInvoke(() => { if (gen != _loadGen) native.Dispose(); else UseNative(native); });
                        // On the first probe, stores the tracks. It applies the settings' pick
                        // only if that pick selects streams among them and the piece has no pick
                        // yet.
                        if (known == null) Dispatcher.BeginInvoke(() => { p.Tracks = pi.Audio; if (AudioPick.Streams(pi.Audio, AudioPick.FromSettings(s)) != null) p.Pick ??= AudioPick.FromSettings(s); if (p == _cur) SoundUi(); });
                        var mix = PreviewMix.Load(s, p.Clip.Path, known ?? pi.Audio, true);
                        // Without a mix, the native picture plays on its own sound path.
                        if (mix == null) return;
                        if (!mix.Open()) { mix.Dispose(); return; }
                        Dispatcher.BeginInvoke(() => { if (gen != _loadGen) mix.Dispose(); else UseMix(mix); });
                        // Returns so the preview copy is not built as well.
                        return;
                    }
                }
            }

            // A cached copy, when there is one, goes on screen before any probing.
            var copy = Editor.CachedProxy(p.Clip);
            if (copy != null)
            {
                Editor.UsedProxy(copy);
                Paint(gen, copy);
            }

            // Probes only when tracks are unknown. With known tracks, Proxy below gets null for
            // the probe.
            ProbeInfo? probed = known == null ? Editor.Probe(s, p.Clip) : null;
            var tracks = known ?? probed!.Audio;
            if (known == null)
                Dispatcher.BeginInvoke(() => { p.Tracks = tracks; if (AudioPick.Streams(tracks, AudioPick.FromSettings(s)) != null) p.Pick ??= AudioPick.FromSettings(s); if (p == _cur) SoundUi(); });
            // Sound loads on its own thread, and only when the settings' pick selects streams in
            // these tracks, so building the copy is not delayed.
            if (AudioPick.Streams(tracks, AudioPick.FromSettings(s)) != null)
            {
                new Thread(Bg.Guard(() => {
                    var mix = PreviewMix.Load(s, p.Clip.Path, tracks, false);
                    if (mix == null) return;
                    if (!mix.Open()) { mix.Dispose(); return; }
                    Dispatcher.BeginInvoke(() => { if (gen != _loadGen) mix.Dispose(); else UseMix(mix); });
                }))
                { IsBackground = true, Name = "preview-sound" }.Start();
            }

            // Builds a copy only when none was cached. Paint treats a null path as failure.
            if (copy == null) Paint(gen, Editor.Proxy(s, p.Clip, probed));
        }))
        { IsBackground = true, Name = "preview" }.Start();
        ButtonsUi();
    }

    /// <summary>Shows the preview copy on the player, unless another piece was picked meanwhile.</summary>
    void Paint(int gen, string? path)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (gen != _loadGen) return;
            // Play opens the media. OnMediaOpened then pauses it and parks it on In.
            if (path == null) { PlayerNote.Text = Loc.T("editor.preview_failed"); OverlayUi(); }
            else { Player.Source = new Uri(path); Player.Play(); }
        });
    }

    // ---- Sound row --------------------------------------------------
    void SoundUi()
    {
        var tracks = _cur?.Tracks ?? [];
        var pick = _cur?.Pick;
        // The row stays hidden until a pick exists. Each box shows only if the probe listed a
        // track with exactly that name.
        SoundRow.Visibility = pick == null ? Visibility.Collapsed : Visibility.Visible;
        foreach (var (box, name, on) in new[] { (SndGame, "Game", pick?.Game), (SndSystem, "System", pick?.System), (SndMic, "Mic", pick?.Mic) })
        {
            box.Visibility = tracks.Contains(name) ? Visibility.Visible : Visibility.Collapsed;
            box.IsChecked = on == true;
        }
    }

    /// <summary>A changed track choice becomes part of this piece's cut.</summary>
    void OnSound(object sender, RoutedEventArgs e)
    {
        if (_cur == null) return;
        // The pick is rebuilt from all three boxes at once.
        _cur.Pick = new AudioPick(SndGame.IsChecked == true, SndSystem.IsChecked == true, SndMic.IsChecked == true);
        // This stays true until Flip loads another clip, and makes Edited prompt before leaving.
        _soundPicked = true;
        // A running mix follows the new choice without a reload.
        _mix?.Set(_cur.Pick);
    }

    /// <summary>The sound plays from a separate mix kept in step with the picture, which plays muted.</summary>
    void UseMix(PreviewMix mix)
    {
        DropMix();
        _mix = mix;
        mix.Set(_cur?.Pick);
        // Muting the picture leaves the mix as the only sound.
        Player.IsMuted = true;
        // While playing, the mix starts at once with its Delay added. When paused, it is parked on
        // the plain position, as SeekTo does.
        if (_playing) StartMix();
        else mix.Seek(Position);
    }

    void DropMix()
    {
        _mix?.Dispose();
        _mix = null;
        _armed = false;
        // Unmuting lets the media element's own sound return.
        Player.IsMuted = false;
    }

    void StartMix()
    {
        // The mix starts at the picture position plus its Delay, and the start time is recorded
        // for the 250 ms spacing.
        _mix?.Play(Position + (_mix?.Delay ?? 0));
        _armed = false;
        _lastSnap = Environment.TickCount64;
    }

    void SyncMix()
    {
        if (_mix is not { } mix) return;
        if (!_playing) return;
        var now = Environment.TickCount64;
        if (_armed)
        {
            // Starts the mix once the picture has moved away from where Play was pressed, or after
            // 400 ms. This avoids running ahead of a picture that is still starting.
            if (Position != _armedAt || now - _armedTick > 400) StartMix();
            return;
        }
        // Drift is checked at most every 250 ms.
        if (now - _lastSnap < 250) return;
        var want = Position + mix.Delay;
        // Drift over 45 ms triggers a seek. For example, position 10.0 with Delay 0.1 and mix time
        // 10.2 gives drift 0.1, so the mix seeks to 10.1.
        if (Math.Abs(mix.Time - want) > 0.045) { mix.Seek(want); _lastSnap = now; }
    }

    void UseNative(FfPlayer native)
    {
        _native = native;
        native.FrameReady += () =>
        {
            // Only the first frame since the last post queues ShowPicture. Frames arriving after
            // it are covered when that call copies the latest frame.
            if (Interlocked.Exchange(ref _picturePosted, 1) == 0)
                Dispatcher.BeginInvoke(DispatcherPriority.Render, ShowPicture);
        };
        // Events from a player that has already been replaced are ignored through ReferenceEquals.
        native.Ended += () => Dispatcher.BeginInvoke(() => { if (ReferenceEquals(_native, native)) Pause(); });
        native.Failed += () => Dispatcher.BeginInvoke(() =>
        {
            if (ReferenceEquals(_native, native) && _cur is { } p)
            {
                Log.Warn("native player failed on " + p.Clip.Path + "; preview copy instead");
                // NativeFailed is static, so the path skips native playback for every later load
                // in this process.
                NativeFailed.Add(p.Clip.Path);
                // Clearing _cur stops OnPiece from skipping the still-selected piece, and the
                // reload then takes the preview-copy route.
                _cur = null;
                OnPiece(this, null!);
            }
        });
        PlayerNote.Visibility = Visibility.Collapsed;
        Picture.Visibility = Visibility.Visible;
        SeekTo(_cur?.In ?? 0);
        OverlayUi();
    }

    void ShowPicture()
    {
        // The flag is cleared before copying, so a frame arriving during the copy posts another
        // call.
        Volatile.Write(ref _picturePosted, 0);
        _native?.CopyLatest((ptr, w, h, stride) =>
        {
            // The Bgr32 bitmap is reused until the frame size changes.
            if (_picture == null || _picture.PixelWidth != w || _picture.PixelHeight != h)
            {
                _picture = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgr32, null);
                Picture.Source = _picture;
            }
            _picture.WritePixels(new Int32Rect(0, 0, w, h), ptr, stride * h, stride);
        }, false);
    }

    void DropNative()
    {
        _native?.Dispose();
        _native = null;
        Picture.Source = null;
        _picture = null;
    }

    (int w, int h) BoxPixels()
    {
        var hwnd = new WindowInteropHelper(_win).Handle;
        if (hwnd != 0)
        {
            // Uses the output the window is on when it is known and at least 64 pixels in both
            // directions.
            var o = Core.SystemInfo.OutputForWindow(hwnd, Core.SystemInfo.ListOutputs());
            if (o is { Width: >= 64, Height: >= 64 }) return (o.Width, o.Height);
        }
        // Otherwise uses the primary screen in device pixels. For example, 1706.67 DIPs at a scale
        // of 1.5 gives 2560.
        var dpi = VisualTreeHelper.GetDpi(this);
        return ((int)(SystemParameters.PrimaryScreenWidth * dpi.DpiScaleX),
                (int)(SystemParameters.PrimaryScreenHeight * dpi.DpiScaleY));
    }

    void OnMediaOpened(object sender, RoutedEventArgs e)
    {
        // Paint started playback only to open the media, so it is paused here and parked on In.
        Player.Pause();
        PlayerNote.Visibility = Visibility.Collapsed;
        SeekTo(_cur?.In ?? 0);
        OverlayUi();
    }
    void OnMediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        Log.Warn("preview playback failed: " + e.ErrorException?.Message);
        PlayerNote.Text = Loc.T("editor.preview_failed");
        PlayerNote.Visibility = Visibility.Visible;
        OverlayUi();
    }
    void OnMediaEnded(object sender, RoutedEventArgs e) => Pause();

    // ---- Playback ---------------------------------------------------
    double Position => _native?.Position ?? Player.Position.TotalSeconds;
    void SeekTo(double t)
    {
        if (_cur == null) return;
        // Clamps to the whole clip, not to In/Out. The mix gets its Delay added only while
        // playing.
        t = Math.Clamp(t, 0, _cur.Clip.Duration);
        if (_native != null) _native.Seek(t); else Player.Position = TimeSpan.FromSeconds(t);
        _mix?.Seek(_playing ? t + _mix.Delay : t);
        Bar.Position = t;
        TimeUi(t);
        if (!_playing) GlyphUi();
    }

    void Tick()
    {
        if (_cur == null) return;
        var t = Position;
        // Reaching Out while playing pauses and parks exactly on Out. AtEnd then makes the next
        // play start again from In.
        if (_playing && t >= _cur.Out) { Pause(); SeekTo(_cur.Out); return; }
        Bar.Position = t;
        TimeUi(t);
        SyncMix();
    }

    void OnBarDown() { _dragging = true; _resumeAfterDrag = _playing; Pause(); }
    void OnBarSeek(double t)
    {
        // Clicks outside a drag seek directly.
        if (!_dragging) { SeekTo(t); return; }
        Bar.Position = t; TimeUi(t);
        _pendingSeek = t;
        // Example: last seek at 1000 ms and now 1025 ms, so the value waits and _seekLater flushes
        // the newest one later.
        if (Environment.TickCount64 - _lastSeek >= SeekEvery.TotalMilliseconds) FlushSeek();
        else _seekLater.Start();
    }
    void FlushSeek()
    {
        _seekLater.Stop();
        if (_pendingSeek is not { } t) return;
        _pendingSeek = null;
        _lastSeek = Environment.TickCount64;
        SeekTo(t);
    }
    void OnBarUp()
    {
        _dragging = false;
        // Applies the final drag position before any resume.
        FlushSeek();
        if (_resumeAfterDrag) TogglePlay();
        _resumeAfterDrag = false;
    }
    void TimeUi(double t) => TimeText.Text = Clock(t) + " / " + Clock(_cur?.Clip.Duration ?? 0);

    void OnPlay(object sender, RoutedEventArgs e) => TogglePlay();
    /// <summary>
    /// A visible note means the preview is still loading or has failed.
    /// </summary>
    bool VideoReady => _cur != null && (_native != null || Player.Source != null) && PlayerNote.Visibility != Visibility.Visible;
    void OnSurface(object sender, MouseButtonEventArgs e)
    {
        if (!VideoReady) return;
        TogglePlay();
        Focus();
        e.Handled = true;
    }
    /// <summary>
    /// Within 50 ms of Out counts as the end.
    /// </summary>
    bool AtEnd => _cur != null && Bar.Position >= _cur.Out - 0.05;
    void OverlayUi()
    {
        var ready = VideoReady;
        Surface.Cursor = ready ? Cursors.Hand : null;
        var show = ready && !_playing;
        GlyphUi();
        // Fades the big play button in over 120 ms. Hiding removes the animation so the Opacity of
        // 0 below shows through.
        BigPlay.BeginAnimation(OpacityProperty, show ? new DoubleAnimation(1, TimeSpan.FromMilliseconds(120)) : null);
        if (!show) BigPlay.Opacity = 0;
    }
    void GlyphUi()
    {
        var replay = AtEnd;
        // Skips the update when the glyph already matches.
        if (BigPlayIcon.Kind == (replay ? "rotate-ccw" : "play")) return;
        BigPlayIcon.Kind = replay ? "rotate-ccw" : "play";
        BigPlayIcon.Filled = !replay;
        BigPlayIcon.Margin = replay ? new Thickness(0) : new Thickness(4, 0, 0, 0);
    }
    void TogglePlay()
    {
        // Does nothing while no picture source is loaded.
        if (_cur == null || (_native == null && Player.Source == null)) return;
        if (_playing) { Pause(); return; }
        // Starting from before In or at the end jumps to In. Otherwise playback continues from the
        // parked spot.
        if (Bar.Position < _cur.In || AtEnd) SeekTo(_cur.In);
        if (_native != null) _native.Play(); else Player.Play();
        _playing = true;
        // Arms the mix so SyncMix starts it once the picture moves.
        _armed = _mix != null;
        _armedAt = Position;
        _armedTick = Environment.TickCount64;
        _tick.Start();
        PlayIcon.Kind = "pause";
        OverlayUi();
    }
    void Pause()
    {
        if (!_playing) return;
        if (_native != null) _native.Pause(); else Player.Pause();
        _mix?.Stop();
        _armed = false;
        _playing = false;
        _tick.Stop();
        PlayIcon.Kind = "play";
        // One last Tick updates the bar and time text to where playback stopped.
        Tick();
        OverlayUi();
    }

    void OnMarkIn(object sender, RoutedEventArgs e) => MarkIn();
    void OnMarkOut(object sender, RoutedEventArgs e) => MarkOut();
    void MarkIn()
    {
        if (_cur == null) return;
        // Example: Out 10 and position 9.8 give In 9.5. When Out is under 0.5, In can only be 0.
        _cur.In = Math.Clamp(Position, 0, Math.Max(0, _cur.Out - MinPiece));
        RangeUi();
    }
    void MarkOut()
    {
        if (_cur == null) return;
        // Example: In 4, position 4.2 and duration 30 give Out 4.5. A 0.3 s clip can only end at
        // 0.3.
        _cur.Out = Math.Clamp(Position, Math.Min(_cur.Clip.Duration, _cur.In + MinPiece), _cur.Clip.Duration);
        RangeUi();
    }
    void OnWhole(object sender, RoutedEventArgs e) { if (_cur is { } p) { p.In = 0; p.Out = p.Clip.Duration; RangeUi(); } }
    void RangeUi()
    {
        if (_cur == null) return;
        Bar.SetRange(_cur.In, _cur.Out);
        _cur.Changed();
        if (!_playing) GlyphUi();
    }

    void OnKey(object sender, KeyEventArgs e)
    {
        // Text boxes keep their keys.
        if (e.OriginalSource is TextBox) return;
        // Arrow keys step 0.1 s, or 1 s with Shift held.
        var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 1.0 : 0.1;
        switch (e.Key)
        {
            case Key.Space: TogglePlay(); break;
            case Key.Left: Pause(); SeekTo(Position - step); break;
            case Key.Right: Pause(); SeekTo(Position + step); break;
            case Key.I: MarkIn(); break;
            case Key.O: MarkOut(); break;
            case Key.PageUp: Flip(-1); break;
            case Key.PageDown: Flip(1); break;
            case Key.Escape: OnBack(this, new()); break;
            case Key.Delete: OnRemove(this, new()); break;
            // Other keys stay unhandled and continue to bubble.
            default: return;
        }
        e.Handled = true;
    }

    void Move(int by)
    {
        if (_cur == null) return;
        var i = _pieces.IndexOf(_cur);
        var j = i + by;
        if (j < 0 || j >= _pieces.Count) return;
        (_pieces[i], _pieces[j]) = (_pieces[j], _pieces[i]);
        Pieces.Items.Refresh();
        Pieces.SelectedItem = _cur;
    }
    void OnUp(object sender, RoutedEventArgs e) => Move(-1);
    void OnDown(object sender, RoutedEventArgs e) => Move(1);
    void OnRemove(object sender, RoutedEventArgs e)
    {
        if (_cur == null || _busy) return;
        var index = _pieces.IndexOf(_cur);
        _pieces.Remove(_cur);
        // Unshow clears _cur, so the next selection loads even if it lands on the same index.
        Unshow();
        Pieces.Items.Refresh();
        // Selects the piece that took the removed one's place, or the last piece.
        if (_pieces.Count > 0) Pieces.SelectedIndex = Math.Min(index, _pieces.Count - 1);
        else { Bar.Load(0, 0, 0, []); PlayerNote.Text = ""; TimeText.Text = ""; OverlayUi(); }
        ButtonsUi();
    }

    void Unshow()
    {
        _cur = null;
        _loadGen++;
        Pause();
        DropMix();
        DropNative();
        Player.Close();
        Player.Source = null;
    }

    void ButtonsUi()
    {
        MontageText.Text = Loc.T("editor.montage", _pieces.Count);
        SaveBtn.IsEnabled = _cur != null && !_busy;
        ExportBtn.IsEnabled = _cur != null && !_busy;
        FolderBtn.IsEnabled = _cur != null;
        MontageBtn.IsEnabled = _pieces.Count > 0 && !_busy;
        NavUi();
    }

    /// <summary>
    /// With at most one piece, Prev/Next walk through _order instead of the pieces.
    /// </summary>
    bool Browsing => _pieces.Count <= 1;
    /// <summary>
    /// Matched by Id. Returns -1 when the shown clip is not in the order.
    /// </summary>
    int OrderIndex => _cur == null ? -1 : _order.FindIndex(c => c.Id == _cur.Clip.Id);

    /// <summary>
    /// Returns the next index in direction by whose file exists, or -1. Example: order A, B, C with
    /// A shown and B missing gives 2 with skipped true.
    /// </summary>
    int Step(int by, out bool skipped)
    {
        skipped = false;
        var i = OrderIndex;
        // When the current clip is not in the order, the search starts just outside the list at
        // the matching end.
        if (i < 0) i = by > 0 ? -1 : _order.Count;
        for (var j = i + by; j is >= 0 && j < _order.Count; j += by)
        {
            if (File.Exists(_order[j].Path)) return j;
            skipped = true;
        }
        return -1;
    }

    /// <summary>
    /// Trims within 50 ms of the clip ends do not count as edits.
    /// </summary>
    bool Edited => _pieces.Count == 1 && (_soundPicked || _pieces[0].In > 0.05 || _pieces[0].Out < _pieces[0].Clip.Duration - 0.05);

    void OnPrev(object sender, RoutedEventArgs e) => Flip(-1);
    void OnNext(object sender, RoutedEventArgs e) => Flip(1);

    void Flip(int by)
    {
        if (_busy || _dragging) return;
        if (!Browsing)
        {
            // With several pieces, Flip only moves the selection.
            var i = (_cur == null ? -1 : _pieces.IndexOf(_cur)) + by;
            if (i >= 0 && i < _pieces.Count) Pieces.SelectedIndex = i;
            return;
        }
        var next = Step(by, out var skipped);
        if (next < 0) return;
        if (Edited && !Dialog.Ask(_win, Loc.T("editor.flip_title"), Loc.T("editor.flip_text"), Loc.T("editor.flip_yes"), null)) return;
        // Reads the clip before pruning, because RemoveAll shifts indices.
        var clip = _order[next];
        if (skipped) { _order.RemoveAll(c => !File.Exists(c.Path)); _win.Lib.Prune(); _win.RaiseLibraryChanged(); }
        Unshow();
        _pieces.Clear();
        _pieces.Add(new Piece(clip));
        _soundPicked = false;
        Pieces.Items.Refresh();
        // Setting -1 then 0 forces a SelectionChanged, and with _cur null OnPiece loads the new
        // clip.
        Pieces.SelectedIndex = -1;
        Pieces.SelectedIndex = 0;
        _win.EditorClipsChanged(this);
        ButtonsUi();
    }

    void NavUi()
    {
        var browsing = Browsing;
        var count = browsing ? _order.Count : _pieces.Count;
        var pos = browsing ? OrderIndex : _cur == null ? -1 : _pieces.IndexOf(_cur);
        NavRow.Visibility = count > 1 ? Visibility.Visible : Visibility.Collapsed;
        if (count <= 1) return;
        NavTitle.Text = _cur?.Title ?? "";
        // Shows a dash when the current clip is not in the list.
        NavPos.Text = (pos < 0 ? "–" : (pos + 1).ToString(Loc.Culture)) + " / " + count.ToString(Loc.Culture);
        PrevBtn.IsEnabled = !_busy && (browsing ? Step(-1, out _) >= 0 : pos > 0);
        NextBtn.IsEnabled = !_busy && (browsing ? Step(1, out _) >= 0 : pos >= 0 && pos < count - 1);
        var prev = Loc.T(browsing ? "editor.prev_clip" : "editor.prev_piece");
        var next = Loc.T(browsing ? "editor.next_clip" : "editor.next_piece");
        PrevBtn.ToolTip = prev + " (PageUp)";
        NextBtn.ToolTip = next + " (PageDown)";
        AutomationProperties.SetName(PrevBtn, prev);
        AutomationProperties.SetName(NextBtn, next);
    }

    public HashSet<string> ClipIds() => _pieces.Select(p => p.Clip.Id).ToHashSet();
    /// <summary>
    /// Same as PageDown.
    /// </summary>
    public void SnapshotFlip() => Flip(1);

    void OnBack(object sender, RoutedEventArgs e) { if (!_busy) _win.CloseEditor(); }

    void Busy(bool on, string text)
    {
        _busy = on;
        Progress.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        Progress.IsIndeterminate = on;
        Status.Text = text;
        ButtonsUi();
    }

    void OnSave(object sender, RoutedEventArgs e)
    {
        if (_cur == null || _busy) return;
        Pause();
        // Cut and settings are taken on the UI thread before the worker starts.
        var cut = _cur.Cut;
        var (s, lib, finish) = (_win.S, _win.Lib, _win.Finish);
        Busy(true, Loc.T("editor.saving"));
        var work = Bg.Work();
        new Thread(Bg.Guard(() =>
        {
            using var _ = work;
            Clip? made = null;
            // FinishNow runs on the clip before SaveCut. Any exception is logged and leaves made
            // null, which shows the failure dialog.
            try { finish.FinishNow(cut.Clip); made = Editor.SaveCut(s, lib, cut); }
            catch (Exception ex) { Log.Error("editor save failed", ex); }
            Dispatcher.BeginInvoke(() =>
            {
                Busy(false, made != null ? Loc.T("editor.saved", Path.GetFileName(made.Path)) : "");
                if (made == null) { Dialog.Info(_win, Loc.T("editor.title"), Loc.T("editor.save_failed")); return; }
                _win.RaiseLibraryChanged();
                MainWindow.ShowInFolder(made.Path);
            });
        }))
        { IsBackground = true, Name = "editor-save" }.Start();
    }

    void OnFolder(object sender, RoutedEventArgs e)
    {
        if (_cur is { } p) MainWindow.ShowInFolder(p.Clip.Path);
    }

    void OnExport(object sender, RoutedEventArgs e)
    {
        if (_cur == null || _busy) return;
        var menu = new ContextMenu { PlacementTarget = ExportBtn, Placement = PlacementMode.Top };
        foreach (var item in Sharing.ExportItems(ExportPiece)) menu.Items.Add(item);
        menu.IsOpen = true;
    }

    void ExportPiece(Export.Kind kind)
    {
        if (_cur == null || _busy) return;
        Pause();
        // More than one piece is exported as one joined file.
        if (_pieces.Count > 1) { ExportJoined(kind); return; }
        var cut = _cur.Cut;
        // Within 50 ms of both ends counts as whole and gets no "_edit" suffix. For example, 0.02
        // to 29.98 of a 30 s clip is whole.
        var whole = cut.In <= 0.05 && Math.Min(cut.Out, cut.Clip.Duration) >= cut.Clip.Duration - 0.05;
        var job = new Sharing.Job(cut.Clip, cut.In, Math.Min(cut.Out, cut.Clip.Duration) - cut.In, cut.Audio,
            whole ? "" : "_edit");
        var finish = _win.Finish;
        Busy(true, "");
        Progress.IsIndeterminate = false;
        Sharing.Run(_win, [job], kind, t => Status.Text = t, p => Progress.Value = p ?? 0,
            () => Busy(false, Status.Text), j => { finish.FinishNow(j.Clip); return true; });
    }

    void ExportJoined(Export.Kind kind)
    {
        var cuts = _pieces.Select(p => p.Cut).ToList();
        var (s, finish, win) = (_win.S, _win.Finish, _win);
        var first = cuts[0].Clip;
        var tmpDir = Path.Combine(Paths.DataDir, "joined");
        // Example: a first clip a.mp4 with 3 pieces gives joined/a_x3.mp4.
        var tmp = Path.Combine(tmpDir, Path.GetFileNameWithoutExtension(first.Path) + "_x" + cuts.Count + ".mp4");
        Busy(true, Loc.Plural("plural.montage_building", cuts.Count));
        Progress.IsIndeterminate = false;
        Progress.Value = 0;
        var work = Bg.Work();
        new Thread(Bg.Guard(() =>
        {
            bool ok;
            string err;
            using (work)
                try
                {
                    Directory.CreateDirectory(tmpDir);
                    // Each distinct clip gets FinishNow once, before joining.
                    foreach (var c in cuts.Select(c => c.Clip).Distinct()) finish.FinishNow(c);
                    (ok, err) = ClipTools.BuildMontage(s, cuts, tmp, s.MontageFade, (p, k) =>
                        Dispatcher.BeginInvoke(() => { Progress.Value = p * 50; Status.Text = Loc.T("montage.progress", k, cuts.Count, p * 100); }));
                }
                catch (Exception ex) { Log.Error("editor: joining the pieces for export failed", ex); (ok, err) = (false, ex.Message); }
            // Progress runs 0 to 50 while joining and 50 to 100 while exporting.
            Dispatcher.BeginInvoke(() =>
            {
                // A failed join deletes the temporary file and reports the error.
                if (!ok) { TryDelete(tmp); Busy(false, ""); Dialog.Info(win, Loc.T("export.title"), Loc.T("montage.failed", err)); return; }
                // The joined file is exported under the first clip's Id and Session, with the
                // summed piece lengths as its duration.
                var export = new Clip { Id = first.Id, Path = tmp, Duration = cuts.Sum(c => c.Length), Created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Watermarked = true, Session = first.Session };
                // The temporary file is deleted when the export completes.
                Sharing.Run(win, [new Sharing.Job(export, 0, null, null, "")], kind,
                    t => Status.Text = t, p => Progress.Value = 50 + (p ?? 0) / 2, () => { TryDelete(tmp); Busy(false, Status.Text); }, null);
            });
        }))
        { IsBackground = true, Name = "editor-export-joined" }.Start();
    }

    internal static void TryDelete(string path)
    {
        // Only IO and access errors are caught, and they are logged. The file is then left behind.
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Warn("temporary file kept: " + ex.Message); }
    }

    void OnMontage(object sender, RoutedEventArgs e)
    {
        if (_pieces.Count == 0 || _busy) return;
        Pause();
        var cuts = _pieces.Select(p => p.Cut).ToList();
        var firstDir = Path.GetDirectoryName(cuts[0].Clip.Path);
        // Suggests the first clip's folder when it still exists, and the library folder otherwise.
        var dir = firstDir != null && Directory.Exists(firstDir) ? firstDir : _win.Lib.Dir;
        var outPath = Montage.AskPath(_win, dir, Loc.T("montage.file", DateTime.Now.ToString("yyyy-MM-dd HH-mm")));
        // A cancelled dialog leaves the page as it was.
        if (outPath == null) return;
        Busy(true, Loc.Plural("plural.montage_building", cuts.Count));
        Progress.IsIndeterminate = false;
        Progress.Value = 0;
        Montage.Build(_win, cuts, outPath, finishFirst: true,
            (p, text) => { Progress.Value = p * 100; Status.Text = text; },
            (ok, _) => Busy(false, ok ? Loc.T("montage.done", outPath) : ""), name: "editor-montage", attended: true);
    }
}
