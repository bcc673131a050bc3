namespace BriteRia.Clips.Core;

/// Settings-defined detection recipe as the detection profile, for runs
/// that do not take their profile from the site.
public sealed class LocalDetectionSource(Settings s) : IDetectionSource
{
    public string LastError { get; private set; } = "";

    /// <summary>
    /// Only I/O, access and bad-template errors become null with LastError set; any other exception
    /// propagates.
    /// </summary>
    public DetectionProfile? Get(int width, int height)
    {
        try
        {
            LastError = "";
            var profile = DetectionProfile.FromSettings(s);
            // The profile's kill-feed spec is applied before the profile is handed out.
            KillFeed.Use(profile.KillFeed);
            return profile;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            LastError = e.Message;
            Log.Warn("local detection profile: " + e.Message);
            return null;
        }
    }
}
