using System.IO;
using System.Windows;
using Microsoft.Win32;
using BriteRia.Clips.Core;

namespace BriteRia.Clips;

/// <summary>
/// One continuous film cut and joined from many clips: the best plays of a session, or the session in full. Built in
/// the background, and queued to run once the PC is no longer busy.
/// </summary>
public static class Montage
{
    public enum Reel { Best, Full }

    /// <summary>The reel being built, by kind and session.</summary>
    public static (Reel Kind, string SessionId)? Running { get; private set; }

    /// <summary>The reel queued while the rig is busy, by kind and opened session so the enabled state stays honest.</summary>
    public static (Reel Kind, string SessionId)? Queued { get; private set; }

    /// <summary>The running reel's bar position and line, so the notes strip reads as a progress bar.</summary>
    public static (double Pct, string Text) Progress { get; private set; }

    /// <summary>What the open session's two reel cards follow: build state and whether the current pick is non-empty.</summary>
    public static event System.Action? ReelChanged;

    /// <summary>What <paramref name="kind"/> of reel cuts out of <paramref name="sess"/>.</summary>
    public static List<Cut> Cuts(Reel kind, Session sess)
        => kind == Reel.Best ? BestOf.Pick(sess) : FullSession.Pick(sess);

    public static string Title(Reel kind)
        => kind == Reel.Best ? Loc.T("summary.best") : Loc.T("summary.full");

    /// <summary>
    /// Builds a reel out of the open session into the session's own folder.
    /// </summary>
    public static void SessionReel(MainWindow win, Session sess, Reel kind)
    {
        // Only one reel exists at a time, running or queued, so a second request is ignored while
        // either slot is taken.
        if (Running is not null || Queued is not null) return;
        if (Cuts(kind, sess).Count == 0)
        {
            // Nothing qualified, which is the same honest answer as an empty summary: say so.
            Dialog.Info(win, Title(kind), Loc.T("summary.best_nothing"));
            return;
        }
        // The handler is added once per window, because adding it on every call would run
        // RunQueued several times per change.
        if (_hooked != win)
        {
            _hooked = win;
            win.PendingChanged += () => RunQueued(win);
        }
        if (win.PcBusy)
        {
            Queued = (kind, sess.Id);
            win.Home.AddLog(kind == Reel.Best ? Loc.T("summary.best_queued") : Loc.T("summary.full_queued"), "info");
            ReelChanged?.Invoke();
            return;
        }
        Start(win, sess, kind, true);
    }

    private static MainWindow? _hooked;

    private static void RunQueued(MainWindow win)
    {
        // Waits while nothing is queued, a reel is already running, or the PC is still busy.
        if (Queued is not (var kind, var sid) || Running is not null || win.PcBusy) return;
        // Cleared before Start so a repeated PendingChanged cannot pick up the same reel twice.
        Queued = null;
        var sess = win.Lib.Sessions().FirstOrDefault(x => x.Id == sid);
        // Built from the clips as they are NOW, so a pick edited while waiting still counts, and a reel emptied while
        // waiting (every clip out, or none left on disk) just does not build rather than failing as empty.
        if (sess is not null && Cuts(kind, sess).Count > 0) Start(win, sess, kind, false);
        else ReelChanged?.Invoke();
    }

    private static void Start(MainWindow win, Session sess, Reel kind, bool asked)
    {
        // Made into the session's own folder, or the library's folder when the session has none on disk.
        var cuts = Cuts(kind, sess);
        // The library folder is used when the session has no folder or that folder is gone.
        var dir = sess.Folder is string fd && Directory.Exists(fd) ? fd! : win.Lib.Dir;
        var stem = sess.Id.TrimStart('~');
        var name = Library.Safe(kind == Reel.Best ? Loc.T("summary.best_file", stem) : Loc.T("summary.full_file", stem));
        var outPath = FreeName(dir, name);
        Running = (kind, sess.Id);
        Queued = null;
        Progress = (0, Loc.Plural("plural.montage_building", cuts.Count));
        ReelChanged?.Invoke();
        Build(win, cuts, outPath, true, (p, text) => { Progress = (p, text); ReelChanged?.Invoke(); },
            (ok, err) =>
            {
                Running = null;
                ReelChanged?.Invoke();
                win.RaiseLibraryChanged();
                // An attended build already shows a failure dialog in Build, so only an unattended
                // one logs the error here.
                if (!ok) { if (!asked) win.Home.AddLog(Loc.T("montage.failed", err).Replace('\n', ' '), "err"); return; }
                win.Home.AddLog(Done(outPath, kind), "ok");
                // An attended build opens the folder instead, so only an unattended one gets a
                // notification.
                if (!asked) win.Notify(Title(kind), Done(Path.GetFileName(outPath), kind));
            }, kind == Reel.Best ? "best-of" : "full-session", asked);
    }
    private static string Done(string file, Reel kind)
        => kind == Reel.Best ? Loc.T("summary.best_done", file) : Loc.T("summary.full_done", file);

    /// <summary>
    /// An existing file is never overwritten. If "name.mp4" exists, this tries "name (2).mp4", then
    /// "name (3).mp4", and so on.
    /// </summary>
    private static string FreeName(string dir, string name)
    {
        var p = Path.Combine(dir, name + ".mp4");
        for (var n = 2; File.Exists(p); n++) p = Path.Combine(dir, $"{name} ({n}).mp4");
        return p;
    }

    /// <summary>Asks where to save, suggesting a folder and a name.</summary>
    public static string? AskPath(Window owner, string dir, string name)
    {
        var d = new SaveFileDialog { Title = Loc.T("montage.save_title"), InitialDirectory = dir,
            FileName = Library.Safe(name) + ".mp4", Filter = "MP4 (*.mp4)|*.mp4" };
        // ShowDialog returns bool?, so cancel and close both give null.
        return d.ShowDialog(owner) == true ? d.FileName : null;
    }

    /// <summary>
    /// Progress reads "k of total" until the last cut passes 97%, then switches to the joining
    /// line. With 5 cuts, (5, 0.98) shows joining and (4, 0.99) still shows 4 of 5.
    /// </summary>
    public static void Build(MainWindow win, List<Cut> cuts, string outPath, bool finishFirst,
        Action<double, string> progress, Action<bool, string> ended, string name = "montage", bool attended = true)
    {
        // Read on the UI thread before the worker starts, so the worker uses only these locals.
        var s = win.S;
        var finish = win.Finish;
        var ui = win.Dispatcher;
        var exports = win.Exports;
        var total = cuts.Count;
        // Armed for the whole pass, finished or not: a montage that dies partway is still "we were working" per the
        // policy the rest of the app holds to, and the few seconds after the last frame are just as busy.
        var work = Bg.Work();
        new Thread(Bg.Guard(() =>
        {
            bool ok; string err;
            using (work)
            {
                try
                {
                    // Distinct means a clip that feeds several cuts is finished only once.
                    if (finishFirst)
                        foreach (var clip in cuts.Select(c => c.Clip).Distinct())
                            finish.FinishNow(clip);
                    (ok, err) = ClipTools.BuildMontage(s, cuts, outPath, s.MontageFade,
                        (p, k) => ui.BeginInvoke(() => progress(p,
                            k < total || p < 0.97 ? Loc.T("montage.progress", k, total, p * 100) : Loc.T("montage.joining"))));
                    // The name maps to the export kind: best-of to best, full-session to full,
                    // anything else to montage.
                    if (ok)
                    {
                        // One heavy pass, made deliberately and now on disk: it belongs in the same list as a full clip,
                        // with its contribs as the reason it exists. Best effort, after the video is where it was asked
                        // to be; a montage that cannot be listed is still a montage.
                        try { exports.Add(s, outPath, name switch { "best-of" => "best", "full-session" => "full", _ => "montage" },
                            cuts.Select(c => c.Clip.Id), 0, false); }
                        catch (Exception ex) { Log.Error("export list: montage not listed", ex); }
                    }
                }
                catch (Exception ex) { Log.Error(name.Replace('-', ' ') + " failed", ex); ok = false; err = ex.Message; }
                // Runs on success and failure alike, and inside the using, so the work stays armed
                // until the UI has been told.
                ui.BeginInvoke(() =>
                {
                    ended(ok, err);
                    if (ok) win.KickExportThumbs();
                    if (!attended) return;
                    if (ok) MainWindow.ShowInFolder(outPath);
                    else Dialog.Info(win, Loc.T("montage.title"), Loc.T("montage.failed", err));
                });
            }
        })) { IsBackground = true, Name = name }.Start();
    }
}
