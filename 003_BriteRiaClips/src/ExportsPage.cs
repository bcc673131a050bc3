/*
 * Shows finished exports as selectable cards and lets the user play, copy, reveal and delete them.
 * ExportVm wraps one ExportEntry and turns it into display text, an icon name, a live file size
 * and a cached thumbnail. ExportsPage rebuilds the cards from _win.Exports on Reload, keeps the
 * selection by entry id, then refreshes the status line and buttons through SelectionUi. Buttons,
 * keys and the context menu act on Selected(), the entries behind the selected cards. A note set
 * by Note replaces the status summary for one refresh only.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using BriteRia.Clips.Core;
using MenuItem = System.Windows.Controls.MenuItem;
using UserControl = System.Windows.Controls.UserControl;

namespace BriteRia.Clips;

/// <summary>One card in the Exports page.</summary>
public sealed class ExportVm(ExportEntry e)
{
    public ExportEntry Entry { get; } = e;
    public string Name => Path.GetFileNameWithoutExtension(Entry.Path);
    public string File => Entry.Path;

    /// <summary>
    /// The kinds "best", "full" and "montage" get fixed labels; any other kind is labelled by
    /// orientation and by whether a size limit was set (LimitMb &gt; 0), in which case the limit is
    /// passed into the text.
    /// </summary>
    public string Kind => Entry.Kind switch
    {
        "best" => Loc.T("summary.best"),
        "full" => Loc.T("summary.full"),
        "montage" => Loc.T("montage.title"),
        _ => Entry.Vertical
    ? (Entry.LimitMb > 0 ? Loc.T("exports.kind.vertical_limit", Entry.LimitMb) : Loc.T("exports.kind.vertical"))
    : (Entry.LimitMb > 0 ? Loc.T("exports.kind.limit", Entry.LimitMb) : Loc.T("export.title")),
    };

    public string Icon => Entry.Kind switch
    {
        "best" => "sparkles",
        "full" or "montage" => "film",
        _ => Entry.Vertical ? "image" : "share",
    };

    public string Length => Fmt.Duration(Entry.Duration);
    public Visibility LengthVisible => Entry.Duration > 0 ? Visibility.Visible : Visibility.Collapsed;
    public string When => Fmt.When(Entry.CreatedLocal);

    /// <summary>
    /// Bytes are divided by 1048576 (1024 × 1024), so a 52428800-byte file gives 50.
    /// </summary>
    public double SizeMb
    {
        get
        {
            // Read the file, not the number that was recorded when it was made.
            try { return new FileInfo(Entry.Path).Length / 1048576.0; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A missing or unreadable file falls back to the size stored in the entry.
                return Entry.Size / 1048576.0;
            }
        }
    }

    public string Size => Loc.T("size.mb", SizeMb);
    public Visibility NoThumbVisible => Thumb == null ? Visibility.Visible : Visibility.Collapsed;

    // Shared by all cards, so switching pages does not decode every
    // thumbnail again.
    static readonly Dictionary<string, BitmapSource?> ThumbCache = [];

    /// <summary>
    /// Keyed by the entry's Thumb string, and an empty one means no thumbnail. A cached null is not
    /// trusted, so a thumbnail that came back null is decoded again on the next read.
    /// </summary>
    public BitmapSource? Thumb
    {
        get
        {
            if (Entry.Thumb.Length == 0) return null;
            // The lock guards the one static dictionary that every card reads and writes.
            lock (ThumbCache)
            {
                if (!ThumbCache.TryGetValue(Entry.Thumb, out var img) || img == null)
                {
                    // Cleared past 300 entries so it cannot grow without bound.
                    if (ThumbCache.Count > 300) ThumbCache.Clear();
                    ThumbCache[Entry.Thumb] = img = Fmt.Thumb(Entry.Thumb, 480);
                }
                return img;
            }
        }
    }

    public override string ToString() => $"{Kind}, {Name}, {When}, {Size}";
}

/// <summary>
/// Lists every finished export.
/// </summary>
public partial class ExportsPage : UserControl
{
    readonly MainWindow _win;
    string? _note;

    public ExportsPage(MainWindow win)
    {
        _win = win;
        InitializeComponent();
        FolderText.Text = Loc.T("exports.folder");
    }

    /// <summary>
    /// A hidden page skips the rebuild.
    /// </summary>
    public void ListChanged() { if (IsVisible) Reload(); }

    public void Reload()
    {
        // A snapshot never prunes.
        if (!MainWindow.SnapshotMode) _win.Exports.Prune();
        // The ids are taken before ItemsSource is replaced: Reload builds new ExportVm objects, so
        // the old instances would match nothing and the selection has to be restored by id.
        var selected = Cards.SelectedItems.Cast<ExportVm>().Select(v => v.Entry.Id).ToHashSet();
        var vms = _win.Exports.Items.Select(e => new ExportVm(e)).ToList();
        Cards.ItemsSource = vms;
        foreach (var vm in vms) if (selected.Contains(vm.Entry.Id)) Cards.SelectedItems.Add(vm);
        bool empty = vms.Count == 0;
        Cards.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        Empty.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        SelectionUi();
        // Started only after the new cards are in place.
        _win.KickExportThumbs();
    }


    List<ExportEntry> Selected() => Cards.SelectedItems.Cast<ExportVm>().Select(v => v.Entry).ToList();


    void OnSelection(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => SelectionUi();

    /// <summary>
    /// The total counts every card, not just the selected ones, and switches to GB above 1024 MB,
    /// so 1536 MB reads as 1.5 GB. Each SizeMb read goes to the file on disk.
    /// </summary>
    void SelectionUi()
    {
        int n = Cards.SelectedItems.Count;
        var all = (Cards.ItemsSource as List<ExportVm>) ?? [];
        double mb = all.Sum(v => v.SizeMb);
        string info = Loc.Plural("plural.export", all.Count)
                      + " · " + (mb > 1024 ? Loc.T("size.gb", mb / 1024) : Loc.T("size.mb", mb));
        if (n > 0) info += "   ·   " + Loc.T("clips.selected", n);
        Status.Text = _note ?? info;
        // The note is used up here, so the next refresh shows the summary again.
        _note = null;

        // Hidden keeps the Delete button's space in the bar, where Collapsed would not.
        DeleteBtn.Visibility = n > 0 ? Visibility.Visible : Visibility.Hidden;
        DeleteText.Text = Loc.T("clips.delete_n", n);
        CopyText.Text = Loc.T("clips.copy_n", n);
        CopyBtn.IsEnabled = PlayBtn.IsEnabled = n > 0;
        // Hidden rather than disabled once there is nothing at all to act
        // on, so the bar keeps to the folder button the empty page has.
        PlayBtn.Visibility = CopyBtn.Visibility = all.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    void Note(string text) { _note = text; SelectionUi(); }

    static void Play(ExportEntry e) => Links.OpenVideo(e.Path);

    /// <summary>
    /// The card is found through the DataContext of the clicked element, so a double-click outside
    /// a card does nothing.
    /// </summary>
    void OnOpen(object sender, MouseButtonEventArgs e)
    {
        if ((e.OriginalSource as FrameworkElement)?.DataContext is ExportVm row) Play(row.Entry);
    }

    void OnPlay(object sender, System.Windows.RoutedEventArgs e)
    {
        if (Selected().FirstOrDefault() is { } one) Play(one);
    }

    void OnCopy(object sender, System.Windows.RoutedEventArgs e) => Copy(Selected());

    void Copy(List<ExportEntry> list)
    {
        // Paths whose file no longer exists are dropped. If none are left, the status line stays
        // as it was.
        var paths = list.Select(x => x.Path).Where(File.Exists).ToList();
        if (paths.Count == 0) return;
        // Say whether it worked.
        Note(Sharing.CopyFiles(paths)
            ? Loc.T("clips.copied", Loc.Plural("plural.export", paths.Count))
            : Loc.T("clips.copy_failed"));
    }

    void OnFolder(object sender, System.Windows.RoutedEventArgs e)
    {
        // With a selection, the first selected file is revealed.
        if (Selected().FirstOrDefault() is { } one)
        {
            MainWindow.ShowInFolder(one.Path);
            return;
        }
        // Nothing selected and no exports yet: show the folder where they will
        // appear, so the button always does something.
        string dir = Export.Dir(_win.Lib);
        Directory.CreateDirectory(dir);
        Links.OpenFolder(dir);
    }

    void OnDelete(object sender, System.Windows.RoutedEventArgs e) => Delete(Selected());

    void Delete(List<ExportEntry> list)
    {
        if (list.Count == 0) return;
        // Always say how many.
        if (!Dialog.Ask(_win, Loc.T("exports.delete_title"),
            Loc.Plural("plural.export_delete_confirm", list.Count),
            Loc.T("clips.delete_yes"))) return;
        // Delete returns how many entries it removed, which can be fewer than were asked for.
        int gone = _win.Exports.Delete(list);
        // Reload comes before Note because Reload calls SelectionUi, which would use up a note set
        // earlier and hide it at once.
        Reload();
        if (gone < list.Count) Note(Loc.T("exports.delete_failed"));
    }

    void OnKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Only the keys handled here mark the event handled; any other key reaches the final
        // return and passes on untouched.
        if (e.Key == Key.Delete) Delete(Selected());
        else if (e.Key == Key.Escape) Cards.SelectedItems.Clear();
        else if (e.Key == Key.C && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
            Copy(Selected());
        else if (e.Key == Key.Enter && Selected().FirstOrDefault() is { } one) Play(one);
        else return;
        e.Handled = true;
    }

    void OnMenu(object sender, ContextMenuEventArgs e)
    {
        // A right-click that does not land on a card suppresses the menu.
        var vm = (e.OriginalSource as FrameworkElement)?.DataContext as ExportVm;
        if (vm == null) { e.Handled = true; return; }
        // Right-clicking a card that is not selected makes it the only selection. Right-clicking a
        // selected card keeps a multi-selection.
        if (!Cards.SelectedItems.Contains(vm)) { Cards.SelectedItems.Clear(); Cards.SelectedItems.Add(vm); }
        // The list is taken when the menu opens, so Copy and Delete act on that selection even if
        // it changes later. Play and Show folder act on the clicked card alone.
        var list = Selected();
        var cm = Cards.ContextMenu!;
        cm.Items.Clear();
        cm.Items.Add(Item(Loc.T("exports.play"), () => Play(vm.Entry)));
        cm.Items.Add(Item(Loc.T("clips.show_folder"), () => MainWindow.ShowInFolder(vm.Entry.Path)));
        cm.Items.Add(Item(Loc.T("clips.copy_n", list.Count), () => Copy(list)));
        cm.Items.Add(new System.Windows.Controls.Separator());
        cm.Items.Add(Item(Loc.T("clips.delete_n", list.Count), () => Delete(list)));
    }

    static MenuItem Item(string header, Action act)
    {
        var m = new MenuItem { Header = header };
        m.Click += (_, _) => act();
        return m;
    }
}
