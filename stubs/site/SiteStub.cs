// Stand-in for the BriteRia site, for tests only: a small in-memory HTTP server on 127.0.0.1 (a free
// port) serving the /api/clips/* endpoints SiteApi, Updater and Support call — device sign-in, /me,
// logout, support tickets, the release manifest and its download, detection profiles — plus plain
// files (release assets, logos). Shapes are read off SiteApi's own parsing code. It is not the real
// site: device codes are approved or denied only by the test's own call, and it signs no release
// (the test hands in the signature).
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace BriteRia.Clips.Stubs;

public sealed class SiteStub : IDisposable
{
    /// <summary>One account on the site: the player, publish rights, and what /me carries.</summary>
    public sealed class Acct
    {
        public required string SteamId, Name;
        public bool CanPublish;
        public JsonObject? Profile, Watermark, Bradafen;
        internal JsonObject Player => new() { ["steam_id"] = SteamId, ["name"] = Name, ["avatar"] = "" };
    }

    sealed class Device
    {
        public required string Code, UserCode;
        public DateTime Expires;
        public DateTime? LastPoll;
        public Acct? Approved;
        public bool Denied;
    }

    sealed class Ticket
    {
        public long Id;
        public required Acct Owner;
        public required string Category, Subject;
        public string Status = "open";
        public bool Unread;
        public DateTimeOffset Created, Updated;
        public List<JsonObject> Messages = [];
    }

    sealed class Release
    {
        public required string Channel, Version, Url, Sha256, Signature;
        public long Size;
        public JsonObject? Notes;
        public string? MinVersion;
    }

    // The site's own input rules for tickets.
    const int SubjectMin = 3, SubjectMax = 120, BodyMax = 5000;
    static readonly string[] Categories = ["bug", "idea", "question", "other"];

    HttpListener _listener = null!;
    readonly Thread _loop;
    readonly object _gate = new();
    readonly Dictionary<string, Acct> _accounts = [];
    readonly Dictionary<string, Acct> _tokens = [];
    readonly Dictionary<string, Device> _devices = [];
    readonly List<Ticket> _tickets = [];
    readonly Dictionary<string, Release> _releases = [];
    readonly List<JsonObject> _profiles = [];
    readonly Dictionary<string, byte[]> _files = [];
    long _nextTicket = 1, _nextMessage = 1;
    int _nextProfile = 1;

    public string Base { get; }
    /// <summary>The poll interval handed out, in seconds; a poll closer than this to the last one
    /// is told slow_down.</summary>
    public int Interval { get; set; } = 5;
    public int ExpiresIn { get; set; } = 600;

    public SiteStub()
    {
        // HttpListener needs a concrete port: take a free one from the OS, retry if it was taken
        // in between.
        for (int i = 0; ; i++)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Base = $"http://127.0.0.1:{port}";
            // A listener whose Start failed stays tied to that port, so each try takes a new one.
            _listener = new HttpListener();
            _listener.Prefixes.Add(Base + "/");
            try { _listener.Start(); break; }
            catch (HttpListenerException) when (i < 20) { _listener.Close(); }
        }
        _loop = new Thread(Serve) { IsBackground = true, Name = "site-stub" };
        _loop.Start();
    }

    public void Dispose() { try { _listener.Stop(); } catch (ObjectDisposedException) { } _listener.Close(); }

    // ------------------------------------------------------------ the test's own calls

    /// <summary>The account with this Steam id, made on first use.</summary>
    public Acct Account(string steamId, string name = "Player")
    {
        lock (_gate)
            return _accounts.TryGetValue(steamId, out var a) ? a
                : _accounts[steamId] = new Acct { SteamId = steamId, Name = name };
    }

    /// <summary>A token for the account, as a finished sign-in would give.</summary>
    public string Issue(Acct a)
    {
        lock (_gate)
        {
            var t = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
            _tokens[t] = a;
            return t;
        }
    }

    /// <summary>The player approves the device whose user code they typed on the site.</summary>
    public void Approve(string userCode, Acct a) { lock (_gate) ByUserCode(userCode).Approved = a; }

    public void Deny(string userCode) { lock (_gate) ByUserCode(userCode).Denied = true; }

    Device ByUserCode(string userCode) => _devices.Values.First(d => d.UserCode == userCode);

    /// <summary>Staff answer a ticket: it turns answered and unread for its owner.</summary>
    public void StaffReply(long ticketId, string body)
    {
        lock (_gate)
        {
            var t = _tickets.First(x => x.Id == ticketId);
            AddMessage(t, "staff", "BriteRia", body);
            t.Status = "answered";
            t.Unread = true;
        }
    }

    /// <summary>Serves bytes at a path on this site; returns the full URL.</summary>
    public string PutFile(string path, byte[] bytes)
    {
        lock (_gate) _files[path] = bytes;
        return Base + path;
    }

    /// <summary>Publishes a release of a channel: the asset is served from this site and its size
    /// and SHA-256 go in the manifest beside the signature the caller made.</summary>
    public void PublishRelease(string channel, string version, byte[] asset, string signature,
        JsonObject? notes = null, string? minVersion = null)
    {
        var url = PutFile($"/files/{channel}/{version}/BriteRiaClips.exe", asset);
        lock (_gate)
            _releases[channel] = new Release
            {
                Channel = channel, Version = version, Url = url, Size = asset.Length,
                Sha256 = Convert.ToHexStringLower(SHA256.HashData(asset)), Signature = signature,
                Notes = notes, MinVersion = minVersion,
            };
    }

    /// <summary>Deploys a detection profile as the team's PUT would; returns it with its id and
    /// version.</summary>
    public JsonObject DeployProfile(JsonObject profile) { lock (_gate) return StoreProfile(profile); }

    // ------------------------------------------------------------------ the server

    void Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = _listener.GetContext(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            try
            {
                var (status, body) = Handle(ctx.Request);
                Write(ctx.Response, status, body);
            }
            catch (Exception e)
            {
                try { Write(ctx.Response, 500, new JsonObject { ["error"] = e.Message }); } catch (Exception) { }
            }
        }
    }

    static void Write(HttpListenerResponse r, int status, object? body)
    {
        r.StatusCode = status;
        byte[] bytes = body switch
        {
            JsonNode j => Encoding.UTF8.GetBytes(j.ToJsonString()),
            byte[] b => b,
            _ => [],
        };
        r.ContentType = body is byte[] ? "application/octet-stream" : "application/json";
        r.ContentLength64 = bytes.Length;
        r.OutputStream.Write(bytes);
        r.Close();
    }

    static JsonObject Err(string error) => new() { ["error"] = error };

    (int, object?) Handle(HttpListenerRequest req)
    {
        var path = req.Url!.AbsolutePath;
        var method = req.HttpMethod;
        var text = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
        var body = text.Length > 0 ? JsonNode.Parse(text) as JsonObject : null;
        lock (_gate)
        {
            if (method == "GET" && _files.TryGetValue(path, out var file)) return (200, file);
            if (!path.StartsWith("/api/clips/")) return (404, Err("not found"));
            var route = path["/api/clips/".Length..].Split('/');

            // Calls without a token.
            switch (method, route)
            {
                case ("POST", ["device"]): return StartDevice();
                case ("POST", ["token"]): return PollToken((string?)body?["device_code"]);
                case ("GET", ["version"]): return Version(req.QueryString["channel"], req.QueryString["current"]);
            }

            var auth = req.Headers["Authorization"];
            var token = auth is not null && auth.StartsWith("Bearer ") ? auth["Bearer ".Length..] : null;
            if (token is null || !_tokens.TryGetValue(token, out var me)) return (401, Err("unauthenticated"));

            switch (method, route)
            {
                case ("POST", ["logout"]): _tokens.Remove(token); return (204, null);
                case ("GET", ["me"]): return (200, Me(me));
                case ("GET", ["support", "tickets"]):
                    return (200, new JsonObject
                    {
                        ["tickets"] = new JsonArray(_tickets.Where(t => t.Owner == me)
                            .OrderByDescending(t => t.Updated).Select(t => (JsonNode)TicketJson(t)).ToArray()),
                    });
                case ("POST", ["support", "tickets"]): return CreateTicket(me, body);
                case ("GET", ["support", "tickets", var id]):
                {
                    if (Own(me, id) is not { } t) return (404, Err("not found"));
                    t.Unread = false;
                    var j = TicketJson(t);
                    j["messages"] = new JsonArray(t.Messages.Select(m => m.DeepClone()).ToArray());
                    return (200, j);
                }
                case ("POST", ["support", "tickets", var id, "messages"]):
                {
                    if (Own(me, id) is not { } t) return (404, Err("not found"));
                    var b = ((string?)body?["body"])?.Trim() ?? "";
                    if (b.Length == 0 || b.Length > BodyMax) return Invalid("body", "length");
                    t.Status = "open";
                    return (201, AddMessage(t, "user", me.Name, b).DeepClone());
                }
                case ("GET", ["detection"]):
                    return Detection(int.TryParse(req.QueryString["height"], out var h) ? h : 0);
                case ("PUT", ["detection"]):
                {
                    if (!me.CanPublish) return (403, Err("forbidden"));
                    if (body is null || ((string?)body["name"])?.Trim() is not { Length: > 0 }) return Invalid("name", "required");
                    if (body["events"] is not JsonArray ev || !ev.Any(e => (string?)e?["key"] == "kill"))
                        return Invalid("events", "a kill event is required");
                    var p = StoreProfile(body);
                    return (200, new JsonObject { ["id"] = p["id"]!.DeepClone(), ["name"] = p["name"]!.DeepClone(), ["version"] = p["version"]!.DeepClone() });
                }
            }
            return (404, Err("not found"));
        }
    }

    static (int, object?) Invalid(string field, string why)
        => (422, new JsonObject { ["error"] = $"{field}: {why}", ["errors"] = new JsonObject { [field] = new JsonArray((JsonNode)why) } });

    (int, object?) StartDevice()
    {
        const string letters = "BCDFGHJKLMNPQRSTVWXZ";
        var user = new string(RandomNumberGenerator.GetItems<char>(letters, 8));
        user = user[..4] + "-" + user[4..];
        var d = new Device
        {
            Code = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(20)), UserCode = user,
            Expires = DateTime.UtcNow.AddSeconds(ExpiresIn),
        };
        _devices[d.Code] = d;
        return (200, new JsonObject
        {
            ["device_code"] = d.Code, ["user_code"] = user,
            ["verification_uri"] = Base + "/link",
            ["verification_uri_complete"] = Base + "/link?code=" + user,
            ["expires_in"] = ExpiresIn, ["interval"] = Interval,
        });
    }

    (int, object?) PollToken(string? code)
    {
        if (code is null || !_devices.TryGetValue(code, out var d)) return (400, Err("invalid_grant"));
        var now = DateTime.UtcNow;
        if (now > d.Expires) { _devices.Remove(code); return (400, Err("expired_token")); }
        if (d.Denied) { _devices.Remove(code); return (400, Err("access_denied")); }
        var last = d.LastPoll;
        d.LastPoll = now;
        if (last is { } l && now - l < TimeSpan.FromSeconds(Interval)) return (400, Err("slow_down"));
        if (d.Approved is not { } a) return (400, Err("authorization_pending"));
        // A device code gives one token only.
        _devices.Remove(code);
        var t = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
        _tokens[t] = a;
        return (200, new JsonObject { ["access_token"] = t, ["token_type"] = "Bearer", ["player"] = a.Player });
    }

    JsonObject Me(Acct me) => new()
    {
        ["player"] = me.Player,
        ["can_publish_detection"] = me.CanPublish,
        ["profile"] = me.Profile?.DeepClone(),
        ["watermark"] = me.Watermark?.DeepClone(),
        ["bradafen"] = me.Bradafen?.DeepClone(),
        ["latest_version"] = new JsonObject(_releases.Values.Select(r =>
            new KeyValuePair<string, JsonNode?>(r.Channel, r.Version))),
        ["support"] = new JsonObject { ["unread"] = _tickets.Count(t => t.Owner == me && t.Unread) },
    };

    Ticket? Own(Acct me, string id)
        => long.TryParse(id, out var n) ? _tickets.FirstOrDefault(t => t.Id == n && t.Owner == me) : null;

    (int, object?) CreateTicket(Acct me, JsonObject? body)
    {
        var category = (string?)body?["category"] ?? "";
        var subject = ((string?)body?["subject"])?.Trim() ?? "";
        var text = ((string?)body?["body"])?.Trim() ?? "";
        if (!Categories.Contains(category)) return Invalid("category", "unknown");
        if (subject.Length < SubjectMin || subject.Length > SubjectMax) return Invalid("subject", "length");
        if (text.Length == 0 || text.Length > BodyMax) return Invalid("body", "length");
        var now = DateTimeOffset.UtcNow;
        var t = new Ticket { Id = _nextTicket++, Owner = me, Category = category, Subject = subject, Created = now, Updated = now };
        _tickets.Add(t);
        AddMessage(t, "user", me.Name, text);
        return (201, TicketJson(t));
    }

    JsonObject AddMessage(Ticket t, string from, string author, string body)
    {
        var now = DateTimeOffset.UtcNow;
        var m = new JsonObject
        {
            ["id"] = _nextMessage++, ["from"] = from, ["author"] = author, ["body"] = body,
            ["created_at"] = now.ToString("O"),
        };
        t.Messages.Add(m);
        t.Updated = now;
        return m;
    }

    static JsonObject TicketJson(Ticket t) => new()
    {
        ["id"] = t.Id, ["category"] = t.Category, ["subject"] = t.Subject, ["status"] = t.Status,
        ["unread"] = t.Unread, ["created_at"] = t.Created.ToString("O"), ["updated_at"] = t.Updated.ToString("O"),
        ["last_message"] = (string?)t.Messages.LastOrDefault()?["body"] ?? "",
    };

    (int, object?) Version(string? channel, string? current)
    {
        // No release of the channel, or none newer than the caller's: nothing to say.
        if (channel is null || !_releases.TryGetValue(channel, out var r)
            || System.Version.TryParse(current, out var cur) && System.Version.Parse(r.Version) <= cur)
            return (204, null);
        return (200, new JsonObject
        {
            ["channel"] = r.Channel, ["version"] = r.Version, ["url"] = r.Url, ["size"] = r.Size,
            ["sha256"] = r.Sha256, ["signature"] = r.Signature, ["notes"] = r.Notes?.DeepClone(),
            ["min_version"] = r.MinVersion,
        });
    }

    /// <summary>A profile whose height range holds the capture height, else the default one.</summary>
    (int, object?) Detection(int height)
    {
        bool Fits(JsonObject p) => (p["min_height"] is null || (int)p["min_height"]! <= height)
                                   && (p["max_height"] is null || (int)p["max_height"]! >= height);
        var hit = _profiles.FirstOrDefault(p => (p["min_height"] is not null || p["max_height"] is not null) && Fits(p))
                  ?? _profiles.FirstOrDefault(p => (bool?)p["is_default"] == true);
        return hit is null ? (404, Err("no profile for this resolution")) : (200, hit.DeepClone());
    }

    /// <summary>A profile with a known id replaces that one at the next version; any other is new.
    /// Only one profile is the default.</summary>
    JsonObject StoreProfile(JsonObject body)
    {
        var p = (JsonObject)body.DeepClone();
        var old = (int?)p["id"] is { } id ? _profiles.FirstOrDefault(x => (int)x["id"]! == id) : null;
        p["id"] = old is null ? _nextProfile++ : (int)old["id"]!;
        p["version"] = old is null ? 1 : (int)old["version"]! + 1;
        if (old is not null) _profiles.Remove(old);
        if ((bool?)p["is_default"] == true)
            foreach (var x in _profiles) x["is_default"] = false;
        _profiles.Add(p);
        return p;
    }
}
