namespace BriteRia.Clips.Core;

/// <summary>The editor's preview sound: the clip's picked audio tracks summed and played.</summary>
public sealed class PreviewMix : IDisposable
{
    // Placeholder until its issue is done.
    public static PreviewMix? Load(Settings s, string path, List<string> tracks, bool native) => throw new NotImplementedException();
    public double Delay => throw new NotImplementedException();
    public double Time => throw new NotImplementedException();
    public bool Open() => throw new NotImplementedException();
    public void Set(AudioPick? pick) => throw new NotImplementedException();
    public void Play(double t) => throw new NotImplementedException();
    public void Seek(double t) => throw new NotImplementedException();
    public void Stop() => throw new NotImplementedException();
    public void Dispose() { }
}
