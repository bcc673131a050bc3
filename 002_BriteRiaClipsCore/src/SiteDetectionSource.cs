namespace BriteRia.Clips.Core;

/// Detection profiles fetched from the site for the signed-in account, cached per capture height.
public sealed class SiteDetectionSource(SiteApi api, Account account) : IDetectionSource
{
    public string LastError { get; private set; } = "";

    /// How long a fetched profile counts as current before it is asked for again.
    private static readonly TimeSpan MaxAge = TimeSpan.FromHours(6);

    private readonly Dictionary<int, (DetectionProfile Profile, DateTime FetchedUtc)> _byHeight = [];
    private readonly object _gate = new();

    public DetectionProfile? Get(int width, int height)
    {
        DetectionProfile? had;
        // Reads and decides under the lock, but the request below runs outside it, so two callers
        // for one height can both fetch and the last result stored wins.
        lock (_gate)
        {
            if (_byHeight.TryGetValue(height, out var c) && DateTime.UtcNow - c.FetchedUtc < MaxAge)
                return c.Profile;                                   // still current — no request, even with no sign-in
            had = _byHeight.TryGetValue(height, out c) ? c.Profile : null;      // kept against a failed refresh
        }
        // Not cached, or older than MaxAge.
        var token = account.Token;
        if (token is null) { LastError = Loc.T("error.sign_in_needed"); return null; }
        var (got, signedOut, error, _) = api.Detection(token, width, height);

        lock (_gate)
        {
            if (got is not null)
            {
                // The same profile at the same version, already held for another height, is shared;
                // the fresh copy's templates are released.
                var have = _byHeight.Values
                    .Select(v => v.Profile)
                    .FirstOrDefault(x => x.Id == got.Id && x.Version == got.Version);
                if (have is not null)
                {
                    // The fresh copy is disposed only when it is a different object, so templates
                    // the cache still serves are never released.
                    if (!ReferenceEquals(have, got))
                        foreach (var template in got.Events.SelectMany(ev => ev.Templates))
                            template.Dispose();
                    got = have;
                }
                // Compared by reference against this height's earlier profile, so the log line
                // below appears only when a different object is stored.
                var changed = !ReferenceEquals(had, got);
                _byHeight[height] = (got, DateTime.UtcNow);
                KillFeed.Use(got.KillFeed);
                LastError = "";
                if (changed)
                    Log.Info($"detection profile \"{got.Name}\" v{got.Version} for {width}×{height}: events " +
                       string.Join(", ", got.Events.Select(ev => ev.Key)) +
                       (got.Unsupported.Any() ? " (this version acts on kill and death only)" : ""));
                return got;
            }
            // The site ended the session for the token still in use: what is held came from it.
            if (signedOut && account.Token == token) { _byHeight.Clear(); had = null; }
            LastError = error;
            if (had is not null)
            {
                Log.Warn($"detection profile refresh failed ({error}); keeping v{had.Version}");
                // For example, with a 6 h MaxAge this records the fetch as 5 h 50 min ago, so the
                // age check at the top fails again 10 minutes from now.
                _byHeight[height] = (had, DateTime.UtcNow - MaxAge + TimeSpan.FromMinutes(10));   // stale again in 10 minutes; cache keeps serving meanwhile
                return had;
            }
        }
        // Runs outside the lock, only when nothing is returned, and passes the token the failed
        // request used.
        if (signedOut) account.SignedOutBySite(token);
        return null;
    }

    /// <summary>
    /// Also drops the kill-feed construct in use.
    /// </summary>
    public void Clear()
    {
        lock (_gate) _byHeight.Clear();
        KillFeed.Use(null);
    }
}
