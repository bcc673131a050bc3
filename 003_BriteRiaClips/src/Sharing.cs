using System.IO;
using System.Windows;
using System.Windows.Controls;
using BriteRia.Clips.Core;

namespace BriteRia.Clips;

public static class Sharing {
    static bool _copying;

    // One clip's file list → clipboard. `Preferred DropEffect` = Copy is what makes Explorer
    // paste a copy instead of moving the original.
    public static DataObject FilesData(IEnumerable<string> paths) {
        var files = new System.Collections.Specialized.StringCollection();
        files.AddRange(paths.ToArray());
        var d = new DataObject();
        d.SetFileDropList(files);
        // The value is a 4-byte int of 1, Windows' copy drop effect, so a paste copies the file
        // and leaves the source in place.
        d.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes(1)));
        return d;
    }
    // Put real files on the clipboard so Ctrl+V in Explorer pastes them. Returns false if the
    // clipboard is busy (another app holds it open) — the caller says so rather than lying.
    public static bool CopyFiles(IReadOnlyCollection<string> paths) {
        if (paths.Count == 0) return false;
        // Passing true keeps the data on the clipboard after this process exits.
        try { Clipboard.SetDataObject(FilesData(paths), true); return true; }
        catch (System.Runtime.InteropServices.ExternalException ex) {
            Log.Warn($"clipboard: {ex.Message}"); return false;
        }
    }

    // Clips → their file path, or — where marking is needed — a marked copy. Copied ones go
    // on the clipboard together. A clip that can't be marked is skipped (logged) — the rest
    // still copy.
    public static void CopyClips(MainWindow win, IEnumerable<Clip> clips,
                                 Action<string> status, Action<double?>? progress = null) {
        var s = win.S;
        var have = clips.Where(c => File.Exists(c.Path)).ToList();
        if (have.Count == 0) return;
        // Cached copies are already done, so progress only counts the clips that still need making.
        var toMake = have.Where(c => MarkedCopy.Needed(s, c) && MarkedCopy.Cached(c) == null).ToList();
        if (toMake.Count == 0) {
            // All cached (or none need marking at all): typically the instant case.
            var paths = have.Select(c => MarkedCopy.Needed(s, c) ? MarkedCopy.Use(c)! : c.Path).ToList();
            if (paths.All(p => p != null)) {
                status(Put(paths!));
                return;
            }
            // Use returned null for at least one clip, so the list is rebuilt and those clips fall
            // through to the marking run below.
            toMake = have.Where(c => MarkedCopy.Needed(s, c) && MarkedCopy.Cached(c) == null).ToList();
        }
        // This is checked only after the instant path, so fully cached copies still go through
        // while a marking run is busy. The flag is only read and written on the UI thread.
        if (_copying) { status(Loc.T("clips.copy_busy")); return; }
        _copying = true;
        // Window state is read here on the UI thread, and the worker uses only these copies.
        var low = win.PcBusy;
        var disp = win.Dispatcher;
        var finish = win.Finish;
        status(Loc.T("clips.copy_marking", 1, toMake.Count, 0d));
        progress?.Invoke(0);
        var work = Bg.Work();   // the machine is busy until the marks are cut
        var th = new Thread(Bg.Guard(() => {
            using (work) {
                var paths = new List<string>(); int failed = 0, done = 0;
                foreach (var c in have) {
                    if (!MarkedCopy.Needed(s, c)) { paths.Add(c.Path); continue; }
                    try {
                        // Wait until the finisher is done with this clip.
                        while (finish.StateOf(c).Progress != null) Thread.Sleep(100);
                        // done0 is fixed per clip because progress posts run later. For example,
                        // the 2nd of 3 clips at f = 0.5 shows 100·1.5/3 = 50%.
                        int done0 = done;
                        var prog = progress == null ? null : (Action<double>)(f => disp.BeginInvoke(new Action(() => {
                            progress(100.0 * (done0 + f) / toMake.Count);
                            status(Loc.T("clips.copy_marking", done0 + 1, toMake.Count, f * 100));
                        })));
                        var mp = MarkedCopy.Make(s, c, low, progress: prog);
                        if (mp != null) paths.Add(mp); else failed++;
                    } catch (Exception ex) { Log.Error($"marked copy of {Path.GetFileName(c.Path)} failed", ex); failed++; }
                    // Only clips counted in toMake advance the count, so progress agrees with its
                    // total.
                    if (toMake.Contains(c)) done++;
                }
                disp.BeginInvoke(new Action(() => {
                    _copying = false;
                    progress?.Invoke(null);
                    // If every mark failed, only the failure shows. A partial failure copies the
                    // rest and appends the notice. If nothing was copied and nothing failed, Put's
                    // "" clears the status.
                    status(failed > 0 && paths.Count == 0
                        ? Loc.T("clips.copy_mark_failed")
                        : Put(paths) + (failed > 0 ? "   ·   " + Loc.T("clips.copy_mark_failed") : ""));
                }));
            }}));
        th.IsBackground = true; th.Name = "copy-marked"; th.Start();
    }
    static string Put(List<string> paths) {
        if (paths.Count == 0) return "";
        if (!CopyFiles(paths)) return Loc.T("clips.copy_failed");
        return Loc.T("clips.copied", Loc.Plural("plural.clip", paths.Count));
    }

    public static IEnumerable<MenuItem> ExportItems(Action<Export.Kind> pick) {
        foreach (var mb in Export.Limits)
            yield return Item(Loc.T("export.limit", mb), () => pick(new Export.Kind(mb, false)));
        yield return Item(Loc.T("export.vertical"), () => pick(new Export.Kind(0, true)));
        // The money toggle appears only when the main window is a MainWindow.
        var s = (Application.Current?.MainWindow as MainWindow)?.S;
        if (s != null) {
            var money = new MenuItem { Header = Loc.T("export.money"), IsCheckable = true,
                IsChecked = s.VerticalMoney, StaysOpenOnClick = true };
            // The setting is saved on every toggle, and StaysOpenOnClick keeps the menu open while
            // it changes.
            money.Click += (_, _) => { s.VerticalMoney = money.IsChecked; s.Save(); };
            yield return money;
        }
    }

    // The export menu as it stands, as a PNG. A throwaway instance: never shown, nothing
    // wired to the live tab.
    public static void SnapshotMenu(string path) {
        var cm = new ContextMenu();
        cm.Items.Add(new MenuItem { Header = Loc.T("clips.copy_n", 2) });
        cm.Items.Add(new Separator());
        foreach (var it in ExportItems(_ => { }))
            cm.Items.Add(it);
        // The menu is never shown, so layout has to be forced. Without it, ActualWidth and
        // ActualHeight stay 0 and the bitmap can't be sized.
        cm.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        cm.Arrange(new Rect(cm.DesiredSize));
        cm.UpdateLayout();
        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)Math.Ceiling(cm.ActualWidth), (int)Math.Ceiling(cm.ActualHeight), 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32);
        rtb.Render(cm);
        var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
        png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
        using var fs = File.Create(path); png.Save(fs);
    }

    static MenuItem Item(string header, Action act) {
        var m = new MenuItem { Header = header };
        m.Click += (_, _) => act();
        return m;
    }

    // Cut every job with the settings as they stand, one after another; new files get
    // listed → export list, batch-copy to the clipboard, open in Explorer. Then runs `done`.
    public static void Run(MainWindow win, List<Job> jobs, Export.Kind kind, Action<string> status,
                           Action<double?> progress, Action? done = null, Func<Job, bool>? prepare = null) {
        // Stable for the whole run — an export's meaning doesn't change mid-render.
        var s = win.S; var lib = win.Lib; var exports = win.Exports; var low = win.PcBusy;
        var disp = win.Dispatcher;
        progress(0);
        status(Loc.T("export.progress", 1, jobs.Count, 0d));
        var work = Bg.Work();   // the machine is busy until the package is done
        new Thread(Bg.Guard(() => {
            using var _ = work;
            var made = new List<string>(); var errors = new List<string>();
            for (int i = 0; i < jobs.Count; ++i) {
                var job = jobs[i]; int idx = i;
                try {
                    // A job that prepare rejects is skipped without an error, but it still counts
                    // in jobs.Count.
                    if (prepare != null && !prepare(job)) continue;
                    var dest = Export.NewPath(lib, job.Clip, kind, job.Extra);
                    // The bar is added when watermarking is on, and always for vertical output.
                    // Otherwise it is added only if the clip isn't watermarked yet.
                    bool bar = s.Watermark && (kind.Vertical || !job.Clip.Watermarked);
                    // This value is read afresh for each job rather than once per run.
                    bool money = s.VerticalMoney;
                    var (ok, err) = Export.Make(s, job.Clip.Path, dest, kind, bar, job.In, job.Length, job.Pick, low,
                        progress: v => disp.BeginInvoke(new Action(() => {
                            // Worked example: job idx 2 of 4 at v = 0.5 gives 100·2.5/4 = 62.5%.
                            progress(100.0 * (idx + v) / jobs.Count);
                            status(Loc.T("export.progress", idx + 1, jobs.Count, v * 100));
                        })), money: money);
                    if (ok) {
                        made.Add(dest);
                        // The export list…
                        try { exports.Add(s, dest, "export", [job.Clip.Id!], kind.LimitMb, kind.Vertical); }
                        catch (Exception ex) { Log.Error("export list: export not listed", ex); }
                    } else errors.Add($"{Path.GetFileName(job.Clip.Path)}: {err}");
                } catch (Exception ex) { Log.Error($"export failed: {job.Clip.Path}", ex);
                    errors.Add($"{Path.GetFileName(job.Clip.Path)}: {ex.Message}"); }
            }
            disp.BeginInvoke(new Action(() => {
                progress(null);
                win.KickExportThumbs();
                if (made.Count > 0) {
                    bool cp = CopyFiles(made);
                    status(Loc.T(cp ? "export.done_copied" : "export.done", made.Count, jobs.Count));
                    // PcBusy is read again at the end, not taken from the value captured at the
                    // start.
                    if (!win.PcBusy) MainWindow.ShowInFolder(made[^1]);
                } else status("");
                // done runs before the failure list is shown.
                done?.Invoke();
                if (errors.Count > 0)
                    Dialog.Info(win, Loc.T("export.title"), Loc.T("export.failed_list", string.Join("\n", errors)));
            }));
        })) { IsBackground = true, Name = "export" }.Start();
    }

    public sealed record Job(Clip Clip, double In = 0, double? Length = null, AudioPick? Pick = null, string Extra = "");
}
