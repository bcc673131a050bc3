/*
 * Runs the WPF app as one instance per session. The first process owns a named mutex, and later
 * launches signal a named auto-reset event and exit; a background thread in the first process
 * turns each signal into showing the main window. Startup sets the UI language before any element
 * exists, installs error logging, applies a staged update (relaunching if it replaced the
 * executable), then creates the main window. When WXPC_SNAPSHOT is set, a separately named mutex
 * and no event are used, and the window is shown off-screen to snapshot pages into that directory.
 * Relaunch gives up the mutex before starting a copy so the new process can claim it.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using BriteRia.Clips.Core;

namespace BriteRia.Clips;

public partial class App : Application
{
    private const string MutexName = @"Local\TalreVan.SingleInstance";
    private const string ShowEventName = @"Local\TalreVan.Show";
    private Mutex? _single;
    private EventWaitHandle? _showEvent;
    private string[] _args = [];

    public App()
    {
        // This runs in the constructor so the culture is fixed before any window reads the default
        // LanguageProperty metadata.
        Loc.Init(Settings.PeekUiLanguage());
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(Loc.Culture.IetfLanguageTag)));
    }

    public void Relaunch(bool exeReplaced = false, bool hidden = false)
    {
        // ReleaseMutex throws ApplicationException when this thread doesn't own the mutex, as in
        // snapshot mode where it is created unowned. The mutex must be released and disposed
        // before Process.Start so the new process gets createdNew.
        try {
            _single?.ReleaseMutex();
        } catch (ApplicationException) {
        }
        _single?.Dispose();
        _single = null;
        try {
            ProcessStartInfo psi = new(Environment.ProcessPath!)
            {
                UseShellExecute = false,
                WorkingDirectory = Environment.CurrentDirectory
            };
            foreach (string arg in _args)
                psi.ArgumentList.Add(arg);
            // Adds --minimized only if the original arguments don't already carry it.
            if (hidden && !_args.Contains("--minimized"))
                psi.ArgumentList.Add("--minimized");
            _ = Process.Start(psi);
            Log.Info("restart");
        } catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) {
            Log.Error("restart failed", e);
        }
        // After an update has been applied, the process exits at once instead of through the
        // dispatcher's Shutdown.
        if (exeReplaced)
            Environment.Exit(0);
        Shutdown();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        MainWindow win;
        base.OnStartup(e);
        _args = e.Args;
        bool snapshot = Environment.GetEnvironmentVariable("WXPC_SNAPSHOT")
            is { Length: > 0 };
        // In snapshot mode the mutex is unowned and has a different name, so snapshot runs never
        // collide with or signal a normal instance.
        _single = new Mutex(
            !snapshot,
            snapshot ? $"{MutexName}.Snapshot" : MutexName,
            out bool createdNew);
        _showEvent = snapshot ? null : new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        // Another normal instance already holds the mutex, so this one wakes it through the event
        // and quits.
        if (!createdNew && !snapshot) {
            _ = _showEvent!.Set();
            Shutdown();
            return;
        }
        Thread.CurrentThread.Name = "ui";
        try {
            Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.AboveNormal;
        } catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) {
        }
        DispatcherUnhandledException += (_, args) => {
            Log.Error("uncaught (ui)", args.Exception);
            // Marking the exception handled keeps the UI running after it is logged.
            args.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) => Log.Error("uncaught", args.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, args) => Log.Error("uncaught (task)", args.Exception);
        Log.Info($"start {Updater.Current} ({Updater.Channel})");
        if (!snapshot) {
            if (Updater.Staged() is { } staged && Updater.Apply(staged)) {
                Relaunch(exeReplaced: true);
                return;
            }
            Updater.Cleanup();
        }
        try {
            win = new MainWindow();
        } catch (Exception ex) {
            Log.Error("main window could not be created", ex);
            _ = MessageBox.Show(
                Loc.T("error.start_failed_window", ex.Message),
                "BriteRia Clips", MessageBoxButton.OK, MessageBoxImage.Error);
            try {
                _single?.ReleaseMutex();
            } catch (ApplicationException) {
            }
            Shutdown(1);
            return;
        }
        if (Environment.GetEnvironmentVariable("WXPC_SNAPSHOT") is { Length: > 0 } snapDir) {
            win.WindowStartupLocation = WindowStartupLocation.Manual;
            win.Left = -30000;
            win.Top = -30000;
            win.ShowActivated = false;
            win.ShowInTaskbar = false;
            win.Show();
            win.SnapshotPages(snapDir);
            return;
        }
        // Because the event is auto-reset, each Set from a later launch releases one WaitOne, and
        // the show call is marshalled to the UI thread.
        new Thread(Bg.Guard(() => {
            while (_showEvent!.WaitOne()) {
                _ = Dispatcher.BeginInvoke(new Action(win.ShowWindow));
            }
        })) { IsBackground = true, Name = "single-instance" }.Start();
        if (e.Args.Contains("--minimized"))
            win.StartHidden();
        else
            win.Show();
    }
}
