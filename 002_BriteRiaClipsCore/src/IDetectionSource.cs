using OpenCvSharp;

namespace BriteRia.Clips.Core;

/// <summary>Where detection asks which profile applies: one set per video, read once.</summary>
public interface IDetectionSource
{
    /// <summary>
    /// Called with the video's frame width and height in pixels. Null when there is none;
    /// <see cref="LastError"/> then says why.
    /// </summary>
    DetectionProfile? Get(int width, int height);
    string LastError { get; }
}
