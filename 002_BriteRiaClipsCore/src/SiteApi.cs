using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using OpenCvSharp;

namespace BriteRia.Clips.Core;

/// <summary>HTTPS client for the site (/api/clips/*).</summary>
public sealed class SiteApi
{
    public static string DefaultBase => "https://clips-site.example";
    public string Base { get; }

    public SiteApi(string? baseUrl = null)
    {
        var env = Environment.GetEnvironmentVariable("WXPC_API");
        // Precedence: the constructor argument, then a non-empty WXPC_API, then DefaultBase. The
        // trailing slash is trimmed because every path starts with "/".
        Base = (baseUrl ?? (string.IsNullOrEmpty(env) ? DefaultBase : env)).TrimEnd('/');
        // This 15 s timeout covers every Send and both Fetch overloads.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        _http.DefaultRequestHeaders.UserAgent.Add(
            new ProductInfoHeaderValue("BriteRiaClips", Version));
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    }

    private readonly HttpClient _http;

    public static string Version
        => typeof(SiteApi).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>One request. 200/401/404 are normal outcomes; offline/5xx give one
    /// clear error. body is a ready JsonObject/JsonArray or null.</summary>
    private (HttpStatusCode code, JsonNode? json, string error) Send(
        HttpMethod method, string path, string? token = null, JsonNode? body = null)
    {
        try
        {
            using var req = new HttpRequestMessage(method, Base + path);
            if (token != null)
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (body != null)
                req.Content = new StringContent(body.ToJsonString(RelaxedJson), Encoding.UTF8,
                    "application/json");
            using var r = _http.Send(req);
            var text = new StreamReader(r.Content.ReadAsStream()).ReadToEnd();
            JsonNode? json = null;
            // A non-JSON body, such as an HTML error page, leaves json null, and the error falls
            // back to "HTTP nnn".
            try { json = text.Length > 0 ? JsonNode.Parse(text) : null; }
            catch (JsonException) { }
            // The error text prefers "error", then "message", then the bare status, for example
            // "HTTP 404". Answers below 400 always get "".
            var err = (int)r.StatusCode >= 400
                ? json?["error"]?.GetValue<string>() ?? json?["message"]?.GetValue<string>()
                  ?? $"HTTP {(int)r.StatusCode}"
                : "";
            return (r.StatusCode, json, err);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
            or IOException or InvalidOperationException)
        {
            // Status 0 means no HTTP answer at all; PollToken relies on this value.
            return (0, null, Loc.T("error.offline"));
        }
    }

    // Request bodies keep non-ASCII text as is, without \uXXXX escaping.
    private static readonly JsonSerializerOptions RelaxedJson = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    // ------------------------------------------------------------------- auth

    /// <summary>POST /api/clips/device — starts the sign-in of a new device;
    /// sent without a token.</summary>
    public (DeviceCode? code, string error) StartDevice()
    {
        var (code, json, err) = Send(HttpMethod.Post, "/api/clips/device",
            body: new JsonObject { ["client_version"] = Version });
        if (code != HttpStatusCode.OK || json == null)
            return (null, err.Length > 0 ? err : Loc.T("error.no_answer"));
        // verification_uri_complete falls back to verification_uri. expires_in defaults to 600 s.
        // The poll interval defaults to 3 s and is never below 1 s.
        return (new DeviceCode(
            (string)json!["device_code"]!,
            (string)json["user_code"]!,
            (string)json["verification_uri"]!,
            (string?)json["verification_uri_complete"] ?? (string)json["verification_uri"]!,
            ((int?)json["expires_in"]) ?? 600,
            Math.Max(1, (int?)json["interval"] ?? 3)), "");
    }

    /// <summary>POST /api/clips/token. Distinguish "the player has not decided
    /// yet" from "the device code is gone" from "the site is unreachable" — the
    /// polling loop reacts to each of them differently.</summary>
    public (PollState state, string? token, Player? player) PollToken(string deviceCode)
    {
        var (code, json, err) = Send(HttpMethod.Post, "/api/clips/token",
            body: new JsonObject { ["device_code"] = deviceCode });
        // Approved needs both a 200 and an access_token. The player is optional.
        if (code == HttpStatusCode.OK && json?["access_token"] is { } tok)
            return (PollState.Approved, (string)tok!,
                json["player"] is { } pl ? JsonSerializer.Deserialize<Player>(pl) : null);
        // err is "" for any answer below 400. A 200 without access_token therefore falls through
        // to the last arm and becomes Failed, not Pending.
        return err switch
        {
            "authorization_pending" => (PollState.Pending, null, null),
            "slow_down" => (PollState.SlowDown, null, null),
            "access_denied" => (PollState.Denied, null, null),
            "expired_token" => (PollState.Expired, null, null),
            _ when code == HttpStatusCode.TooManyRequests => (PollState.SlowDown, null, null),
            // Unreachable / 5xx mean keep waiting, not give up.
            _ => code == 0 || (int)code >= 500
                ? (PollState.Pending, null, null) : (PollState.Failed, null, null),
        };
    }

    /// <summary>GET /api/clips/me. unauthorized is set when the token was
    /// rejected (401) — the caller must sign in again.</summary>
    public (Player? player, bool canPublish, bool unauthorized,
            string error, PlayerProfile? profile, JsonNode? watermark,
            BradafenLink? bradafen, (Version? latest, int? unread) news) Me(string token)
    {
        var (code, json, err) = Send(HttpMethod.Get, "/api/clips/me?lang=" + Uri.EscapeDataString(Loc.Lang), token);
        if (code == HttpStatusCode.OK && json?["player"] is { } p)
            return (JsonSerializer.Deserialize<Player>(p),
                (bool?)json["can_publish_detection"] == true, false, "",
                PlayerProfile.Parse(json["profile"]), json["watermark"] as JsonObject,
                BradafenLink.Parse(json["bradafen"]),
                // Carried on the same answer: the released version (the update
                // dot) and the unread staff answers (the support badge). Both
                // null when the site had nothing to say.
                (LatestOf(json["latest_version"]), UnreadOf(json["support"])));
        // unauthorized is set only on 401. Every other failure is carried in the error text.
        return (null, false, code == HttpStatusCode.Unauthorized, err, null, null, null,
            (null, null));
    }

    /// <summary>Released version of this channel in the site's catalogue — the
    /// update dot. Any malformed value comes back as NO VERSION, never as a
    /// crash: this rides on every /me.</summary>
    private static Version? LatestOf(JsonNode? n)
        => n is JsonObject o && o[Updater.Channel] is JsonValue v
           && v.TryGetValue<string>(out var s) && System.Version.TryParse(s, out var ver)
           && ver.Build >= 0 && ver.Revision < 0
            ? ver : null;

    /// <summary>Unread staff answers — the support badge. Any malformed value
    /// means NO BADGE, never a crash: this rides on every /me.</summary>
    private static int? UnreadOf(JsonNode? n)
        => n is JsonObject o && o["unread"] is JsonValue v
           && v.TryGetValue<int>(out var u) && u >= 0
            ? u : null;

    /// <summary>GET /api/clips/support/tickets.</summary>
    public (SupportResult result, List<SupportTicket> tickets) SupportTickets(string token)
    {
        var (code, json, _) = Send(HttpMethod.Get, "/api/clips/support/tickets", token);
        var r = Support.ResultOf(code);
        if (r != SupportResult.Ok) return (r, []);
        // An OK answer without a tickets array counts as Failed. Entries that do not parse are
        // dropped.
        return json?["tickets"] is JsonArray a
            ? (r, a.Select(SupportTicket.Parse).OfType<SupportTicket>().ToList())
            : (SupportResult.Failed, []);
    }

    /// <summary>GET /api/clips/support/tickets/{id} — the ticket and its
    /// messages.</summary>
    public (SupportResult result, SupportTicket? ticket, List<SupportMessage> messages)
        SupportThread(string token, long id)
    {
        var (code, json, _) = Send(HttpMethod.Get,
            $"/api/clips/support/tickets/{id}", token);
        var r = Support.ResultOf(code);
        if (r != SupportResult.Ok) return (r, null, []);
        var t = SupportTicket.Parse(json);
        if (t == null) return (SupportResult.Failed, null, []);
        // Unlike the ticket itself, a missing messages array is not a failure; it gives an empty
        // list.
        var msgs = json?["messages"] is JsonArray a
            ? a.Select(SupportMessage.Parse).OfType<SupportMessage>().ToList() : [];
        return (r, t, msgs);
    }

    /// <summary>POST /api/clips/support/tickets — the log and the structured
    /// "system" context travel with it when given.</summary>
    public (SupportResult result, SupportTicket? ticket) CreateTicket(
        string token, string category, string subject, string body, string log,
        JsonObject? system)
    {
        var b = new JsonObject
        {
            ["category"] = category,
            ["subject"] = subject,
            ["body"] = body,
        };
        // log is sent only when non-empty, and system only when given.
        if (log is { Length: > 0 }) b["log"] = log;
        if (system != null) b["system"] = system;
        var (code, json, _) = Send(HttpMethod.Post, "/api/clips/support/tickets",
            token, b);
        var r = Support.ResultOf(code);
        if (r != SupportResult.Ok) return (r, null);
        var t = SupportTicket.Parse(json);
        return t == null ? (SupportResult.Failed, null) : (r, t);
    }

    /// <summary>POST /api/clips/support/tickets/{id}/messages — the posted
    /// message comes back.</summary>
    public (SupportResult result, SupportMessage? message) ReplyTicket(
        string token, long id, string body)
    {
        var (code, json, _) = Send(HttpMethod.Post,
            $"/api/clips/support/tickets/{id}/messages", token,
            new JsonObject { ["body"] = body });
        var r = Support.ResultOf(code);
        if (r != SupportResult.Ok) return (r, null);
        var m = SupportMessage.Parse(json);
        return m == null ? (SupportResult.Failed, null) : (r, m);
    }

    /// <summary>GET /api/clips/version — the release manifest, or null.</summary>
    public UpdateInfo? LatestRelease(string channel)
    {
        var (code, json, err) = Send(HttpMethod.Get,
            $"/api/clips/version?channel={channel}&current={Updater.Current}");
        if (code == HttpStatusCode.OK) return Updater.Parse(json);
        // 204 means there is no release, which is not worth a warning.
        if (code != HttpStatusCode.NoContent) Log.Warn("update check: " + err);
        return null;
    }

    /// <summary>Downloads url to path. Any error gives false. Progress is the fraction
    /// 0..1 after each chunk, and cancel() is checked before each chunk is written;
    /// true only when the size matches expected.</summary>
    public bool DownloadTo(string url, string path, long expected,
        Action<double>? progress, Func<bool>? cancel)
    {
        try
        {
            // Its own client, with a 30-minute timeout and no JSON Accept header. The shared
            // client's 15 s limit would end a large download.
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            http.DefaultRequestHeaders.UserAgent.Add(
                new ProductInfoHeaderValue("BriteRiaClips", Version));
            using var resp = http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead)
                .GetAwaiter().GetResult();
            if (!resp.IsSuccessStatusCode)
            {
                Log.Warn($"download {url}: HTTP {(int)resp.StatusCode}");
                return false;
            }
            using var src = resp.Content.ReadAsStream();
            using var dst = File.Create(path);
            var buf = new byte[65536];
            long total = 0;
            int n;
            while ((n = src.Read(buf, 0, buf.Length)) > 0)
            {
                // Checked after each read but before writing it, so a cancelled chunk never
                // reaches the file.
                if (cancel != null && cancel()) return false;
                dst.Write(buf, 0, n);
                total += n;
                // Reading stops as soon as the body outgrows expected. When expected is 0, any
                // non-empty body fails.
                if (total > expected) return false;   // more than expected: not the right file
                // Progress is the fraction received. With expected 2,000,000, the first 65,536
                // bytes report about 0.033.
                if (progress != null) progress(expected > 0 ? (double)total / expected : 0);
            }
            // A body shorter than expected also returns false.
            return total == expected;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
            or IOException or UnauthorizedAccessException)
        {
            Log.Warn("download " + url + ": " + e.Message);
            return false;
        }
    }

    /// <summary>Publishes a release in one go
    /// (POST → PUT chunk* → POST finish). progress(sent,total)
    /// is for the publisher's UI. Returns (ok, text).</summary>
    public (bool ok, string message) UploadRelease(string token, JsonObject manifest,
        string exe, Action<long, long>? progress)
    {
        var (code, json, err) = Send(HttpMethod.Post, "/api/clips/releases", token,
            manifest.DeepClone());
        // Only 201 Created with an id starts the chunk loop.
        if (code != HttpStatusCode.Created || json?["id"] == null)
            return (false, $"create: {(int)code} {err}");
        var id = (string)json!["id"]!;
        // Chunk size comes from the site but is never below 1 MiB, and is 8 MiB when the site
        // gives none. A site value of 262144 becomes 1048576.
        long chunk = Math.Max(1 << 20, (long?)json["chunk_size"] ?? 8 << 20);
        long size = new FileInfo(exe).Length;
        long sent = 0;
        using var fs = File.OpenRead(exe);
        var buf = new byte[chunk];
        int tries = 0;
        while (sent < size)
        {
            // Reposition on every pass, because a retry must resend the same bytes and a conflict
            // can move sent anywhere.
            fs.Position = sent;
            int n = fs.Read(buf, 0, (int)Math.Min(chunk, size - sent));
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Put,
                    $"{Base}/api/clips/releases/{id}/chunk?offset={sent}");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                req.Content = new ByteArrayContent(buf, 0, n);
                req.Content.Headers.ContentType =
                    new MediaTypeHeaderValue("application/octet-stream");
                // A separate client with a 5-minute timeout, since the shared client's 15 s limit
                // would cut off a large chunk.
                using var h = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
                using var r = h.Send(req);
                if (r.StatusCode == HttpStatusCode.NoContent)
                {
                    // tries counts failures in a row for the current chunk only, so each chunk
                    // gets up to four failed attempts before the upload gives up.
                    sent += n; tries = 0;
                    progress?.Invoke(sent, size);
                    continue;
                }
                // Desync: the site answers with the offset it expects next.
                var t = new StreamReader(r.Content.ReadAsStream()).ReadToEnd();
                // The site answers a desync with the offset it wants next. sent jumps there,
                // backwards or forwards, without counting a try, and the next pass re-reads the
                // file from that offset.
                if (r.StatusCode == HttpStatusCode.Conflict
                    && JsonNode.Parse(t)?["expected"] is { } ex)
                { sent = (long)ex; continue; }
                if (++tries > 3) return (false, $"chunk at {sent}: {(int)r.StatusCode} {t}");
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
            {
                if (++tries > 3) return (false, $"chunk at {sent}: {e.Message}");
            }
        }
        var (fc, fj, fe) = Send(HttpMethod.Post, "/api/clips/releases/" + id + "/finish", token);
        // On success the message reads "version → url" from the finish answer.
        return fc == HttpStatusCode.OK
            ? (true, (string?)fj?["version"] + " → " + (string?)fj?["url"])
            : (false, $"finish: {(int)fc} {fe}");
    }

    /// <summary>Player avatar/banner fetch. BEST EFFORT: any failure is just no
    /// picture, never an error.</summary>
    public byte[]? Fetch(string url)
    {
        try
        {
            using var r = _http.GetAsync(url).GetAwaiter().GetResult();
            return r.IsSuccessStatusCode ? r.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult() : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
            or IOException or InvalidOperationException or UriFormatException)
        {
            Log.Warn("fetch " + url + ": " + e.Message);
            return null;
        }
    }

    /// <summary>Like <see cref="Fetch(string)"/>, but at most maxBytes: refused
    /// by the header before reading, or by the count of bytes received when
    /// there is no header. Either way, null.</summary>
    public byte[]? Fetch(string url, int maxBytes)
    {
        try
        {
            using var resp = _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead)
                .GetAwaiter().GetResult();
            if (!resp.IsSuccessStatusCode)
            {
                Log.Warn($"fetch {url}: HTTP {(int)resp.StatusCode}");
                return null;
            }
            // When the header is absent, ContentLength is null, the comparison is false, and the
            // counted read below enforces the limit.
            if (resp.Content.Headers.ContentLength > maxBytes) return null;
            using var src = resp.Content.ReadAsStream();
            using var dst = new MemoryStream();
            var buf = new byte[16384];
            int n;
            while ((n = src.Read(buf, 0, buf.Length)) > 0)
            {
                dst.Write(buf, 0, n);
                // A body of exactly maxBytes is accepted; one byte more returns null.
                if (dst.Length > maxBytes) return null;   // dst over the cap
            }
            return dst.ToArray();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
            or IOException or InvalidOperationException or UriFormatException)
        {
            Log.Warn("fetch " + url + ": " + e.Message);
            return null;
        }
    }

    /// <summary>POST /api/clips/logout — revoke this device's token. Best
    /// effort: the caller clears its own state regardless.</summary>
    public void Logout(string token) => Send(HttpMethod.Post, "/api/clips/logout", token);

    // ------------------------------------------------------- detection team

    /// <summary>GET /api/clips/detection for the given resolution. noProfile is
    /// set when the site has none for it (404); a malformed profile is
    /// reported as an error string.</summary>
    public (DetectionProfile? profile, bool unauthorized, string? error, bool noProfile)
        Detection(string token, int width, int height)
    {
        var (code, json, err) = Send(HttpMethod.Get,
            $"/api/clips/detection?height={height}&width={width}", token);
        // A 404 is reported both as noProfile and as a localized message. Other failures pass the
        // site's error text through.
        if (code != HttpStatusCode.OK || json == null)
            return (null, code == HttpStatusCode.Unauthorized,
                code == HttpStatusCode.NotFound ? Loc.T("error.no_profile") : err,
                code == HttpStatusCode.NotFound);
        // The error is "" on success, not null.
        try { return (ParseProfile(json), false, "", false); }
        catch (Exception e) when (e is InvalidDataException or FormatException or NullReferenceException
            or InvalidOperationException or JsonException)
        {
            // Malformed wire value (bad base64 template, missing roi, wrong
            // type): a typed rejection, never a crash.
            Log.Warn("bad detection profile: " + e.Message);
            return (null, false, Loc.T("error.bad_profile"), false);
        }
    }

    /// <summary>
    /// Only array-valued languages are kept. A missing or non-object node gives an empty map.
    /// </summary>
    private static Dictionary<string, List<string>> Captions(JsonNode? n)
        => n is JsonObject o
            ? o.Where((kv) => kv.Value is JsonArray)
                .ToDictionary(kv => kv.Key,
                    kv => kv.Value!.AsArray().Select(x => (string)x!).OfType<string>().ToList())
            : new();

    private static List<Mat> Templates(JsonNode n)
    {
        var ts = n.AsArray().Select(t =>
            DetectionProfile.DecodeTemplate(Convert.FromBase64String((string)t!["png"]!))).ToList();
        // An event or stage needs at least one template.
        if (ts.Count == 0) throw new InvalidDataException("event has no templates");
        return ts;
    }

    private static List<double> Roi(JsonNode n)
    {
        var r = n.AsArray().Select(v => (double)v!).ToList();
        // roi must be exactly four numbers.
        if (r.Count != 4) throw new InvalidDataException("roi");
        return r;
    }

    /// <summary>
    /// An absent stage is null. Stage defaults (0.8, 1 frame) differ from event defaults (0.86, 2
    /// frames).
    /// </summary>
    private static DetectionStage? Stage(JsonNode? n)
        => n is not JsonObject o ? null : new(Templates(o["templates"]!), Roi(o["roi"]!),
            ((double?)o["threshold"]) ?? 0.8, ((int?)o["frames"]) ?? 1);

    /// <summary>Parse one event of a profile, the same on the wire and on
    /// disk.</summary>
    public static DetectionEvent ParseEvent(JsonNode e) => new()
    {
        Key = (string)e["key"]!,
        Name = (string?)e["name"] ?? "",
        Templates = Templates(e["templates"]!),
        Roi = Roi(e["roi"]!),
        Threshold = (double?)e["threshold"] ?? 0.86,
        ConfirmFrames = (int?)e["confirm_frames"] ?? 2,
        Multikill = (bool?)e["multikill"] ?? false,
        ClipBefore = (double?)e["clip_before"],
        ClipAfter = (double?)e["clip_after"],
        Text = Captions(e["text"]),
        RejectText = Captions(e["reject_text"]),
        Modifies = (string?)e["modifies"],
        Window = (double?)e["window"],
        Confirm = Stage(e["confirm"]),
        Hold = Stage(e["hold"]),
        Raw = e.DeepClone().AsObject(),
    };

    /// <summary>Parse one deployed profile (the same shape on the wire and on
    /// disk). A profile without a kill event is rejected.</summary>
    public static DetectionProfile ParseProfile(JsonNode j)
    {
        // A missing events array throws here. Detection turns that into a bad-profile error.
        var events = j["events"]!.AsArray().Select(e => ParseEvent(e!)).ToList();
        if (!events.Any(e => e.Key == "kill")) throw new InvalidDataException("profile has no kill event");
        var scales = new Dictionary<string, double>();
        if (j["scales"] is JsonObject sc)
            foreach (var (k, v) in sc) if (v is not null) scales[k] = (double)v;
        return new DetectionProfile
        {
            Events = events,
            RefHeight = (int?)j["template_ref_height"] ?? 1440,
            Scales = scales, Source = "site",
            Id = (int?)j["id"] ?? 0, Version = (int?)j["version"] ?? 0,
            Name = (string?)j["name"] ?? "",
            MinHeight = (int?)j["min_height"],
            MaxHeight = (int?)j["max_height"],
            IsDefault = (bool?)j["is_default"] ?? false,
            KillFeed = j["killfeed"] is JsonObject kf ? KillFeedSpec.Parse(kf) : null,
            HudWeapon = j["hud_weapon"] is JsonObject hw ? HudWeaponArea.Parse(hw) : null,
        };
    }

    /// <summary>PUT /api/clips/detection — publish the player's detection
    /// profile built by <see cref="PublishBody"/>. Returns (ok, text).</summary>
    public (bool ok, string message) PublishDetection(string token, DetectionProfile? current,
        string name, int? minHeight, int? maxHeight, bool isDefault, Settings s)
    {
        var events = PublishBody(current, name, minHeight, maxHeight, isDefault, s);
        var (code, json, err) = Send(HttpMethod.Put, "/api/clips/detection", token, events);
        if (code == HttpStatusCode.OK)
            return (true, Loc.T("site.published", (string?)json?["name"],
                (int?)json?["version"]));
        // For a 422, the first message of each field is joined, for example "name: too long; roi".
        if (code == HttpStatusCode.UnprocessableEntity
            && json?["errors"] is JsonObject errs)
            err = string.Join("; ", errs.Select(kv =>
                kv.Value is JsonArray a && a.Count > 0 ? kv.Key + ": " + (string?)a[0] : kv.Key));
        return (false, code == HttpStatusCode.Forbidden ? Loc.T("error.no_rights") : err);
    }

    /// <summary>The PUT /api/clips/detection body: a KILL event built from this
    /// client's settings and templates (keeping the deployed kill's name, text
    /// and reject_text), then every other event of the deployed profile as it
    /// came, plus the local killfeed and weapon areas when there are
    /// any.</summary>
    public static JsonObject PublishBody(DetectionProfile? current, string name,
        int? minHeight, int? maxHeight, bool isDefault, Settings s)
    {
        // The deployed kill's name is kept when non-empty; otherwise "Килл". Text comes from the
        // deployed kill, else default en/ru captions.
        var kill = new JsonObject
        {
            ["key"] = "kill",
            ["name"] = current?.Events.FirstOrDefault(e => e.Key == "kill")?.Name is { Length: > 0 } kn
                ? kn : "Килл",
            ["roi"] = new JsonArray(s.Roi.Select(v => (JsonNode)Math.Round(v, 4)).ToArray()),
            ["threshold"] = Math.Round(s.Threshold, 2),
            ["confirm_frames"] = s.ConfirmFrames,
            ["multikill"] = true,
            ["clip_before"] = null, ["clip_after"] = null,
            ["text"] = current?.Events.FirstOrDefault(e => e.Key == "kill")?.Raw?["text"]?.DeepClone()
                       ?? new JsonObject { ["en"] = new JsonArray((JsonNode?)"KILL CONFIRMED"),
                                           ["ru"] = new JsonArray((JsonNode?)"УБИЙСТВО ПОДТВЕРЖДЕНО") },
            ["modifies"] = null, ["window"] = null,
            ["templates"] = new JsonArray(s.Templates.Select(p => (JsonNode)new JsonObject
            {
                ["name"] = Path.GetFileNameWithoutExtension(p),
                ["png"] = Convert.ToBase64String(PngOf(p)),
            }).ToArray()),
        };
        if (current?.Events.FirstOrDefault(e => e.Key == "kill")?.Raw is { } killRaw &&
            killRaw["reject_text"] is JsonObject rej)
            kill["reject_text"] = rej.DeepClone();
        // The kill event always comes first. Other events follow from Raw, and those without Raw
        // are dropped.
        var events = new JsonArray(kill);
        foreach (var ev in current?.Events.Where(e => e.Key != "kill") ?? Array.Empty<DetectionEvent>())
            if (ev.Raw is { } r) events.Add(r.DeepClone());
        var body = new JsonObject
        {
            ["name"] = name, ["min_height"] = minHeight, ["max_height"] = maxHeight,
            ["is_default"] = isDefault, ["template_ref_height"] = s.TemplateRefHeight,
            ["scales"] = new JsonObject(s.Scales.Select(kv => new KeyValuePair<string, JsonNode?>(kv.Key, kv.Value)!)),
            ["events"] = events,
        };
        var kf = KillFeedSpec.Local(out var hw);
        // hud_weapon is sent only together with a killfeed.
        if (kf is not null)
        {
            body["killfeed"] = kf.ToJson();
            if (hw is not null) body["hud_weapon"] = hw.ToJson();
        }
        // id is present only when a deployed profile is being replaced.
        if (current != null) body["id"] = current.Id;
        return body;
    }

    /// <summary>PNG bytes of a template: a PNG file as is, any other image
    /// decoded and re-encoded as PNG.</summary>
    private static byte[] PngOf(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // The check compares only the first two signature bytes. Files of 8 bytes or fewer go
        // through decoding.
        if (bytes.Length > 8 && bytes[0] == 0x89 && bytes[1] == (byte)'P')
            return bytes;
        // Unchanged keeps an alpha channel through the re-encode.
        using var m = Cv2.ImDecode(bytes, ImreadModes.Unchanged);
        Cv2.ImEncode(".png", m, out var png);
        return png;
    }
}
