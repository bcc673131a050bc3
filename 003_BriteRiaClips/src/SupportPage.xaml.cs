using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BriteRia.Clips.Core;

namespace BriteRia.Clips;

/// <summary>Help → Support page. One ticket → one conversation with the home base; the page
/// is the client half: load the list, show a thread (opening it marks it read — the sidebar
/// link's red dot counts the unread ones), reply, and compose a new ticket.</summary>
public partial class SupportPage : UserControl
{
    private readonly MainWindow _win;
    private List<SupportTicket> _tickets = [];
    private long? _openId;
    private int _listGen, _threadGen;
    private bool _picking;          // suppress the selection handler while the list repaints
    private bool _sending;
    private string? _note;          // the "sent" / "closed" receipt under the thread head
    private JsonObject? _snap;       // the snapshot harness's canned home-base answers

    public SupportPage(MainWindow win)
    {
        _win = win;
        InitializeComponent();
        // Setting this fires OnCategory, so a new page starts with the log attached.
        CatBug.IsChecked = true;
    }

    // ---- lifecycle ----

    /// <summary>MainWindow calls this when the nav opens us. Sign-in (or sign-out) since the
    /// last visit decides between list and sign-in; otherwise refresh.</summary>
    public void Opened()
    {
        if (MainWindow.SnapshotMode) return;     // the harness has drawn it already
        // Signed out: drop the cached list and show the sign-in state instead of any view.
        if (_win.Account.Token is null) { _tickets = []; Tickets.ItemsSource = null; ListState.Visibility = Visibility.Collapsed; ShowState(Loc.T("support.signed_out")); return; }
        // A tab switch away and back keeps the list/compose/thread the user was in (the page is a
        // singleton); only refresh.
        if (_openId is null && StateView.Visibility == Visibility.Visible) ShowNew();
        // After the list refreshes, reload the thread the user had open.
        LoadList(() => { if (_openId is long id) LoadThread(id); });
    }

    /// <summary>MainWindow: somebody signed out while Support was the shown page. Drop the
    /// cached list — signing back in as another pilot must not revive the old tickets
    /// behind a fresh "loading" paint.</summary>
    public void Reset()
    {
        _listGen++; _threadGen++;                // invalidate any in-flight load
        _tickets = [];
        _openId = null;
        _note = null;
        _picking = true;                          // the clear below must not flash a thread into view
        Tickets.ItemsSource = null;
        _picking = false;
        Messages.ItemsSource = null;
        SubjectBox.Clear(); BodyBox.Clear(); ReplyBox.Clear();
        NewStatus.Text = ReplyStatus.Text = "";
        SetListState(null);
        ShowState(Loc.T("support.signed_out"));
    }

    /// <summary>Start a compose, optionally with a category preset.</summary>
    public void StartNew(string? category = null)
    {
        if (category is not null)
            foreach (var rb in CategoryChips.Children.OfType<RadioButton>())
                if ((string?)rb.Tag == category) rb.IsChecked = true;
        _picking = true; Tickets.SelectedItem = null; _picking = false;   // no thread behind it is the point
        _openId = null;
        ShowNew();
        if (!MainWindow.SnapshotMode) Dispatcher.BeginInvoke(() => SubjectBox.Focus(), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>"+ Nytt ärende": another compose, and NOT a fresh slate — the category the
    /// user already picked stays.</summary>
    private void OnNew(object sender, System.Windows.RoutedEventArgs e) => StartNew();

    /// <summary>Picking "bug" tends to mean "my thing is broken" → the log rides along by
    /// default. Everything else is opt-in — a log is nobody's to publish without asking
    /// (it carries OS and network details).</summary>
    private void OnCategory(object sender, System.Windows.RoutedEventArgs e)
        => AttachLog.IsChecked = (string?)((RadioButton)sender).Tag == "bug";

    /// <summary>
    /// Falls back to "other" when no chip is checked.
    /// </summary>
    private string Category => CategoryChips.Children.OfType<RadioButton>().FirstOrDefault(rb => rb.IsChecked == true)?.Tag as string ?? "other";

    // ---- state views ----

    private void ShowNew()
    {
        // Snapshot mode paints compose without a token.
        if (_win.Account.Token is null && !MainWindow.SnapshotMode)
        { ShowState(Loc.T("support.signed_out")); return; }
        NewView.Visibility = Visibility.Visible; ThreadView.Visibility = Visibility.Collapsed; StateView.Visibility = Visibility.Collapsed;
    }

    private void ShowThreadView()
    {
        NewView.Visibility = Visibility.Collapsed; ThreadView.Visibility = Visibility.Visible; StateView.Visibility = Visibility.Collapsed;
    }

    private void ShowState(string text)
    {
        StateText.Text = text;
        NewView.Visibility = Visibility.Collapsed; ThreadView.Visibility = Visibility.Collapsed; StateView.Visibility = Visibility.Visible;
    }

    // ---- list ----

    private void LoadList(Action? then = null)
    {
        var token = _win.Account.Token; if (token is null) return;
        // Every load takes a new generation; Paint drops answers from older loads. Reset bumps it
        // too, so a list fetched before sign-out never paints afterwards.
        int gen = ++_listGen;
        // Only show the spinner when there's nothing to show yet.
        if (_tickets.Count == 0) SetListState(Loc.T("support.loading"));

        void Paint(SupportResult r, List<SupportTicket> list)
        {
            if (gen != _listGen) return;                                    // superseded or reset
            if (r == SupportResult.SignedOut) { _win.Account.SignedOutBySite(token); return; }
            // On failure an already shown list stays as it was; the error replaces only an empty
            // one. The continuation still runs, but not after SignedOut or a superseded load.
            if (r != SupportResult.Ok) { if (_tickets.Count == 0) SetListState(Support.ErrorText(r)); }
            else FillList(list, _openId);
            then?.Invoke();
        }

        new Thread(Bg.Guard(() => { var (r, list) = _win.Api.SupportTickets(token); Dispatcher.BeginInvoke(() => Paint(r, list)); }))
            { IsBackground = true, Name = "support-list" }.Start();
    }

    private void FillList(List<SupportTicket> list, long? select)
    {
        _tickets = list;
        var vms = list.Select(t => new TicketVm(t)).ToList();
        _picking = true;
        Tickets.ItemsSource = vms;
        // Re-selects the open ticket under _picking, so a repaint does not run OnTicketPicked,
        // which would clear the receipt and messages and fetch the thread again.
        Tickets.SelectedItem = vms.FirstOrDefault(v => v.Ticket.Id == select);
        _picking = false;
        SetListState(list.Count == 0 ? Loc.T("support.none") : null);
        _win.SetSupportUnread(list.Count(t => t.Unread));
    }

    private void SetListState(string? text)
    {
        ListState.Text = text ?? ""; ListState.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnTicketPicked(object sender, SelectionChangedEventArgs e)
    {
        if (_picking || Tickets.SelectedItem is not TicketVm vm) return;
        _openId = vm.Ticket.Id;
        // A receipt belongs to one ticket and must not carry over to another.
        _note = null;
        ShowThreadHead(vm.Ticket);
        // Clear the previous ticket's messages so they don't show while this one loads.
        Messages.ItemsSource = null;
        ReplyStatus.Text = "";
        ShowThreadView();
        // In snapshot mode nothing is fetched; SnapshotThread paints the pane.
        if (!MainWindow.SnapshotMode) LoadThread(vm.Ticket.Id);
    }

    // ---- thread ----

    private void LoadThread(long id)
    {
        var token = _win.Account.Token; if (token is null) return;
        int gen = ++_threadGen;

        // A thread paint counts only if no newer LoadThread started and the same ticket is still
        // open. A reply's reload for the same id bumps the generation, so an older answer still in
        // flight is dropped.
        bool Stale() => gen != _threadGen || _openId != id;

        void Paint(SupportResult r, SupportTicket? t, List<SupportMessage> msgs)
        {
            if (Stale()) return;                                             // the user opened another ticket
            if (r == SupportResult.SignedOut) { _win.Account.SignedOutBySite(token); return; }
            // The ticket is gone home-side, so drop back to compose and show the error there.
            if (r == SupportResult.NotFound) { _openId = null; StartNew(); Status(NewStatus, Support.ErrorText(r), true); return; }
            // Other failures keep the thread head and report under the reply box.
            if (r != SupportResult.Ok || t is null) { Status(ReplyStatus, Support.ErrorText(r), true); return; }
            ShowThread(t, msgs);
            // Reading marked it read home-side — mirror that so the red dot clears without a
            // full list round trip.
            int idx = _tickets.FindIndex(x => x.Id == id);
            if (idx >= 0 && _tickets[idx].Unread)
            { _tickets[idx] = _tickets[idx] with { Unread = false }; FillList(_tickets, id); }
        }

        new Thread(Bg.Guard(() => { var (r, t, msgs) = _win.Api.SupportThread(token, id); Dispatcher.BeginInvoke(() => Paint(r, t, msgs)); }))
            { IsBackground = true, Name = "support-thread" }.Start();
    }

    private void ShowThreadHead(SupportTicket t)
    {
        ThreadHeader.Kind = TicketVm.IconOf(t.Category);
        ThreadHeader.Text = t.Subject;
        var created = t.CreatedAt is { } c ? Fmt.When(c.LocalDateTime) : "";
        // The date sits mid-sentence after the category, so a leading capital is lowered using the
        // UI culture.
        if (created.Length > 0) created = char.ToLower(created[0], Loc.Culture) + created[1..];
        ThreadMeta.Text = created.Length > 0
            ? TicketVm.CategoryText(t.Category) + " · " + Loc.T("support.created", created)
            : TicketVm.CategoryText(t.Category);
        var (bg, border, fg) = TicketVm.StatusBrushes(t.Status);
        ThreadStatus.Background = bg; ThreadStatus.BorderBrush = border; ThreadStatusText.Foreground = fg;
        ThreadStatusText.Text = TicketVm.StatusLabel(t.Status);
        // A pending receipt wins over the closed hint. ShowThread clears _note only after this
        // runs, so "sent" survives exactly one full thread paint.
        Status(ReplyStatus, _note ?? (t.Status == "closed" ? Loc.T("support.closed_hint") : ""), false);
    }

    private void ShowThread(SupportTicket t, List<SupportMessage> msgs)
    {
        ShowThreadHead(t);
        _note = null;
        Messages.ItemsSource = msgs.Select(m => new MessageVm(m)).ToList();
        ShowThreadView();
        // Loaded priority lets the new messages lay out first; scrolling now would use the old
        // extent.
        Dispatcher.BeginInvoke(() => MessagesScroll.ScrollToEnd(), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    // ---- compose ----

    private void OnSend(object sender, System.Windows.RoutedEventArgs e)
    {
        // One _sending flag covers both send and reply, so only one request runs at a time and
        // both buttons are disabled.
        if (_sending || _win.Account.Token is not { } token) return;
        string subject = SubjectBox.Text.Trim(), body = BodyBox.Text.Trim();
        // At least 3 characters after trimming.
        if (subject.Length < Support.SubjectMin) { Status(NewStatus, Loc.T("support.err.subject"), true); SubjectBox.Focus(); return; }
        if (body.Length == 0) { Status(NewStatus, Loc.T("support.err.body"), true); BodyBox.Focus(); return; }

        // Category and checkbox are read here on the UI thread; the worker thread must not touch
        // WPF controls.
        string category = Category;
        bool attach = AttachLog.IsChecked == true;
        SetSending(true);
        Status(NewStatus, Loc.T("support.sending"), false);

        void Created(SupportResult r, SupportTicket? t)
        {
            // Re-enables the buttons on every outcome, SignedOut included.
            SetSending(false);
            if (r == SupportResult.SignedOut) { _win.Account.SignedOutBySite(token); return; }
            if (r != SupportResult.Ok || t is null) { Status(NewStatus, Support.ErrorText(r), true); return; }
            Log.Info($"support ticket {t.Id} sent ({category}{(attach ? ", log attached" : "")})");
            SubjectBox.Clear(); BodyBox.Clear(); NewStatus.Text = "";
            _openId = t.Id; _note = Loc.T("support.sent");
            ShowThreadHead(t);
            Messages.ItemsSource = null;
            ShowThreadView();
            // The list reloads first so the new ticket is in it and selected before its thread
            // loads.
            LoadList(() => LoadThread(t.Id));
        }

        new Thread(Bg.Guard(() =>
        {
            // The tail is read HERE, not on the click: the last 512 KiB off a live log is
            // cheap, the whole file isn't.
            string? log = attach ? Support.LogTail(null, Support.MaxLogBytes) : null;
            var (r, t) = _win.Api.CreateTicket(token, category, subject, body, log, Support.SystemLine());
            Dispatcher.BeginInvoke(() => Created(r, t));
        })) { IsBackground = true, Name = "support-send" }.Start();
    }

    private void OnReply(object sender, System.Windows.RoutedEventArgs e)
    {
        // The reply goes to the ticket open at click time, even if the user switches before it
        // lands.
        if (_sending || _openId is not long id || _win.Account.Token is not { } token) return;
        string body = ReplyBox.Text.Trim();
        if (body.Length == 0) { ReplyBox.Focus(); return; }
        SetSending(true);
        Status(ReplyStatus, Loc.T("support.sending"), false);

        void Sent(SupportResult r)
        {
            SetSending(false);
            if (r == SupportResult.SignedOut) { _win.Account.SignedOutBySite(token); return; }
            // A different ticket may be open by now; its reply box and status are left untouched.
            if (r != SupportResult.Ok) { if (_openId == id) Status(ReplyStatus, Support.ErrorText(r), true); return; }
            if (_openId == id) { ReplyBox.Clear(); ReplyStatus.Text = ""; }
            LoadList(() => { if (_openId == id) LoadThread(id); });   // refresh the list first, THEN the pane
        }

        new Thread(Bg.Guard(() => { var (r, _) = _win.Api.ReplyTicket(token, id, body); Dispatcher.BeginInvoke(() => Sent(r)); }))
            { IsBackground = true, Name = "support-reply" }.Start();
    }

    private void SetSending(bool on)
    {
        _sending = on;
        SendBtn.IsEnabled = ReplyBtn.IsEnabled = !on;
    }

    private void Status(TextBlock tb, string text, bool error)
    {
        tb.Text = text;
        tb.Foreground = (Brush)FindResource(error ? "Down" : "InkFaint");
    }

    // ---- snapshot harness ----

    /// <summary>The harness seeds `_snap` with canned answers: the ticket list → FillList
    /// paints the envelopes + the unread dot.</summary>
    public void SnapshotFill(JsonObject snap)
    {
        _snap = snap;
        var list = snap["tickets"] is JsonArray a
            ? a.Select(n => SupportTicket.Parse(n!)).OfType<SupportTicket>().ToList() : [];
        FillList(list, null);
        // A seeded "unread" overrides the count FillList just derived from the list.
        _win.SetSupportUnread(snap["unread"] is { } u ? (int)u : list.Count(t => t.Unread));
    }

    /// <summary>Paints the seeded thread as if the user had clicked the ticket's
    /// envelope — ShowThread only, NOT FillList.</summary>
    public void SnapshotThread()
    {
        if (_snap?["thread"] is not JsonObject o) return;
        var t = SupportTicket.Parse(o);
        if (t is null) return;
        _openId = t.Id;
        _picking = true;
        // Under _picking, so only ShowThread below paints the pane.
        Tickets.SelectedItem = (Tickets.ItemsSource as List<TicketVm>)?.FirstOrDefault(v => v.Ticket.Id == t.Id);
        _picking = false;
        var msgs = o["messages"] is JsonArray a
            ? a.Select(n => SupportMessage.Parse(n!)).OfType<SupportMessage>().ToList() : [];
        ShowThread(t, msgs);
    }

    /// <summary>The compose screen with the "bug" category preset.</summary>
    public void SnapshotNew() => StartNew("bug");
}
