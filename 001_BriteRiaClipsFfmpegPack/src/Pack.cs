using System.IO;

namespace BriteRia.Clips.FfmpegPack;

/// <summary>
/// Static accessor for the bundled FFmpeg build, embedded as a managed resource.
/// </summary>
public static class Pack
{
    /// <summary>
    /// Returns null unless a resource is named exactly ffmpeg.zip; caller disposes.
    /// </summary>
    public static Stream Open() => typeof(Pack).Assembly.GetManifestResourceStream("ffmpeg.zip");
}
