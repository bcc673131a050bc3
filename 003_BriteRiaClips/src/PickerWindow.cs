/*
 * Lets the user get a screen image (a monitor snapshot after a countdown, an image file, or one
 * frame of a video) and drag rectangles on it. In ROI mode a rectangle sets the search region; in
 * template mode it crops and stores a template PNG. OnTest runs the detector on that image. All
 * edits go to working copies of the settings' ROI, template list, reference height and scales, and
 * only OnSave writes them back and saves. `_img` owns the current Mat, SetImage replaces it, and
 * Refresh redraws the canvas from `_roi` and `_hits`.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using OpenCvSharp;
using BriteRia.Clips.Core;
using Window = System.Windows.Window;
using Rect = OpenCvSharp.Rect;

namespace BriteRia.Clips;

/// <summary>Detection setup in 4 steps: 1) snapshot, 2) select the ROI, 3) add templates, 4) Test and Save.
/// Never touches the monitor's "live" state.</summary>
public partial class PickerWindow : Window
{
    private readonly Settings _s;
    private List<double> _roi;
    private List<string> _templates;
    private int _refHeight;
    private Dictionary<string, double> _scales;
    /// <summary>
    /// Owned by the window: disposed when SetImage replaces it and when the window closes.
    /// </summary>
    private Mat? _img;
    private BitmapSource? _bmp;
    /// <summary>
    /// Hit coordinates are relative to the ROI's top-left corner, so Refresh adds rx and ry before
    /// drawing them.
    /// </summary>
    private List<Hit> _hits = [];

    public PickerWindow(Settings s)
    {
        _s = s;
        // ToList and the dictionary copy below give the window its own collections, so nothing
        // reaches Settings until OnSave.
        _roi = s.Roi.ToList();
        _templates = s.Templates.ToList();
        _refHeight = s.TemplateRefHeight;
        _scales = new(s.Scales);
        InitializeComponent();
        Canvas.Selected += OnSelect;
        FillTemplates();
        Refresh();
        // If the bundled sample exists it becomes the starting image, and Result shows the
        // no-snapshot message.
        var sample = Path.Combine(Paths.Assets, "sample_double.png");
        if (File.Exists(sample))
        {
            SetImage(Cv2.ImRead(sample));
            Result.Text = Loc.T("picker.no_shot");
        }
        Closed += (_, _) => _img?.Dispose();
    }

    void SetImage(Mat img)
    {
        // The previous Mat is disposed before it is replaced, and old hits are cleared because
        // they belong to the previous image.
        _img?.Dispose();
        _img = img;
        _bmp = ToBitmap(img);
        _hits = [];
        Refresh();
    }

    static BitmapSource ToBitmap(Mat bgr)
    {
        Cv2.ImEncode(".png", bgr, out var b);
        return Fmt.FromPng(b);
    }

    void OnSnap(object sender, RoutedEventArgs e)
    {
        SnapBtn.IsEnabled = false;
        // Step runs once at once and then on each tick. With left = 3 it shows 3, 2 and 1, and on
        // its fourth call, about three seconds in, it stops the timer and grabs.
        int left = 3;
        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        void Step()
        {
            if (left > 0) { SnapText.Text = Loc.T("picker.snap_in", left); left--; return; }
            t.Stop();
            SnapText.Text = Loc.T("picker.snapping");
            // A negative monitor index means automatic: the output holding the game window, else
            // the primary output, else index 0.
            var idx = _s.Monitor;
            if (idx < 0)
            {
                var outs = SystemInfo.ListOutputs();
                idx = ((SystemInfo.FindGameWindow(_s.GameExesList) is { } g ? SystemInfo.OutputForWindow(g.Hwnd, outs) : null)
                       ?? SystemInfo.PrimaryOutput(outs))?.Idx ?? 0;
            }
            new Thread(Bg.Guard(() =>
            {
                // Taken off the UI thread: a stuck connection must not freeze the window.
                var png = Ff.GrabMonitor(_s.Ffmpeg, idx);
                // The result goes back to the UI thread, where OnGrabbed re-enables the button
                // whether the grab succeeded or not.
                Dispatcher.BeginInvoke(() => OnGrabbed(png));
            })) { IsBackground = true }.Start();
        }
        t.Tick += (_, _) => Step();
        Step();
        t.Start();
    }

    void OnGrabbed(byte[]? png)
    {
        SnapBtn.IsEnabled = true;
        SnapText.Text = Loc.T("picker.snap");
        if (png is null) { Dialog.Info(this, Loc.T("picker.snap_title"), Loc.T("picker.snap_failed")); return; }
        SetImage(Cv2.ImDecode(png, ImreadModes.Color));
        Activate();
    }

    void OnOpenImage(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = Loc.T("picker.image"), InitialDirectory = Paths.Assets, Filter = Loc.T("picker.images") + " (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp" };
        if (dlg.ShowDialog(this) != true) return;
        var m = Cv2.ImDecode(File.ReadAllBytes(dlg.FileName), ImreadModes.Color);
        // An empty Mat, from a file OpenCV could not decode, leaves the current image unchanged.
        if (!m.Empty()) SetImage(m);
    }

    void OnOpenVideo(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = Loc.T("analyze.video"), Filter = Loc.T("analyze.video") + " (*.mp4;*.mkv;*.mov;*.avi;*.ts)|*.mp4;*.mkv;*.mov;*.avi;*.ts" };
        if (dlg.ShowDialog(this) != true) return;
        var info = Ff.Probe(_s.Ffprobe, dlg.FileName);
        var ts = Dialog.Input(this, Loc.T("picker.frame_title"),
            Loc.T("picker.frame_prompt", Fmt.Duration(info.Duration)), "");
        if (ts is null) return;
        double sec = 0;
        // Commas become dots, the parts split on colons, and each part counted from the right is
        // multiplied by 60^i: "1:02:03,5" gives 3.5 + 2·60 + 1·3600 = 3723.5 s. Any unparsable
        // part, including an empty answer, aborts without a frame.
        try { foreach (var (part, i) in ts.Replace(',', '.').Split(':').Select(x => double.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).Reverse().Select((v, i) => (v, i))) sec += part * Math.Pow(60, i); }
        catch (FormatException) { return; }
        var png = Ff.FrameAt(_s.Ffmpeg, dlg.FileName, sec);
        if (png is not null) SetImage(Cv2.ImDecode(png, ImreadModes.Color));
    }

    (int x, int y, int w, int h) RoiPx() =>
        Detector.RoiRect(_roi, _img!.Cols, _img.Rows);

    void OnMode(object sender, RoutedEventArgs e)
    {
        // Checked events can fire while the XAML is still being built; Refresh waits until the
        // window is loaded.
        if (IsLoaded) Refresh();
    }

    void Refresh()
    {
        bool roiMode = ModeRoi.IsChecked == true;
        Help.Text = roiMode ? Loc.T("picker.help_roi") : Loc.T("picker.help_tpl");
        if (_img is null) { Canvas.SetImage(null); return; }
        var (rx, ry, rw, rh) = RoiPx();
        var overlays = new List<(Int32Rect, Brush, string)>();
        // ROI mode draws the ROI box with its label and unlabeled hits; template mode labels each
        // hit with its score.
        if (roiMode) overlays.Add((new(rx, ry, rw, rh), (Brush)Application.Current.Resources["Up"], Loc.T("picker.roi_label")));
        foreach (var h in _hits)
            overlays.Add((new(rx + h.X, ry + h.Y, h.W, h.H), (Brush)Application.Current.Resources["Pointer"], roiMode ? "" : $"{h.Score:F2}"));
        // In template mode the ROI is passed clipped to the image's right and bottom edges: with
        // 1920 columns, rx 1800 and rw 200, the width becomes 120.
        Canvas.SetImage(_bmp, roiMode ? null : new(rx, ry, Math.Min(rw, _img.Cols - rx), Math.Min(rh, _img.Rows - ry)));
        Canvas.SetOverlays(overlays);
    }

    // ── canvas selection ────────────────────────────────────────────────
    void OnSelect(Int32Rect r)
    {
        if (_img is null) return;
        int iw = _img.Cols, ih = _img.Rows;
        if (ModeRoi.IsChecked == true)
        {
            // The ROI is kept as fractions of the image size, e.g. (960, 540, 480, 270) on
            // 1920×1080 gives [0.5, 0.5, 0.25, 0.25]. RoiRect turns it back into pixels for any
            // resolution.
            _roi = [(double)r.X / iw, (double)r.Y / ih, (double)r.Width / iw, (double)r.Height / ih];
            _hits = [];
            Refresh();
            return;
        }
        // Template: a crop, rescaled to the reference height when the video scale differs.
        using var crop = new Mat(_img, new Rect(r.X, r.Y, r.Width, r.Height));
        if (crop.Empty()) return;
        string bundled = Path.Combine(Paths.Assets, "templates");
        // Templates in the bundled folder do not count. With no user templates the list restarts
        // with this crop alone, the reference height becomes this image's height and its scale
        // 1.0. Otherwise a crop from another height is resized by refHeight/ih: 1080/1440 = 0.75
        // uses Area, and factors above 1 use Cubic.
        var list = _templates.Where(t => !string.Equals(Path.GetDirectoryName(t), bundled, StringComparison.OrdinalIgnoreCase)).ToList();
        using var norm = new Mat();
        if (list.Count == 0) { _templates = []; _refHeight = ih; _scales = new() { [ih.ToString()] = 1.0 }; crop.CopyTo(norm); }
        else if (ih != _refHeight)
        {
            double f = (double)_refHeight / ih;
            Cv2.Resize(crop, norm, default, f, f, f < 1 ? InterpolationFlags.Area : InterpolationFlags.Cubic);
        }
        else crop.CopyTo(norm);
        string dir = Path.Combine(Paths.AppDir, "templates");
        Directory.CreateDirectory(dir);
        // The file name comes from the current Unix time in milliseconds.
        string file = Path.Combine(dir, $"tpl_{DateTimeOffset.Now.ToUnixTimeMilliseconds()}.png");
        Cv2.ImEncode(".png", norm, out var buf);
        File.WriteAllBytes(file, buf);
        _templates.Add(file);
        FillTemplates();
        Result.Text = Loc.T("picker.tpl_added");
    }

    void FillTemplates()
    {
        // Each row's Tag holds the template path, which OnDeleteTpl reads back.
        TplList.Items.Clear();
        foreach (var t in _templates)
        {
            using var m = Detector.LoadTemplate(t);
            Cv2.ImEncode(".png", m, out var buf);
            var p = new StackPanel { Orientation = Orientation.Horizontal, Tag = t };
            p.Children.Add(new System.Windows.Controls.Image { Source = Fmt.FromPng(buf), Width = 40, Height = 40, Stretch = System.Windows.Media.Stretch.Uniform, Margin = new(0, 0, 10, 0) });
            p.Children.Add(new TextBlock { Text = $"{Path.GetFileName(t)}\n{m.Cols}×{m.Rows} px", VerticalAlignment = VerticalAlignment.Center, FontSize = 12.5 });
            // Nearest-neighbour scaling keeps small template thumbnails sharp when they are
            // enlarged to 40×40.
            RenderOptions.SetBitmapScalingMode(p.Children[0], BitmapScalingMode.NearestNeighbor);
            TplList.Items.Add(p);
        }
    }

    void OnDeleteTpl(object sender, RoutedEventArgs e)
    {
        if (TplList.SelectedItem is not FrameworkElement fe || fe.Tag is not string p) return;
        // At least one template must remain; removal only affects the working list, and the PNG
        // stays on disk.
        if (_templates.Count <= 1) { Dialog.Info(this, Loc.T("picker.templates"), Loc.T("picker.need_tpl")); return; }
        _templates.Remove(p);
        FillTemplates();
    }

    void OnTest(object sender, RoutedEventArgs e)
    {
        if (_img is null) return;
        int ih = _img.Rows;
        var (rx, ry, rw, rh) = RoiPx();
        // The ROI is clipped to the image the same way Refresh clips it, then converted to
        // grayscale for matching.
        using var roi = new Mat(_img, new Rect(rx, ry, Math.Min(rw, _img.Cols - rx), Math.Min(rh, _img.Rows - ry)));
        using var gray = new Mat();
        Cv2.CvtColor(roi, gray, ColorConversionCodes.BGR2GRAY);
        var tpls = _templates.Select(Detector.LoadTemplate).ToList();
        // The same pipeline as live: grid + multi-frame confirmation + learning.
        var det = new Detector(tpls, _s.Threshold, ih, _refHeight,
            _scales.TryGetValue(ih.ToString(), out var seeded) ? seeded : null);
        // The first call plus at most three more on the same frame, stopping as soon as the
        // detector reports confirmation.
        Detection res = det.Detect(gray);
        for (int i = 0; i < 3 && !det.Confirmed; i++)
            res = det.Detect(gray);
        // A learned scale is stored rounded to 3 decimals under the image height as a string key,
        // and it is only saved by OnSave.
        if (det.TakeLearned() is { } learned)
            _scales[ih.ToString()] = Math.Round(learned, 3);
        if (res.Count > 0)
        {
            Result.Text = Loc.T("picker.found", res.Count, res.Best, res.Scale);
            Result.Foreground = (Brush)Application.Current.Resources["Up"];
        }
        else
        {
            Result.Text = Loc.T("picker.not_found", res.Best, _s.Threshold);
            Result.Foreground = (Brush)Application.Current.Resources["Warn"];
        }
        _hits = res.Hits;
        foreach (var t in tpls) t.Dispose();
        Refresh();
    }

    void OnSave(object sender, RoutedEventArgs e)
    {
        // The ROI fractions are rounded to 4 decimals. Setting DialogResult closes the window,
        // which was opened as a dialog.
        _s.Roi = _roi.Select(v => Math.Round(v, 4)).ToList();
        _s.Templates = _templates;
        _s.TemplateRefHeight = _refHeight;
        _s.Scales = _scales;
        _s.Save();
        DialogResult = true;
    }
}
