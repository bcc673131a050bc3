/*
 * Runs SiteApi, Account, SiteMark, MarkDesign, Updater and SiteDetectionSource against a SiteStub
 * served at its own base address. xUnit builds the class anew for each test, so every test gets a
 * fresh stub and a client bound to it, and Dispose shuts the stub down afterwards. Each test first
 * sets server state through stub helpers such as Account, Issue, Approve, StaffReply,
 * PublishRelease and DeployProfile, then reads it back through the client. The tests check both
 * results and the fixed states that failures map to.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using BriteRia.Clips.Core;
using BriteRia.Clips.Stubs;
using OpenCvSharp;
using Xunit;

namespace BriteRia.Clips.Tests;

/// <summary>The online jobs through SiteApi, Support and Updater against the site stand-in.</summary>
public sealed class SiteTests : IDisposable
{
    readonly SiteStub _site = new();
    readonly SiteApi _api;

    /// <summary>
    /// Every call the tests make through _api goes to this test's stub.
    /// </summary>
    public SiteTests() => _api = new SiteApi(_site.Base);

    public void Dispose() => _site.Dispose();

    /// <summary>
    /// Encodes a solid four-channel w×h image; its size matters where it is read back, as with the
    /// 24×12 detection template.
    /// </summary>
    static byte[] Png(int w, int h)
    {
        using var m = new Mat(h, w, MatType.CV_8UC4, new Scalar(40, 80, 120, 255));
        Cv2.ImEncode(".png", m, out var png);
        return png;
    }

    [Fact]
    public void DeviceSignIn_PendingSlowDownApproved_AndDenied()
    {
        // 2 s, so a busy test host can't make the two quick polls look spaced out.
        _site.Interval = 2;
        var (code, err) = _api.StartDevice();
        Assert.Equal("", err);
        Assert.Equal(2, code!.Interval);
        // Two polls in quick succession: the first is Pending, and the second comes inside the 2 s
        // interval, so the stub answers SlowDown.
        Assert.Equal(PollState.Pending, _api.PollToken(code.Code).state);
        Assert.Equal(PollState.SlowDown, _api.PollToken(code.Code).state);
        _site.Approve(code.UserCode, _site.Account("76561", "Ria"));
        // Waits out the 2 s interval so the next poll is answered with the approval rather than
        // another SlowDown.
        Thread.Sleep(2100);
        var (state, token, player) = _api.PollToken(code.Code);
        Assert.Equal(PollState.Approved, state);
        Assert.Equal(new Player("76561", "Ria", ""), player);
        Assert.Equal(player, _api.Me(token!).player);
        // The code is spent: polling it again is neither pending nor a second token.
        Assert.Equal(PollState.Failed, _api.PollToken(code.Code).state);

        // A second device code, this time denied, to check that a refusal reads as Denied and not
        // as Failed.
        var (other, _) = _api.StartDevice();
        _site.Deny(other!.UserCode);
        Assert.Equal(PollState.Denied, _api.PollToken(other.Code).state);
    }

    [Fact]
    public void Me_CarriesProfileLinkAndWatermark_WhoseLogoIsFetchedAndVerified()
    {
        var logo = Png(32, 16);
        // The lowercase hex SHA-256 is sent as logo_sha256, so SiteMark.Apply can check the bytes
        // it fetches against it.
        var sha = Convert.ToHexStringLower(SHA256.HashData(logo));
        var a = _site.Account("76562", "Ria");
        a.Profile = new JsonObject { ["url"] = "https://p/ria", ["wardog_level"] = 12, ["rank"] = new JsonObject { ["name"] = "Major" } };
        a.Bradafen = new JsonObject { ["state"] = "disconnected", ["hidden"] = false, ["since"] = "2025-03-01T10:00:00Z", ["link_url"] = "https://b/link" };
        a.Watermark = new JsonObject
        {
            ["version"] = 4, ["logo"] = _site.PutFile("/files/logo.png", logo), ["logo_sha256"] = sha,
            ["text"] = "{nick} · {site}", ["text_color"] = "#336699", ["anchor"] = "bottom-left", ["height"] = 0.05,
            ["lines"] = new JsonArray(new JsonObject { ["text"] = "{nick}", ["size"] = 0.3, ["weight"] = "bold", ["color"] = "#80FFFFFF" }),
        };
        var me = _api.Me(_site.Issue(a));

        Assert.Equal(("https://p/ria", 12, "Major"), (me.profile!.Url, me.profile.WardogLevel, me.profile.RankName));
        // The "since" text is parsed into a UTC DateTimeOffset; fields the JSON leaves out come
        // back null.
        Assert.Equal(new BradafenLink("disconnected", false, null, new DateTimeOffset(2025, 3, 1, 10, 0, 0, TimeSpan.Zero), "https://b/link", null), me.bradafen);
        Assert.Equal("https://b/link", me.bradafen!.ReconnectTarget);
        var d = MarkDesign.Parse(me.watermark)!;
        // "#336699" has no alpha, so it reads as 0xFF336699 with full opacity. No logo position is
        // given, so it comes out as "left" for the bottom-left anchor.
        Assert.Equal((4, 0xFF336699u, "bottom-left", "left", 0.05), (d.Version, d.TextColor, d.Anchor, d.LogoPosition, d.Height));
        // An eight-digit colour keeps its own alpha: "#80FFFFFF" becomes 0x80FFFFFF.
        Assert.Equal([new MarkLine("{nick}", 0.3, "bold", 0x80FFFFFF)], d.Lines!.Items!);
        // Parsing a deep copy gives an equal design, so MarkDesign and its lines compare by value.
        Assert.Equal(d, MarkDesign.Parse(me.watermark!.DeepClone()));

        // SiteMark holds static state; the finally below clears the account so later tests start
        // without it.
        SiteMark.SetAccount(me.player!.SteamId, me.player.Name);
        try
        {
            // Apply fetches the logo through _api and checks it against the hash; Current then
            // holds the design, the local logo path and the nick.
            Assert.True(SiteMark.Apply(me.watermark, _api, me.player.SteamId));
            var (design, logoPath, nick) = SiteMark.Current!.Value;
            Assert.Equal((d, "Ria"), (design, nick));
            Assert.Equal(logo, File.ReadAllBytes(logoPath!));
        }
        finally { SiteMark.SetAccount(null, null); }
    }

    [Fact]
    public void MarkDesign_Malformed_IsNull()
    {
        // The smallest design that parses, a version and a text; each case below breaks it in
        // exactly one key.
        var ok = new JsonObject { ["version"] = 1, ["text"] = "x" };
        Assert.NotNull(MarkDesign.Parse(ok));
        // Each pair on its own must make Parse fail: a null or fractional version, this logo
        // value, an unknown anchor, a line without a size, and one line more than MaxLines.
        foreach (var (key, value) in new (string, JsonNode?)[] {
            ("version", null), ("version", 1.5), ("logo", "https://l/x.png"), ("anchor", "middle"),
            ("lines", new JsonArray(new JsonObject { ["text"] = "a" })),
            ("lines", new JsonArray(Enumerable.Range(0, MarkDesign.MaxLines + 1).Select(_ => (JsonNode)new JsonObject { ["size"] = 0.2 }).ToArray())) })
        {
            // Each case works on a deep copy, so one case's change never carries over into the
            // next.
            var bad = (JsonObject)ok.DeepClone();
            bad[key] = value;
            Assert.Null(MarkDesign.Parse(bad));
        }
        // A node that is not an object is refused as well.
        Assert.Null(MarkDesign.Parse(JsonValue.Create("x")));
    }

    [Fact]
    public void Support_CreateListThreadReply()
    {
        var token = _site.Issue(_site.Account("76563", "Ria"));
        // A two-character subject is refused as Invalid, while the longer subject in the next call
        // is accepted.
        Assert.Equal(SupportResult.Invalid, _api.CreateTicket(token, SupportTicket.Bug, "ab", "It crashes", "", null).result);

        var (r, t) = _api.CreateTicket(token, SupportTicket.Bug, "Crash on export", "It crashes", "log tail", new JsonObject { ["os"] = "Windows 11" });
        Assert.Equal(SupportResult.Ok, r);
        Assert.Equal((SupportTicket.Bug, "Crash on export", SupportTicket.Open, "It crashes"), (t!.Category, t.Subject, t.Status, t.LastMessage));
        // The staff reply turns the ticket to Answered and unread, which the list and Me's news
        // count both show.
        _site.StaffReply(t.Id, "Fixed in the next build");

        var (lr, list) = _api.SupportTickets(token);
        var listed = Assert.Single(list);
        Assert.Equal((SupportResult.Ok, t.Id, SupportTicket.Answered, true, "Fixed in the next build"),
            (lr, listed.Id, listed.Status, listed.Unread, listed.LastMessage));
        Assert.Equal(1, _api.Me(token).news.unread);

        var (tr, thread, msgs) = _api.SupportThread(token, t.Id);
        Assert.Equal((SupportResult.Ok, t.Id, "Crash on export"), (tr, thread!.Id, thread.Subject));
        Assert.Equal([(false, "Ria", "It crashes"), (true, "BriteRia", "Fixed in the next build")],
            msgs.Select(m => (m.FromStaff, m.Author, m.Body)));
        // Opening the thread marks the staff reply read, so the unread count drops back to zero.
        Assert.Equal(0, _api.Me(token).news.unread);

        var (rr, m) = _api.ReplyTicket(token, t.Id, "Thanks");
        Assert.Equal((SupportResult.Ok, false, "Thanks"), (rr, m!.FromStaff, m.Body));
        // Three messages now: the first post, the staff reply and this reply.
        Assert.Equal(3, _api.SupportThread(token, t.Id).messages.Count);
        // A ticket id the stub never issued reads as NotFound.
        Assert.Equal(SupportResult.NotFound, _api.SupportThread(token, t.Id + 100).result);
    }

    /// <summary>
    /// Signs the UTF-8 bytes of Updater.SignedLine, made from channel, version, asset length and
    /// lowercase hex SHA-256, with SHA-256 in DER form, which is the form Updater.Verify checks
    /// against the public key.
    /// </summary>
    static string Sign(ECDsa key, string channel, string version, byte[] asset)
        => Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(Updater.SignedLine(channel, version,
            asset.Length, Convert.ToHexStringLower(SHA256.HashData(asset)))), HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence));

    [Fact]
    public void Update_NoRelease_ThenSignedReleaseDownloadedAndInstalled_BadSignatureRefused()
    {
        // With nothing published on the channel, there is no release to offer.
        Assert.Null(_api.LatestRelease(Updater.Channel));

        // A fresh P-256 key per run; its public key is passed to Verify and Apply directly.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pub = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        var ch = Updater.Channel;
        // One minor version above the running build, so the release counts as newer.
        var v1 = $"{Updater.Current.Major}.{Updater.Current.Minor + 1}.0";
        var asset = RandomNumberGenerator.GetBytes(150_000);
        _site.PublishRelease(ch, v1, asset, Sign(key, ch, v1, asset), new JsonObject { ["en"] = "Faster export" });

        // Me's news reports the newest published version.
        Assert.Equal(new Version(v1), _api.Me(_site.Issue(_site.Account("76564"))).news.latest);
        var u = _api.LatestRelease(ch)!;
        Assert.Equal((v1, asset.LongLength, "Faster export"), (u.Version, u.Size, u.NotesFor("en")));
        Assert.True(Updater.Verify(u.Channel, u.Version, u.Size, u.Sha256, u.Signature, pub));
        // Not signed by the embedded release key: the app itself takes it as no update.
        Assert.Null(Updater.Acceptable(u));

        double last = 0;
        // Download reports progress as a fraction; the last report is 1.0 once all bytes are in.
        var exe = Updater.Download(_api, u, p => last = p)!;
        Assert.Equal(1.0, last);
        Assert.Equal(asset, File.ReadAllBytes(exe));
        var target = Path.Combine(TestEnv.Dir("install"), "BriteRiaClips.exe");
        // Placeholder bytes, so the check below proves Apply replaced the target with the asset.
        File.WriteAllBytes(target, [1, 2, 3]);
        Assert.True(Updater.Apply((u.Version, exe), target, pub, ch));
        Assert.Equal(asset, File.ReadAllBytes(target));

        // A release whose signature is over another line is refused at install.
        var v2 = $"{Updater.Current.Major}.{Updater.Current.Minor + 2}.0";
        var asset2 = RandomNumberGenerator.GetBytes(1000);
        // The signature covers v1 and another asset's hash, so it matches neither the version nor
        // the bytes published.
        _site.PublishRelease(ch, v2, asset2, Sign(key, ch, v1, asset2));
        var bad = _api.LatestRelease(ch)!;
        Assert.False(Updater.Verify(bad.Channel, bad.Version, bad.Size, bad.Sha256, bad.Signature, pub));
        Assert.False(Updater.Apply((bad.Version, Updater.Download(_api, bad, _ => { })!), target, pub, ch));
        // The refused install leaves the earlier asset in place.
        Assert.Equal(asset, File.ReadAllBytes(target));
    }

    [Fact]
    public void Detection_ProfileFetchedForTheCaptureHeight()
    {
        var token = _site.Issue(_site.Account("76565"));
        // Nothing deployed yet, so no profile exists for 1440 lines.
        Assert.True(_api.Detection(token, 2560, 1440).noProfile);

        // The profile covers capture heights 1200 to 1600.
        _site.DeployProfile(new JsonObject
        {
            ["name"] = "1440p", ["min_height"] = 1200, ["max_height"] = 1600, ["template_ref_height"] = 1440,
            ["events"] = new JsonArray(new JsonObject
            {
                ["key"] = "kill", ["name"] = "Kill", ["roi"] = new JsonArray(0.4, 0.1, 0.2, 0.05),
                ["templates"] = new JsonArray(new JsonObject { ["name"] = "k", ["png"] = Convert.ToBase64String(Png(24, 12)) }),
            }),
        });
        var (p, unauthorized, error, none) = _api.Detection(token, 2560, 1440);
        Assert.Equal((false, "", false), (unauthorized, error, none));
        Assert.Equal(("1440p", 1, 1, "site", 1200), (p!.Name, p.Id, p.Version, p.Source, p.MinHeight));
        var kill = Assert.Single(p.Events);
        // Threshold 0.86 and two confirm frames are not in the JSON, so they come from the
        // client's defaults; the template size is read from the decoded PNG.
        Assert.Equal(("kill", 0.86, 2, 24, 12), (kill.Key, kill.Threshold, kill.ConfirmFrames, kill.Templates[0].Width, kill.Templates[0].Height));
        // A height of 720 falls outside 1200..1600, so there is no profile for it.
        Assert.True(_api.Detection(token, 1280, 720).noProfile);
    }

    [Fact]
    public void Logout_RevokesTheToken_AndEveryJobThenReadsSignedOut()
    {
        var token = _site.Issue(_site.Account("76566"));
        Assert.False(_api.Me(token).unauthorized);
        _api.Logout(token);
        var me = _api.Me(token);
        Assert.Equal((true, (Player?)null), (me.unauthorized, me.player));
        // After logout, each job reports being signed out in its own form: a flag for Detection
        // and SignedOut for the support calls.
        Assert.True(_api.Detection(token, 1920, 1080).unauthorized);
        Assert.Equal(SupportResult.SignedOut, _api.SupportTickets(token).result);
        Assert.Equal(SupportResult.SignedOut, _api.CreateTicket(token, "bug", "Subject", "Body", "", null).result);
    }

    [Fact]
    public void A401ForTheDetectionProfile_SignsTheSavedAccountOut()
    {
        var token = _site.Issue(_site.Account("76567"));
        var player = _api.Me(token).player!;
        // SignIn saves the token and player, which Account.Load reads back.
        new Account().SignIn(token, player);
        var account = Account.Load();
        Assert.Equal((token, player), (account.Token, account.Player));
        bool signedOut = false;
        account.SignedOut += () => signedOut = true;
        _api.Logout(token);

        // The revoked token draws a 401, so Get returns null, raises SignedOut and clears the
        // saved account.
        Assert.Null(new SiteDetectionSource(_api, account).Get(1920, 1080));
        Assert.True(signedOut);
        Assert.False(Account.Load().SignedIn);
    }
}
