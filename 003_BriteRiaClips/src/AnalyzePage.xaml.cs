using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using BriteRia.Clips.Core;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using UserControl = System.Windows.Controls.UserControl;

namespace BriteRia.Clips;

/// <summary>
/// Finds the kills in videos already on disk and saves them as clips, one library session per
/// run. Videos come from the add button or from files dropped on the window.
/// </summary>
public partial class AnalyzePage : UserControl
{
    /// <summary>The same list the video picker offers.</summary>
    static readonly string[] VideoExts = [".mp4", ".mkv", ".mov", ".avi", ".ts"];

    readonly MainWindow _win;
    readonly ObservableCollection<string> _paths = [];
    volatile bool _stop;
    bool _running;
    /// <summary>The last run's result, shown whenever recording does not block the page.</summary>
    string? _note;

    public AnalyzePage(MainWindow win)
    {
        _win = win;
        InitializeComponent();
        Files.ItemsSource = _paths;
        FilesUi();
    }

    /// <summary>Adds the videos among the paths; other files and ones already listed are skipped.</summary>
    public void AddPaths(List<string> paths)
    {
        foreach (var p in paths)
            if (VideoExts.Contains(Path.GetExtension(p), StringComparer.OrdinalIgnoreCase)
                && !_paths.Contains(p, StringComparer.OrdinalIgnoreCase))
                _paths.Add(p);
        FilesUi();
    }

    /// <summary>Called on every recording-state change: no scan starts while recording.</summary>
    public void FilesUi()
    {
        bool rec = _win.Ctl.Recording;
        Empty.Visibility = _paths.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        Files.Visibility = _paths.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        StartBtn.IsEnabled = !_running && !rec && _paths.Count > 0;
        ClearBtn.IsEnabled = !_running;
        StartBtn.Visibility = _running ? Visibility.Collapsed : Visibility.Visible;
        StopBtn.Visibility = _running ? Visibility.Visible : Visibility.Collapsed;
        // A running scan writes its own progress.
        if (!_running) Status.Text = rec ? Loc.T("analyze.recording") : _note ?? "";
    }

    void OnAdd(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = Loc.T("analyze.video"), Multiselect = true, Filter = Loc.T("analyze.video") + " (*.mp4;*.mkv;*.mov;*.avi;*.ts)|*.mp4;*.mkv;*.mov;*.avi;*.ts" };
        if (dlg.ShowDialog(_win) == true) AddPaths(dlg.FileNames.ToList());
    }

    void OnClear(object sender, RoutedEventArgs e)
    {
        _paths.Clear();
        _note = null;
        FilesUi();
    }

    void OnStop(object sender, RoutedEventArgs e) => _stop = true;

    void OnStart(object sender, RoutedEventArgs e)
    {
        if (_running || _win.Ctl.Recording || _paths.Count == 0) return;
        // The list, settings, library and detection source are read on the UI thread before the
        // worker starts; videos added meanwhile wait for the next run.
        var paths = _paths.ToList();
        var s = _win.S;
        var lib = _win.Lib;
        var det = _win.Detection;
        _stop = false;
        _running = true;
        Progress.Value = 0;
        Progress.Visibility = Visibility.Visible;
        FilesUi();
        var work = Bg.Work();
        new Thread(Bg.Guard(() =>
        {
            int saved = 0;
            var done = new List<string>();
            var errors = new List<string>();
            try
            {
                using (work)
                {
                    // Every clip of this run goes into one session.
                    string session = Analyzer.BatchSession(paths);
                    for (int i = 0; i < paths.Count && !_stop; i++)
                    {
                        var path = paths[i];
                        var name = Path.GetFileName(path);
                        var k = i;
                        try
                        {
                            var events = Analyzer.Scan(s, det, path,
                                (p, n) => Dispatcher.BeginInvoke(() =>
                                {
                                    Progress.Value = 100.0 * (k + p) / paths.Count;
                                    Status.Text = Loc.T("analyze.scanning", k + 1, paths.Count, name, Loc.Plural("plural.kill", n));
                                }),
                                () => _stop, assists: n => lib.SetFileAssists(path, n));
                            saved += Analyzer.Export(s, det, lib, path, events, session,
                                (j, n) => Dispatcher.BeginInvoke(() => Status.Text = Loc.T("analyze.saving", name, j, n)),
                                () => _stop);
                            // A stopped video stays listed, so the next run scans it whole.
                            if (!_stop) done.Add(path);
                        }
                        catch (DetectionUnavailableException)
                        {
                            // Without a profile no video can be read, so the run ends here.
                            errors.Add(det.LastError);
                            break;
                        }
                        catch (InvalidDataException)
                        {
                            errors.Add(name + ": " + Loc.T("error.no_video"));
                        }
                    }
                }
            }
            finally
            {
                Dispatcher.BeginInvoke(() => Finished(saved, done, errors));
            }
        })) { IsBackground = true, Name = "analyze" }.Start();
    }

    void Finished(int saved, List<string> done, List<string> errors)
    {
        _running = false;
        Progress.Visibility = Visibility.Collapsed;
        foreach (var p in done) _paths.Remove(p);
        _note = Loc.T(_stop ? "analyze.stopped" : "analyze.done", Loc.Plural("plural.clip", saved));
        if (saved > 0) _win.RaiseLibraryChanged();
        FilesUi();
        if (errors.Count > 0) Dialog.Info(_win, Loc.T("analyze.title"), string.Join("\n", errors));
    }
}
