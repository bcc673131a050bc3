using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using OpenCvSharp;
using BriteRia.Clips.Core;
using Environment = System.Environment;
using Math = System.Math;

namespace BriteRia.Clips.Core;

/// <summary>
/// A support ticket as the site lists it. Immutable snapshot.
/// </summary>
public sealed record SupportTicket(
    long Id,
    string Category,
    string Subject,
    string Status,
    bool Unread,
    DateTimeOffset? CreatedAt,
    DateTimeOffset? UpdatedAt,
    string LastMessage)
{
    public const string Bug      = "bug";
    public const string Idea     = "idea";
    public const string Question = "question";
    public const string Other    = "other";
    public static readonly string[] Categories = { Bug, Idea, Question, Other };
    public const string Open     = "open";
    public const string Answered = "answered";
    public const string Closed   = "closed";

    /// <summary>
    /// A ticket from the list, a create answer or a thread (whose messages sit beside these
    /// fields). Null for a non-object or a value of the wrong kind.
    /// </summary>
    public static SupportTicket? Parse(JsonNode? j) {
        if (j is not JsonObject) return null;
        try {
            return new SupportTicket(
                (long?)j["id"] ?? 0,
                (string?)j["category"] ?? "",
                (string?)j["subject"] ?? "",
                (string?)j["status"] ?? "",
                (bool?)j["unread"] ?? false,
                Support.Time(j["created_at"]),
                Support.Time(j["updated_at"]),
                (string?)j["last_message"] ?? "");
        } catch (Exception ex) when (ex is InvalidOperationException or FormatException or System.Text.Json.JsonException) {
            Log.Warn("support ticket not readable: " + ex.Message);
            return null;
        }
    }
}

/// <summary>
/// One message in a ticket's thread. <c>FromStaff</c> is set when the site marks the
/// message as sent by staff; such messages carry the site's name as author.
/// </summary>
public sealed record SupportMessage(
    long Id,
    bool FromStaff,
    string Author,
    string Body,
    DateTimeOffset? CreatedAt)
{
    public static SupportMessage? Parse(JsonNode? j) {
        if (j is not JsonObject) return null;
        try {
            // Any "from" value other than "staff", or none at all, counts as the user's own
            // message.
            bool fromStaff = (string?)j["from"] == "staff";
            return new SupportMessage(
                (long?)j["id"] ?? 0,
                fromStaff,
                fromStaff ? "BriteRia" : (string?)j["author"] ?? "",
                (string?)j["body"] ?? "",
                Support.Time(j["created_at"]));
        } catch (Exception ex) when (ex is InvalidOperationException or FormatException or System.Text.Json.JsonException) {
            Log.Warn("support message not readable: " + ex.Message);
            return null;
        }
    }
}

/// <summary>
/// Support-inbox helpers: result mapping and texts, the log tail and the system line a
/// ticket carries.
/// </summary>
public static class Support
{
    public const int MaxLogBytes = 512 * 1024, SubjectMin = 3, SubjectMax = 120, BodyMax = 5000;

    static JsonObject? _system;

    /// <summary>
    /// A missing or unreadable time gives null; a time without an offset is taken as UTC.
    /// </summary>
    internal static DateTimeOffset? Time(JsonNode? n)
        => DateTimeOffset.TryParse((string?)n, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var t) ? t : null;

    /// <summary>Maps the HTTP status code to a typed result. Status 0 = offline,
    /// 401 = signed out, 422 = invalid input, 429 = rate limited, 404 = unknown id.</summary>
    internal static SupportResult ResultOf(HttpStatusCode st) => st switch {
        HttpStatusCode.OK or HttpStatusCode.Created => SupportResult.Ok,
        (HttpStatusCode)0                           => SupportResult.Offline,
        HttpStatusCode.Unauthorized                 => SupportResult.SignedOut,
        HttpStatusCode.NotFound                     => SupportResult.NotFound,
        HttpStatusCode.UnprocessableEntity          => SupportResult.Invalid,
        HttpStatusCode.TooManyRequests              => SupportResult.RateLimited,
        _                                           => SupportResult.Failed,
    };

    /// <summary>Localized text for a support result.</summary>
    public static string ErrorText(SupportResult r) => r switch {
        SupportResult.Offline     => Loc.T("support.err.offline"),
        SupportResult.Invalid     => Loc.T("support.err.invalid"),
        SupportResult.RateLimited => Loc.T("support.err.rate"),
        SupportResult.NotFound    => Loc.T("support.err.not_found"),
        SupportResult.SignedOut   => Loc.T("support.err.signed_out"),
        _                         => Loc.T("support.err.failed"),
    };

    public static string LogTail(string? path = null, int maxBytes = MaxLogBytes) {
        path ??= Paths.LogFile;
        try {
            // Shared so the log can go on being written, or be replaced, while it is read.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            long len = fs.Length;
            // take never exceeds maxBytes, so the int cast cannot overflow. A 2 MB log yields its
            // last 512 KB.
            int take = (int)Math.Min(len, maxBytes);
            fs.Position = len - take;
            var buf = new byte[take];
            int got = 0;
            // Read can return fewer bytes than asked; zero means the file shrank, and only the
            // bytes got are used.
            while (got < take) {
                int n = fs.Read(buf, got, take - got);
                if (n == 0) break;
                got += n;
            }
            // Tail into the MIDDLE can start inside a UTF-8 sequence — drop to the first line
            // boundary then, so a character is never split across the ticket.
            int start = 0;
            // A read from byte 0 starts on a line boundary, so it is kept whole.
            if (len > take) {
                int nl = Array.IndexOf(buf, (byte)'\n', 0, got);
                // A tail with no newline at all gives an empty string.
                start = nl < 0 ? got : nl + 1;
            }
            return Encoding.UTF8.GetString(buf, start, got - start);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            // A missing or locked log gives an empty tail, not an error.
            return "";
        }
    }

    /// <summary>
    /// The system info a ticket carries: app version, OS, language, CPU, GPU, RAM and
    /// primary screen. Built once and then only cloned.
    /// </summary>
    public static JsonObject SystemLine() {
        // The cache is cloned so each ticket gets its own node and cannot alter the cached one.
        if (_system is { } c) return (JsonObject)c.DeepClone();
        var o = new JsonObject {
            ["app_version"] = SiteApi.Version,
            ["os"] = Os(),
            ["language"] = Loc.Lang,
        };

        try {
            // Only the first processor's key is read; its name stands for the CPU.
            using var cpu = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            if (cpu?.GetValue("ProcessorNameString") is string cpuName && cpuName.Trim().Length > 0)
                o["cpu"] = cpuName.Trim();
        } catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) {}
        var gpu = SystemInfo.GpuName();
        if (gpu is { Length: > 0 }) o["gpu"] = gpu;
        // This is the memory the GC sees as available, which a configured limit can lower.
        long ramBytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        // Rounded to whole GiB: 17,179,869,184 bytes gives 16.
        if (ramBytes > 0) o["ram_gb"] = (int)Math.Round(ramBytes / (1024.0 * 1024.0 * 1024.0));
        var screen = SystemInfo.PrimaryOutput(SystemInfo.ListOutputs());
        // For example "2560x1440".
        if (screen is not null) o["screen"] = $"{screen.Width}x{screen.Height}";

        _system = o;
        return (JsonObject)o.DeepClone();
    }

    /// <summary>
    /// Windows 11 still reports major version 10; build 22000 and later is Windows 11.
    /// </summary>
    static string Os() {
        var v = Environment.OSVersion.Version;
        // Other major versions print the full version string.
        if (v.Major != 10) return $"Windows {v}";
        // Build 22631 gives "Windows 11 22631"; build 19045 gives "Windows 10 19045".
        return $"Windows {(v.Build >= 22000 ? 11 : 10)} {v.Build}";
    }
}
