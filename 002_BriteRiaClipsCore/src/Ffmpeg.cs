using System.IO.Compression;

namespace BriteRia.Clips.Core;

public sealed record RunResult(int ExitCode, byte[] Stdout, string Stderr);

/// <summary>
/// AudioTitles may be null; read Audio instead, which never is.
/// </summary>
public sealed record ProbeInfo(double Duration, int Width, int Height,
    bool HasAudio, string ColorSpace = "", List<string>? AudioTitles = null)
{
    /// <summary>The audio titles, or an empty list when none were given.</summary>
    public List<string> Audio => AudioTitles ?? [];
}
