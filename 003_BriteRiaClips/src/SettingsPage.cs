/*
 * Backs the settings page: the constructor fills chip groups and combo boxes from the main
 * window's settings object (`win.S`) and subscribes to window events that can arrive later, such
 * as the encoder, GPU-mark and audio-device probes. While `_loading` is true, the guarded handlers
 * ignore the change events that filling the controls raises, so nothing is written back. Each chip
 * writes one setting, saves, and calls `Hints` to recompute the dependent texts and enabled
 * states. `OnApply` copies the remaining controls back in one pass and saves. Disk-limit changes
 * that could delete clips ask first and restore the controls if refused. Publishing a detection
 * profile and the death-detection check run on background threads and post their results back
 * through the `Dispatcher`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Markup;
using System.Linq;
using System.Windows.Threading;
using Microsoft.Win32;
using BriteRia.Clips.Core;
namespace BriteRia.Clips;

public partial class SettingsPage : UserControl
{
    /// <summary>
    /// Rebuilt on every access, so the labels follow the current language; the labels run max to
    /// eco against the values 17 to 29, in steps of 4.
    /// </summary>
    static (string Text, int Value)[] Quality => [(Loc.T("settings.quality.max"), 17), (Loc.T("settings.quality.high"), 21), (Loc.T("settings.quality.medium"), 25), (Loc.T("settings.quality.eco"), 29)];

    /// <summary>
    /// Encoder ids mapped to display names; `SetEncoders` shows the raw id for any id not listed
    /// here.
    /// </summary>
    static Dictionary<string, string> EncNames => new() { ["av1_nvenc"] = Loc.T("settings.enc.av1_nvenc"), ["h264_nvenc"] = Loc.T("settings.enc.h264_nvenc"), ["hevc_nvenc"] = "NVIDIA HEVC", ["av1_amf"] = "AMD AV1", ["h264_amf"] = "AMD H.264", ["hevc_amf"] = "AMD HEVC", ["h264_mf"] = Loc.T("settings.enc.h264_mf") };
    static Dictionary<string, string> LengthNames => new() { ["short"] = Loc.T("settings.len.short"), ["normal"] = Loc.T("settings.len.normal"), ["long"] = Loc.T("settings.len.long") };
    /// <summary>
    /// Chips keyed by the setting value they stand for, so later code can enable, disable or
    /// re-check one chip by its key.
    /// </summary>
    readonly Dictionary<string, RadioButton> _len = [], _fmt = [], _buf = [];
    readonly Dictionary<string, RadioButton> _diskMode = [], _markWhen = [];
    readonly MainWindow _win;
    /// <summary>
    /// `ToString` returns `Text`, which is what a `ComboBox` shows. `Value` is compared with
    /// `Equals`, so the boxed type must match: an int 60 never equals a double 60.
    /// </summary>
    sealed record Opt(string Text, object Value) { public override string ToString() => Text; }
    /// <summary>
    /// Starts true so that checking chips and selecting combo items inside the constructor does not
    /// trigger saves; it is cleared only on the constructor's last line.
    /// </summary>
    bool _loading = true;
    public SettingsPage(MainWindow win)
    {
        _win = win;
        InitializeComponent();
        // Builds other than dev drop the detection panel and move the audio panel up to row 0 to
        // fill its place.
        if (!BuildInfo.Dev)
        {
            Adv.Children.Remove(DetectPanel);
            Grid.SetRow(AudioPanel, 0);
        }
        var s = win.S;
        // Each length chip shows the total seconds kept, the before and after parts added
        // together.
        foreach (var (key, (before, after)) in Settings.ClipLengths)
        {
            _len[key] = Chip(LenChips, Loc.T("settings.len.chip", LengthNames[key], before + after), key == s.ClipLength, () => SetLength(key));
        }
        foreach (var (key, (label, _)) in ClipTools.Formats) _fmt[key] = Chip(FmtChips, label, key == s.ClipFormat, () => SetFormat(key));
        _buf["ram"] = Chip(BufChips, Loc.T("settings.buf.ram"), s.BufferMode == "ram", () => SetBuffer("ram"));
        _buf["disk"] = Chip(BufChips, Loc.T("settings.buf.disk"), s.BufferMode == "disk", () => SetBuffer("disk"));
        BufDir.Text = s.BufferDir;
        AudioBox.IsChecked = s.Audio; MicBox.IsChecked = s.RecordMic; CuesBox.IsChecked = s.SaveSounds; MixGameBox.IsChecked = s.MixGame; MixSystemBox.IsChecked = s.MixSystem; MixMicBox.IsChecked = s.MixMic; NotifyBox.IsChecked = s.Notify;
        HotkeyBox.Text = s.Hotkey;
        BookmarkBox.Text = s.BookmarkHotkey;
        QuietBox.IsChecked = s.QuietFeed;
        DeathBox.IsChecked = s.DeathClips;
        AssistsBox.IsChecked = s.RecordAssists;
        DirBox.Text = s.ClipsDir;
        AccountUi();
        // The empty string stands for following the system language; `OnLanguage` resolves it with
        // `Loc.SystemLanguage`.
        var langOpts = new List<Opt>([new(Loc.T("settings.lang.auto"), "")]);
        langOpts.AddRange(Loc.Languages.Select(l => new Opt(Loc.NativeNames[l], l)));
        Fill(LangBox, langOpts, Loc.Normalize(s.UiLanguage));
        // -1 means automatic choice. The label is 1-based (`Idx + 1`), but the stored value stays
        // the raw `Idx`.
        var monitorOpts = new List<Opt>([new(Loc.T("settings.monitor.auto"), -1)]);
        monitorOpts.AddRange(SystemInfo.ListOutputs().Select(o => new Opt(Loc.T(o.Primary ? "settings.monitor.primary" : "settings.monitor.item", o.Idx + 1, o.Width, o.Height), o.Idx)));
        Fill(MonitorBox, monitorOpts, s.Monitor);
        Fill(CaptureBox, [new(Loc.T("settings.capture.wgc"), "wgc"), new(Loc.T("settings.capture.dda"), "dda")], s.Capture);
        // A saved rate not in this list, say 90, is an int, so `Fill` appends it as an extra
        // "current" item instead of losing it.
        Fill(FpsBox, new[] { 30, 60, 120, 144 }.Select(v => new Opt(Loc.T("unit.fps", v), v)).ToList(), s.Fps);
        SetEncoders(win.Encoders);
        // Snaps the saved quality to the nearest preset. A saved 23 is 2 away from both 21 and 25;
        // `OrderBy` keeps the list order on ties, so 21 is chosen.
        Fill(QualityBox, Quality.Select(q => new Opt(q.Text, q.Value)).ToList(), Quality.OrderBy(q => Math.Abs(q.Value - s.Quality)).First().Value);
        GamesBox.Text = string.Join(", ", s.GameExesList);
        // The setting is a fraction and the slider works in hundredths: 0.85 becomes 85, and
        // `OnApply` divides by 100 again.
        ThrSlider.Value = Math.Round(s.Threshold * 100);
        ThrLabel.Text = s.Threshold.ToString("F2", Loc.Culture);
        Fill(ConfirmBox, Enumerable.Range(1, 6).Select(v => new Opt(Loc.Plural("plural.frame", v), v)).ToList(), s.ConfirmFrames);
        // `Steps(1, 30, 0.5)` yields 59 values: 1, 1.5 and so on up to 30.
        Fill(MergeBox, Steps(1, 30, 0.5).Select(v => new Opt(Loc.T("unit.sec", v), v)).ToList(), s.MergeGapS);
        Fill(ManualBox, new double[] { 5, 10, 15, 20, 30, 45, 60, 90, 120 }.Select(v => new Opt(Loc.T("unit.sec", v), v)).ToList(), s.ManualSecs);
        FadeBox.IsChecked = s.MontageFade;
        WatermarkBox.IsChecked = s.Watermark;
        WatermarkNickBox.IsChecked = s.WatermarkNick;
        _markWhen["record"] = Chip(WatermarkWhenChips, Loc.T("settings.watermark_when.record"), s.WatermarkWhen == "record", () => SetMarkWhen("record"));
        _markWhen["export"] = Chip(WatermarkWhenChips, Loc.T("settings.watermark_when.export"), s.WatermarkWhen == "export", () => SetMarkWhen("export"));
        _markWhen["game"] = Chip(WatermarkWhenChips, Loc.T("settings.watermark_when.game"), s.WatermarkWhen == "game", () => SetMarkWhen("game"));
        // No device names are known yet, so each list holds only the default and the saved device;
        // `SetAudioDevices` refills both once the probe reports.
        Fill(DeviceBox, DeviceOpts([], s.AudioDevice), s.AudioDevice);
        Fill(MicDeviceBox, DeviceOpts([], s.MicDevice), s.MicDevice);
        DiskLimitBox.IsChecked = s.DiskLimit;
        Fill(DiskLimitGbBox, new double[] { 5, 10, 20, 50, 100, 200, 500, 1000 }.Select(v => new Opt(Loc.T("settings.disk_gb", v), v)).ToList(), s.DiskLimitGb);
        _diskMode["delete"] = Chip(DiskModeChips, Loc.T("settings.disk_mode.delete"), s.DiskLimitMode == "delete", () => SetDiskMode("delete"));
        _diskMode["compress"] = Chip(DiskModeChips, Loc.T("settings.disk_mode.compress"), s.DiskLimitMode == "compress", () => SetDiskMode("compress"));
        // Disk usage is recalculated only while the page is shown, both on becoming visible and on
        // library changes.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) DiskUsageUi();
        };
        win.LibraryChanged += () =>
        {
            if (IsVisible)
            {
                DiskUsageUi();
            }
        };
        // 101 entries from -50 to 50, times 10, give -500 ms to +500 ms in 10 ms steps.
        Fill(OffsetBox, Enumerable.Range(-50, 101).Select(i => new Opt(Loc.T("unit.ms", i * 10), i * 10)).ToList(), s.AudioOffsetMs);
        win.EncodersProbed += SetEncoders; // a background probe can land after this page exists
        // `Hints` must run again after the GPU-mark probe, because whether the record-time
        // watermark works depends on `GpuMark.Peek`.
        win.GpuMarkProbed += Hints;
        win.AudioDevicesProbed += SetAudioDevices;
        Hints();
        RefreshLearned();
        // From here on, chip and control handlers act on user changes.
        _loading = false;
    }

    /// <summary>Evenly spaced values from lo to hi, both included.</summary>
    static List<double> Steps(double lo, double hi, double step) => [.. Enumerable.Range(0, (int)((hi - lo) / step) + 1).Select(i => lo + i * step)];

    /// <summary>A pill on the segmented control — the chip style, grouped per segment by GroupName.</summary>
    RadioButton Chip(Panel host, string text, bool on, Action act)
    {
        // Using the host panel's name as `GroupName` makes the chips in one panel mutually
        // exclusive and keeps separate panels independent.
        var b = new RadioButton { Content = text, Style = (Style)Application.Current.Resources["Chip"], GroupName = host.Name, IsChecked = on };
        // `Checked` also fires when code sets `IsChecked`; the `_loading` guard keeps construction
        // and restores in `OnDiskLimit` and `SetDiskMode` from running the action.
        b.Checked += (_, _) => { if (!_loading) act(); };
        host.Children.Add(b);
        return b;
    }

    /// <summary>
    /// Selects the item whose value equals `current`. An unlisted number is appended as a "current"
    /// item so it stays selected; an unlisted string is not, so the first item is selected instead.
    /// An empty list leaves the selection null.
    /// </summary>
    static void Fill(ComboBox box, List<Opt> items, object current)
    {
        if (!items.Any(o => Equals(o.Value, current)) && current is (int or double)) items.Add(new(Loc.T("settings.current", current), current));
        box.ItemsSource = items;
        box.SelectedItem = items.FirstOrDefault(o => Equals(o.Value, current)) ?? items.FirstOrDefault();
    }
    /// <summary>The combo's value, falling back — a monitor or FPS arrives boxed as an int, never as a string.</summary>
    static T Val<T>(ComboBox box, T fallback) => box.SelectedItem is Opt o && o.Value is T v ? v : fallback;

    /// <summary>Refills the encoder list when the background probe reports, keeping the saved encoder selected.</summary>
    void SetEncoders(List<string> encs)
    {
        // Saves and restores `_loading` rather than clearing it, because this runs both inside the
        // constructor, where it must stay true, and later from `EncodersProbed`.
        var wasLoading = _loading; _loading = true;
        Fill(EncoderBox, [.. encs.Select(e => new Opt(EncNames.GetValueOrDefault(e, e), e))], _win.S.Encoder);
        // The "small" format needs an AV1 encoder from NVIDIA or AMD. Without one the chip is
        // disabled and its tooltip says why.
        var av1 = encs.Contains("av1_nvenc") || encs.Contains("av1_amf");
        _fmt["small"].IsEnabled = av1;
        _fmt["small"].ToolTip = av1 ? null : Loc.T("settings.no_av1");
        _loading = wasLoading;
    }
    /// <summary>The device combos, refilled once the devices are listed — "" is the default, a saved name that is gone stays listed.</summary>
    void SetAudioDevices(List<string> names, List<string> mics)
    {
        // Same guard pattern as `SetEncoders`, so refilling the lists does not write the selection
        // back through guarded handlers.
        var wasLoading = _loading; _loading = true;
        Fill(DeviceBox, DeviceOpts(names, _win.S.AudioDevice), _win.S.AudioDevice);
        Fill(MicDeviceBox, DeviceOpts(mics, _win.S.MicDevice), _win.S.MicDevice);
        _loading = wasLoading;
    }
    /// <summary>
    /// Lists the default (""), then the given names, then the saved name if it is missing. With
    /// names A and B and saved C, the result is Default, A, B, C; with saved "" there is no extra
    /// entry.
    /// </summary>
    static List<Opt> DeviceOpts(List<string> names, string saved) =>
        [new Opt(Loc.T("settings.device.default"), ""), .. names.Select(n => new Opt(n, n)), .. saved.Length > 0 && !names.Contains(saved) ? new[] { new Opt(saved, saved) } : []];

    /// <summary>Encoder, quality, FPS, and monitor have no say mid-recording: the buffer already holds what it started with.</summary>
    public void SetRecording(bool rec)
    {
        // Only these controls and the length and buffer chips are locked; the format, disk-mode
        // and watermark chips stay usable while recording.
        foreach (var c in new UIElement[] { MonitorBox, CaptureBox, FpsBox, EncoderBox, QualityBox, AudioBox, DeviceBox, OffsetBox, MicBox, MicDeviceBox, MixGameBox, MixSystemBox, MixMicBox, MergeBox, ManualBox, PickerBtn, ConfirmBox, ThrSlider, RelearnBtn, DirBox, DirBtn, BufDir }) c.IsEnabled = !rec;
        foreach (var c in _len.Values.Concat(_buf.Values)) c.IsEnabled = !rec;
    }

    /// <summary>Keeps the checkbox in step when Notify is changed elsewhere.</summary>
    public void SyncNotify(bool on) { if (NotifyBox.IsChecked != on) NotifyBox.IsChecked = on; }

    /// <summary>
    /// Recomputes every hint text and dependent enabled state from the saved settings; it runs
    /// after each save so the page matches what was stored.
    /// </summary>
    void Hints()
    {
        var s = _win.S;
        // A clip-length key that is not a preset falls back to the separately stored before and
        // after seconds.
        var (bf, af) = Settings.ClipLengths.GetValueOrDefault(s.ClipLength, (s.BeforeS, s.AfterS));
        LenHint.Text = Loc.T("settings.len.hint", bf, af);
        // An unknown format key shows the hint of the "original" format.
        FmtHint.Text = ClipTools.Formats.GetValueOrDefault(s.ClipFormat, ClipTools.Formats["original"]).Hint;
        var ram = s.BufferMode == "ram";
        BufHint.Text = ram ? Loc.T("settings.buf.hint_ram") : Loc.T("settings.buf.hint_disk");
        // The buffer folder row applies only to the disk buffer, so it is collapsed in RAM mode.
        BufDirRow.Visibility = ram ? Visibility.Collapsed : Visibility.Visible;
        ManualClipsBox.IsChecked = s.ManualClips;
        ManualClipsBox.Content = Loc.T("settings.manual_clips", s.Hotkey, s.BookmarkHotkey);
        HotkeyRow.Visibility = s.ManualClips ? Visibility.Visible : Visibility.Collapsed;
        BookmarkBox.IsEnabled = s.ManualClips;
        HotkeyHint.Text = Loc.T("settings.hotkey_hint", s.ManualSecs);
        BookmarkHint.Text = s.ManualClips ? Loc.T("settings.bookmark_hint", s.ManualSecs) : Loc.T("settings.manual_clips_off");
        DiskHint.Text = Loc.T(s.DiskLimitMode == "compress" ? "settings.disk_hint_compress" : "settings.disk_hint_delete");
        DiskLimitGbBox.IsEnabled = s.DiskLimit;
        foreach (var b in _diskMode.Values) b.IsEnabled = s.DiskLimit;
        var mark = GpuMark.Peek(s.Ffmpeg, s.Encoder);
        // Both a null mark and "ok" count as working; any other mark picks its own explanation,
        // and an unrecognised one falls to the generic failed text.
        var working = mark is null or "ok";
        var why = Loc.T(mark switch { "ffmpeg" => "settings.watermark_when.why_ffmpeg", "encoder" => "settings.watermark_when.why_encoder", "off" => "settings.watermark_when.why_off", "unstable" => "settings.watermark_when.why_unstable", _ => "settings.watermark_when.why_failed" });
        WatermarkWhenHint.Text = s.WatermarkWhen switch { "game" => Loc.T("settings.watermark_when.hint_game"), "record" when !working => Loc.T("settings.watermark_when.no_gpu", why), "record" => Loc.T("settings.watermark_when.hint_record"), _ => Loc.T("settings.watermark_when.hint_export") };
        foreach (var b in _markWhen.Values) b.IsEnabled = s.Watermark;
        WatermarkNickBox.IsEnabled = s.Watermark; // the nick goes with the logo, not under its own choice of when
        // The record chip stays enabled while it is the current choice, even when the GPU mark
        // says it is not working; otherwise it is enabled only when the mark is working.
        _markWhen["record"].IsEnabled = s.Watermark && (working || s.WatermarkWhen == "record");
        _markWhen["record"].ToolTip = working ? null : why;
        // Without this, WPF shows no tooltip on a disabled control, and the explanation would
        // never appear.
        ToolTipService.SetShowOnDisabled(_markWhen["record"], true);
        WatermarkWhenHint.Visibility = s.Watermark ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// 1536 MB is at least 1024, so it is shown through `size.gb` as 1.5; 800 stays in MB.
    /// </summary>
    static string Size(double mb) => mb >= 1024 ? Loc.T("size.gb", mb / 1024) : Loc.T("size.mb", mb);

    /// <summary>What the clips on disk take, out of the disk limit.</summary>
    public void DiskUsageUi()
    {
        var lib = _win.Lib;
        // Only clips that `DiskLimit.Inside` places in the library folder are counted toward usage
        // and the limit.
        var owned = lib.Clips.Where(c => DiskLimit.Inside(lib.Dir, c)).ToList();
        var used = DiskLimit.UsedMb(lib.Dir, owned);
        var text = Loc.T("settings.disk_usage", Size(used), Loc.Plural("plural.clip", owned.Count), owned.Count(c => c.Favourite));
        var s = _win.S;
        // The overage is shown only while the limit is on. With a 20 GB limit (20480 MB) and 21504
        // MB used, the excess of 1024 MB reads as 1 GB.
        if (s.DiskLimit && used > s.DiskLimitGb * 1024) text += "  ·  " + Loc.T("settings.disk_over", Size(used - s.DiskLimitGb * 1024));
        DiskUsage.Text = text;
    }

    /// <summary>
    /// Reads both the checkbox and the GB combo, so the same handler serves a change to either.
    /// </summary>
    void OnDiskLimit(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var s = _win.S;
        var on = DiskLimitBox.IsChecked == true;
        // Falls back to the saved size when no option is selected.
        var gb = Val(DiskLimitGbBox, s.DiskLimitGb);
        // Raising the cap, or turning the limit off, frees disk; lowering it under Delete is what costs clips.
        if (on && s.DiskLimitMode == "delete" && (!s.DiskLimit || gb < s.DiskLimitGb) && !ConfirmDeletes(gb))
        {
            // Put the controls back to the saved values.
            _loading = true;
            DiskLimitBox.IsChecked = s.DiskLimit;
            // Reuses the current item list and only moves the selection back to the saved size.
            Fill(DiskLimitGbBox, (List<Opt>)DiskLimitGbBox.ItemsSource, s.DiskLimitGb);
            _loading = false;
            return;
        }
        // Saved only after any confirmation, so a refused change never reaches the settings.
        s.DiskLimit = on; s.DiskLimitGb = gb;
        s.Save();
        Hints();
        DiskUsageUi();
    }

    /// <summary>Asks before a limit under Delete would remove clips; true when nothing would go or the user agrees.</summary>
    bool ConfirmDeletes(double gb)
    {
        var lib = _win.Lib;
        // Asks `DiskLimit.PlanDelete` which clips a cap of `gb` would remove, passing the current
        // time in Unix seconds and a predicate that returns false for every clip.
        var losing = DiskLimit.PlanDelete(lib.Dir, lib.Clips, gb * 1024, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d, _ => false);
        // The dialog appears only when the plan would remove at least one clip; it names their
        // count and their combined size.
        return losing.Count == 0 || Dialog.Ask(_win, Loc.T("settings.disk_title"), Loc.T("settings.disk_confirm", Loc.Plural("plural.clip", losing.Count), Size(losing.Sum(c => c.SizeMb))), Loc.T("settings.disk_confirm_yes"));
    }

    /// <summary>
    /// Takes effect immediately; `Hints` then updates the hint under the watermark chips for the
    /// new choice.
    /// </summary>
    void SetMarkWhen(string key)
    {
        _win.S.WatermarkWhen = key;
        _win.S.Save();
        Hints();
    }

    void SetDiskMode(string key)
    {
        // Only switching to delete while the limit is on can cost clips; switching to compress, or
        // any switch with the limit off, never asks.
        if (key == "delete" && _win.S.DiskLimit && !ConfirmDeletes(_win.S.DiskLimitGb))
        {
            _loading = true;
            // Re-checks the chip of the saved mode under the guard so its own `Checked` action
            // does not run again.
            _diskMode[_win.S.DiskLimitMode].IsChecked = true;
            _loading = false;
            return;
        }
        _win.S.DiskLimitMode = key;
        _win.S.Save();
        Hints();
    }

    void RefreshLearned()
    {
        var scales = _win.S.Scales;
        // Lists the learned scales sorted by key, or a placeholder when none have been learned.
        Learned.Text = scales.Count == 0 ? Loc.T("settings.learned.none") : string.Join(", ", scales.OrderBy(k => k.Key).Select(kv => Loc.T("settings.learned.item", kv.Key, kv.Value)));
    }

    void SetLength(string key)
    {
        _win.S.ClipLength = key;
        // `ApplyClipLength` runs before `Save`, so whatever it changes is stored together with the
        // new key.
        _win.S.ApplyClipLength();
        _win.S.Save();
        Hints();
    }

    void SetFormat(string key)
    {
        _win.S.ClipFormat = key;
        _win.S.Save(); Hints();
    }

    void SetBuffer(string key)
    {
        _win.S.BufferMode = key;
        _win.S.Save();
        Hints();
    }

    /// <summary>
    /// Copies every non-chip control back into the settings in one pass; the threshold slider and
    /// both folder pickers call it as well. It does nothing while loading.
    /// </summary>
    void OnApply(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var s = _win.S;
        // Slider hundredths back to a fraction: 85 becomes 0.85.
        s.Threshold = ThrSlider.Value / 100;
        s.ConfirmFrames = Val(ConfirmBox, s.ConfirmFrames);
        s.MergeGapS = Val(MergeBox, s.MergeGapS);
        s.ManualSecs = Val(ManualBox, s.ManualSecs);
        s.MontageFade = FadeBox.IsChecked == true;
        s.QuietFeed = QuietBox.IsChecked == true;
        s.DeathClips = DeathBox.IsChecked == true;
        s.RecordAssists = AssistsBox.IsChecked == true;
        s.Watermark = WatermarkBox.IsChecked == true;
        s.WatermarkNick = WatermarkNickBox.IsChecked == true;
        s.Monitor = Val(MonitorBox, s.Monitor);
        s.Fps = Val(FpsBox, s.Fps);
        // With nothing selected, capture falls back to "wgc" and the two device fields fall back
        // to "", the default device, rather than to the saved values.
        s.Capture = Val(CaptureBox, "wgc");
        s.Encoder = Val(EncoderBox, s.Encoder);
        s.Quality = Val(QualityBox, s.Quality);
        s.Audio = AudioBox.IsChecked == true;
        s.AudioDevice = Val(DeviceBox, "");
        s.AudioOffsetMs = Val(OffsetBox, s.AudioOffsetMs);
        s.RecordMic = MicBox.IsChecked == true;
        s.MicDevice = Val(MicDeviceBox, "");
        s.SaveSounds = CuesBox.IsChecked == true;
        s.MixGame = MixGameBox.IsChecked == true;
        s.MixSystem = MixSystemBox.IsChecked == true;
        s.MixMic = MixMicBox.IsChecked == true;
        s.BufferDir = BufDir.Text.Trim();
        // Entries are trimmed and empty ones are dropped: "a.exe, , b.exe" gives two entries. A
        // blank box leaves the saved list unchanged.
        var exes = GamesBox.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        if (exes.Count > 0) s.GameExesList = exes;
        var dir = DirBox.Text.Trim();
        // The folder counts as moved only when it is non-empty and differs ignoring case, so
        // retyping "D:\Clips" as "d:\clips" does not reload the library.
        var moved = dir.Length > 0 && !string.Equals(dir, s.ClipsDir, StringComparison.OrdinalIgnoreCase);
        if (moved) s.ClipsDir = dir;
        s.Save();
        // The encoder may have changed, so the GPU mark is probed again; its result comes back
        // through `GpuMarkProbed`, which runs `Hints`.
        _win.ProbeGpuMark();
        Hints();
        if (moved)
        {
            // The library and the usage line are reloaded only when the clips folder actually
            // changed.
            _win.ReloadLibrary(); DiskUsageUi();
        }
    }
    /// <summary>
    /// Hands the new state to the main window, which owns the notify setting; `SyncNotify` keeps
    /// this checkbox in step when the window changes it.
    /// </summary>
    void OnNotify(object sender, RoutedEventArgs e) => _win.SetNotify(NotifyBox.IsChecked == true);
    /// <summary>
    /// Turning manual clips on or off changes which hotkeys apply, so they are rebound and the home
    /// page refreshes its state.
    /// </summary>
    void OnManualClips(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        _win.S.ManualClips = ManualClipsBox.IsChecked == true;
        _win.S.Save();
        _win.BindHotkey();
        Hints();
        _win.Home.RefreshState();
    }
    void OnThreshold(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // `ValueChanged` can fire during `InitializeComponent`, before `ThrLabel` is assigned.
        if (ThrLabel == null) return; // fires while the page is still constructing
        ThrLabel.Text = (ThrSlider.Value / 100).ToString("F2", Loc.Culture);
        // Saves on every slider move; during construction `OnApply` returns early because
        // `_loading` is still true.
        OnApply(sender, e);
    }

    /// <summary>
    /// Rejects a combination already used as the bookmark key and leaves both keys unchanged.
    /// Pressing the current key again only refreshes the text, with no save or rebind.
    /// </summary>
    void OnHotkeyKey(object sender, KeyEventArgs e)
    {
        var saved = HotkeyOf(e);
        if (saved is null) return;
        if (saved == _win.S.BookmarkHotkey) { HotkeyHint.Text = Loc.T("settings.key_taken"); return; }
        HotkeyBox.Text = saved;
        if (saved == _win.S.Hotkey) return;
        _win.S.Hotkey = saved;
        _win.S.Save();
        _win.BindHotkey();
        Hints();
    }
    /// <summary>
    /// Mirror of `OnHotkeyKey` for the bookmark key, checked against the clip hotkey.
    /// </summary>
    void OnBookmarkKey(object sender, KeyEventArgs e)
    {
        var saved = HotkeyOf(e);
        if (saved is null) return;
        if (saved == _win.S.Hotkey) { BookmarkHint.Text = Loc.T("settings.key_taken"); return; }
        BookmarkBox.Text = saved;
        if (saved == _win.S.BookmarkHotkey) return;
        _win.S.BookmarkHotkey = saved;
        _win.S.Save();
        _win.BindHotkey();
        Hints();
    }

    /// <summary>The combination that would be saved, or null for a key that can't be one (modifiers alone, Tab).</summary>
    static string HotkeyOf(KeyEventArgs e)
    {
        // Marks the key handled so it is not typed into the box as text.
        e.Handled = true;
        // Combinations with Alt arrive as `Key.System`, and the real key is in `SystemKey`.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key is Key.Tab or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
        {
            // Tab is left unhandled so focus can still move out of the box.
            if (key == Key.Tab) e.Handled = false;
            return null;
        }
        // Modifiers are always written in the order Ctrl, Shift, Alt, Win: holding Shift and Ctrl
        // with F9 gives "Ctrl+Shift+F9".
        var mods = Keyboard.Modifiers;
        var parts = new List<string>();
        if (mods.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (mods.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (mods.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (mods.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
        // The invariant string keeps key names the same whatever the UI culture.
        parts.Add(new KeyConverter().ConvertToInvariantString(key) ?? key.ToString());
        return string.Join("+", parts);
    }

    void OnPickBufDir(object sender, RoutedEventArgs e)
    {
        // Starts in the saved buffer folder, or in the data folder when none is saved.
        var dlg = new OpenFolderDialog { Title = Loc.T("settings.buf_dir_title"), InitialDirectory = _win.S.BufferDir.Length > 0 ? _win.S.BufferDir : Paths.DataDir };
        if (dlg.ShowDialog(_win) != true) return;
        BufDir.Text = dlg.FolderName;
        // `OnApply` stores the trimmed folder and saves it.
        OnApply(sender, e);
    }

    /// <summary>
    /// Picking a different folder leads `OnApply` to reload the library.
    /// </summary>
    void OnPickDir(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = Loc.T("settings.clips_dir_title"), InitialDirectory = _win.S.ClipsDir };
        if (dlg.ShowDialog(_win) != true) return;
        DirBox.Text = dlg.FolderName;
        OnApply(sender, e);
    }

    void OnAdvanced(object sender, RoutedEventArgs e)
    {
        // Toggles the advanced panel and turns its arrow to 180 or back to 0 degrees over 200 ms.
        var show = Adv.Visibility != Visibility.Visible;
        Adv.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        AdvRot.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(show ? 180 : 0, TimeSpan.FromMilliseconds(200)));
    }

    void OnLicences(object sender, RoutedEventArgs e)
    {
        // The licence text is loaded only when the panel opens.
        var show = LicPanel.Visibility != Visibility.Visible;
        if (show)
        {
            LicText.Text = Licences.Text();
            // The folder button appears only if the ffmpeg folder exists.
            LicFolderBtn.Visibility = Directory.Exists(FfmpegSetup.Dir) ? Visibility.Visible : Visibility.Collapsed;
        }
        LicPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        LicRot.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(show ? 180 : 0, TimeSpan.FromMilliseconds(200)));
    }

    void OnLicenceFolder(object sender, RoutedEventArgs e) => Links.OpenFolder(FfmpegSetup.Dir);

    /// <summary>The shots' render lands before WPF's first measure, so they start at the top; wait for it instead.</summary>
    public void SnapshotLicences() { OnLicences(this, new()); Dispatcher.BeginInvoke(() => (Content as ScrollViewer)?.ScrollToEnd(), DispatcherPriority.Loaded); }
    /// <summary>
    /// Same as `SnapshotLicences` for the advanced panel; scrolling is queued at `Loaded` priority
    /// so it runs after layout.
    /// </summary>
    public void SnapshotAdvanced() { OnAdvanced(this, new()); Dispatcher.BeginInvoke(() => (Content as ScrollViewer)?.ScrollToEnd(), DispatcherPriority.Loaded); }

    /// <summary>Takes effect on the next start; a restart is offered when the shown language would change.</summary>
    void OnLanguage(object sender, SelectionChangedEventArgs e)
    {
        // A restart is offered only when the language actually shown would change. If the system
        // language is "de" and "de" is shown, picking "de" explicitly is saved without a restart.
        if (_loading) return;
        var code = Val(LangBox, "");
        if (code == _win.S.UiLanguage) return;
        _win.S.UiLanguage = code;
        _win.S.Save();
        if ((code.Length > 0 ? code : Loc.SystemLanguage) != Loc.Lang) _win.OfferRestart();
    }

    /// <summary>Shows the signed-in player and the sign-in and publish controls.</summary>
    public void AccountUi()
    {
        var a = _win.Account;
        // A signed-in account without a player name shows a generic signed-in text.
        AccountText.Text = a.SignedIn ? a.Player?.Name ?? Loc.T("account.signed_in") : Loc.T("account.not_signed_in");
        AccountBtn.Content = a.SignedIn ? Loc.T("signout.yes") : Loc.T("account.sign_in");
        // Outside dev builds the account button appears only when signed in, so sign-in is
        // available only in dev builds.
        AccountBtn.Visibility = a.SignedIn || BuildInfo.Dev ? Visibility.Visible : Visibility.Collapsed;
        PublishBtn.Visibility = BuildInfo.Dev && a.SignedIn && a.CanPublish ? Visibility.Visible : Visibility.Collapsed;
        // The publish hint stays empty unless it is a dev build where the account cannot publish.
        PublishHint.Text = !BuildInfo.Dev || a.CanPublish ? "" : a.SignedIn ? Loc.T("publish.admin_only") : Loc.T("publish.sign_in_admin");
        DeathUi();
    }

    /// <summary>Checks off the UI thread whether the detection profile for the primary screen can spot deaths.</summary>
    void DeathUi()
    {
        // The detection source is read on the UI thread. Listing outputs and looking up the
        // profile run on a background thread, and the text is set back through the `Dispatcher`.
        var source = _win.Detection;
        new Thread(Bg.Guard(() =>
        {
            var o = SystemInfo.PrimaryOutput(SystemInfo.ListOutputs());
            var p = o is null ? null : source.Get(o.Width, o.Height);
            // Shows a wait text when no output or profile is found yet, and a not-available text
            // when the profile has no death check. An empty text hides the line.
            var text = p is null ? Loc.T("settings.death_wait") : p.Death is null ? Loc.T("settings.death_na") : "";
            Dispatcher.BeginInvoke(() =>
            {
                DeathState.Text = text;
                DeathState.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            });
        })) { IsBackground = true, Name = "death-state" }.Start();
    }

    /// <summary>
    /// The same button signs out or, when signed out, starts the dev sign-in.
    /// </summary>
    void OnAccount(object sender, RoutedEventArgs e)
    {
        if (_win.Account.SignedIn) _win.SignOut();
        else _win.SignInFromDev();
    }

    /// <summary>Publishes the current detection tuning as a server profile for the primary screen, updating the one in use or creating a new one.</summary>
    void OnPublish(object sender, RoutedEventArgs e)
    {
        // Without a token there is nothing to publish with, so the click is ignored.
        if (_win.Account.Token is not string token) return;
        var s = _win.S;
        var o = SystemInfo.PrimaryOutput(SystemInfo.ListOutputs());
        // Falls back to 2560×1440 when no primary output is reported.
        var (w, h) = (o?.Width ?? 2560, o?.Height ?? 1440);
        // The button stays disabled until the profile check returns to the UI thread.
        PublishBtn.IsEnabled = false;
        PublishHint.Text = Loc.T("publish.checking");
        new Thread(Bg.Guard(() =>
        {
            // Asks the server for the profile currently used at this resolution.
            var (cur, revoked, error, answered) = _win.Api.Detection(token, w, h);
            Dispatcher.BeginInvoke(() =>
            {
                PublishBtn.IsEnabled = true; PublishHint.Text = "";
                // A revoked token signs the account out and stops.
                if (revoked) { _win.Account.SignedOutBySite(token); return; }
                // No profile and no answer means the server could not be reached. No profile with
                // an answer instead goes on to offer creating one.
                if (cur is null && !answered) { Dialog.Info(_win, Loc.T("publish.title"), Loc.T("publish.no_answer", error)); return; }
                var tuning = Loc.T("publish.what", Loc.Plural("plural.template", s.Templates.Count), s.TemplateRefHeight,
                    string.Join("; ", s.Roi.Select(v => v.ToString("0.###", Loc.Culture))),
                    s.Threshold, s.ConfirmFrames);
                var heights = cur is null ? "" : (cur.MinHeight.HasValue || cur.MaxHeight.HasValue)
                    ? Loc.T("publish.height_range", cur.MinHeight?.ToString() ?? "…", cur.MaxHeight?.ToString() ?? "…")
                    : Loc.T("publish.all_heights");
                // `target` uses `Choose`'s indexes: 0 cancel, 1 update, 2 new, with 1 preselected.
                // Creating, when there is no current profile, maps to 1.
                var target = cur is null
                    ? Dialog.Ask(_win, Loc.T("publish.title"), Loc.T("publish.create_q", tuning), Loc.T("publish.create")) ? 1 : 0
                    : Dialog.Choose(_win, Loc.T("publish.title"), Loc.T("publish.current", w, h, cur.Name, cur.Version,
                        heights, cur.IsDefault ? Loc.T("publish.default_suffix") : "", tuning),
                        [Loc.T("common.cancel"), Loc.T("publish.update", cur.Name), Loc.T("publish.new", h)], 1);
                if (target is not (1 or 2)) return;
                var update = cur is not null && target == 1 ? cur : null;
                // Update keeps the current name, a new profile is named after the height (1080
                // gives "1080p"), and creating when none exists gives "Default".
                var name = cur is not null && target == 1 ? cur.Name : cur is null ? "Default" : $"{h}p";
                // Update keeps the current range, a new profile is pinned to this height alone
                // (1080 to 1080), and a first profile is unbounded.
                var minH = cur is not null && target == 1 ? cur.MinHeight : cur is not null ? h : (int?)null;
                var maxH = cur is not null && target == 1 ? cur.MaxHeight : cur is not null ? h : (int?)null;
                // A first profile becomes the default, an update keeps its flag, and a new
                // height-specific profile is not default.
                var isDefault = cur is null || target == 1 && cur.IsDefault;
                PublishBtn.IsEnabled = false;
                PublishHint.Text = Loc.T("publish.publishing");
                // The publish call also runs off the UI thread, with the button disabled until it
                // returns.
                new Thread(Bg.Guard(() =>
                {
                    var (ok, msg) = _win.Api.PublishDetection(token, update, name, minH, maxH, isDefault, s);
                    Log.Info($"publish detection profile: ok={ok} {msg}");
                    Dispatcher.BeginInvoke(() =>
                    {
                        // On success the server's message stays in the hint; on failure it is
                        // shown in a dialog.
                        PublishBtn.IsEnabled = true; PublishHint.Text = ok ? msg : "";
                        if (!ok) Dialog.Info(_win, Loc.T("publish.title"), Loc.T("publish.failed", msg));
                    });
                })) { IsBackground = true, Name = "publish" }.Start();
            });
        })) { IsBackground = true, Name = "publish" }.Start();
    }

    /// <summary>
    /// The learned list is refreshed only when the picker closes with a true result.
    /// </summary>
    void OnPicker(object sender, RoutedEventArgs e) { if (new PickerWindow(_win.S) { Owner = _win }.ShowDialog() == true) RefreshLearned(); }

    void OnRelearn(object sender, RoutedEventArgs e)
    {
        // Clears every learned scale and saves at once, then shows the empty state.
        _win.S.Scales = new();
        _win.S.Save();
        RefreshLearned();
    }
}
