/*
 * Two view-model wrappers turn support tickets and their messages into display-ready WPF values:
 * text, visibility, margins and brushes. TicketVm maps a ticket's category and status strings onto
 * localized labels, icon names and a fill, edge and ink brush triple. MessageVm chooses author
 * name, icon, side and brushes from whether the message came from staff. Brushes are fetched by
 * key from the current application's resources on every property read, so an application holding
 * those keys must be running.
 */
using System.Windows;
using System.Windows.Media;
using BriteRia.Clips.Core;

namespace BriteRia.Clips;

internal sealed class TicketVm
{
    public TicketVm(SupportTicket t) { Ticket = t; }
    public SupportTicket Ticket { get; }

    public string Subject => Ticket.Subject;
    /// <summary>
    /// Line breaks become spaces so the preview stays on one line.
    /// </summary>
    public string LastMessage => Ticket.LastMessage.ReplaceLineEndings(" ");
    public Visibility UnreadVisible => Ticket.Unread ? Visibility.Visible : Visibility.Collapsed;
    public string StatusText => StatusLabel(Ticket.Status);
    public Brush StatusFill => StatusBrushes(Ticket.Status).Fill;
    public Brush StatusEdge => StatusBrushes(Ticket.Status).Edge;
    public Brush StatusInk => StatusBrushes(Ticket.Status).Ink;
    public string CategoryIcon => IconOf(Ticket.Category);
    /// <summary>
    /// The update time wins over the creation time; with neither set, only the category text is
    /// shown.
    /// </summary>
    public string Meta => (Ticket.UpdatedAt ?? Ticket.CreatedAt) is { } d
        ? $"{CategoryText(Ticket.Category)} · {Fmt.When(d.LocalDateTime)}"
        : CategoryText(Ticket.Category);

    /// <summary>The ticket's icon by category.</summary>
    public static string IconOf(string category) => category switch
    {
        "bug" => "bug",
        "idea" => "idea",
        "question" => "help",
        _ => "message",
    };

    /// <summary>
    /// Any unlisted category gets the "other" label, matching the "message" icon fallback in
    /// IconOf.
    /// </summary>
    public static string CategoryText(string category) => category switch
    {
        "bug" => Loc.T("support.cat.bug"),
        "idea" => Loc.T("support.cat.idea"),
        "question" => Loc.T("support.cat.question"),
        _ => Loc.T("support.cat.other"),
    };

    /// <summary>
    /// Every status other than answered or closed, including unknown ones, reads as open.
    /// </summary>
    public static string StatusLabel(string status) => status switch
    {
        "answered" => Loc.T("support.status.answered"),
        "closed" => Loc.T("support.status.closed"),
        _ => Loc.T("support.status.open"),
    };

    /// <summary>
    /// FindResource throws if the key is missing from the application's resources.
    /// </summary>
    private static Brush R(string key) => (Brush)System.Windows.Application.Current.FindResource(key);

    /// <summary>
    /// Answered tickets reuse the staff message colours from MessageVm, and the open fallback
    /// reuses the user's colours.
    /// </summary>
    public static (Brush Fill, Brush Edge, Brush Ink) StatusBrushes(string status) => status switch
    {
        "answered" => (R("PointerTint"), R("PointerEdge"), R("Pointer")),
        "closed" => (R("ChipFill"), R("SubEdge"), R("InkFaint")),
        _ => (R("ControlFill"), R("ControlEdge"), R("InkSoft")),
    };
}

internal sealed class MessageVm
{
    private readonly SupportMessage m;
    public MessageVm(SupportMessage m) { this.m = m; }

    private static Brush R(string key) => (Brush)System.Windows.Application.Current.FindResource(key);

    public string Author => m.FromStaff ? "BriteRia" : Loc.T("support.you");
    public string Icon => m.FromStaff ? "shield" : "user";
    /// <summary>
    /// An empty string when the message has no creation time.
    /// </summary>
    public string When => m.CreatedAt is { } d ? Fmt.When(d.LocalDateTime) : "";
    public string Body => m.Body;

    /// <summary>Alignment: BriteRia's messages on the left, the user's own on the right.</summary>
    public Thickness Indent => m.FromStaff ? new Thickness(0, 0, 56, 10) : new Thickness(56, 0, 0, 10);

    public Brush Fill => m.FromStaff ? R("PointerTint") : R("ControlFill");
    public Brush Edge => m.FromStaff ? R("PointerEdge") : R("ControlEdge");
    public Brush AuthorInk => m.FromStaff ? R("Pointer") : R("InkSoft");
}
