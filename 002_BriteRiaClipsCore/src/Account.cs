using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BriteRia.Clips.Core;

/// <summary>
/// Sign-in to the site: a site bearer token, and the Roblox identity that goes with
/// it. Either can be revoked or expire — `SignedOutBySite` is called when the site rejects
/// the token, and the caller re-authenticates.
/// Persisted DPAPI-encrypted for the current Windows user.
/// </summary>
public sealed class Account {
    /// <summary>Fires when we notice the session is gone.</summary>
    public event Action? SignedOut;

    /// <summary>
    /// Both Protect and Unprotect use this. Changing it makes existing files unreadable, and Load
    /// then treats the user as signed out.
    /// </summary>
    private static readonly byte[] Entropy = "BriteRia Clips account v1"u8.ToArray();
    private static string FilePath => Path.Combine(Paths.AppDir, "account.dat");
    private readonly object _gate = new();

    public string? Token { get; private set; }
    public Player? Player { get; private set; }
    public bool CanPublish { get; set; }
    public PlayerProfile? Profile { get; set; }
    public BradafenLink? Bradafen { get; set; }
    public int? SupportUnread { get; set; }
    public bool SignedIn => Token is not null;

    /// <summary>Restores the saved session. A bad file just means signed out.</summary>
    public static Account Load() {
        Account a = new();
        try {
            if (File.Exists(FilePath)) {
                JsonNode j = JsonNode.Parse(
                    ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser))!;
                a.Token = (string?)j["token"];
                a.Player = j["player"]?.Deserialize<Player>();
            }
        } catch (Exception e) when (e is CryptographicException or JsonException or IOException) {
            Log.Warn("account file unreadable, sign-in needed: " + e.Message);
        }
        return a;
    }

    /// <summary>Finishes a sign-in.</summary>
    public void SignIn(string token, Player player) {
        lock (_gate) { Token = token; Player = player; Save(); }
    }

    /// <summary>Applies a freshly verified identity and persists it.</summary>
    public void UpdatePlayer(Player player) {
        lock (_gate) { Player = player; Save(); }
    }

    /// <summary>
    /// The site rejected this token (sign-out, or expiry). `token` is what
    /// we just sent, so a stale 401 from before a re-login can't sign us out.
    /// </summary>
    public void SignedOutBySite(string token) {
        // Only the comparison is locked. SignOut checks the same token again under the lock, so a
        // session from a re-login in between is left alone.
        lock (_gate) if (Token != token) return;
        Log.Warn("BriteRia token rejected (revoked?) — sign-in needed");
        SignOut(token);
    }

    public void SignOut(string? only = null) {
        lock (_gate) {
            // With no token given, any session ends; with one, only that session ends. If already
            // signed out, nothing changes and no event fires.
            if (Token is null || only is not null && Token != only) return;
            Token = null; Player = null; CanPublish = false; Profile = null; Bradafen = null; SupportUnread = null;
            try { File.Delete(FilePath); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Warn(e.Message); }
        }
        // Raised outside the lock, and only after a session was actually cleared.
        SignedOut?.Invoke();
    }

    private void Save() {
        // Only the token and player are stored. Publish rights, profile, link and unread count
        // start empty after a restart.
        JsonObject j = new() { ["token"] = Token, ["player"] = Player is null ? null : JsonSerializer.SerializeToNode(Player) };
        try {
            byte[] blob = ProtectedData.Protect(Encoding.UTF8.GetBytes(j.ToJsonString()), Entropy,
                DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Paths.AppDir);
            // If the write fails, the session stays signed in for this run only.
            File.WriteAllBytes(FilePath, blob);
        } catch (Exception e) when (e is CryptographicException or IOException or UnauthorizedAccessException) {
            Log.Warn("account file not saved: " + e.Message);
        }
    }
}
