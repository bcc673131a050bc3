namespace BriteRia.Clips.Core;

public sealed partial class AudioTrack
{
    // Placeholder until its issue is done.
    private void Writer() => throw new NotImplementedException();
    public void Stop() => throw new NotImplementedException();
}
