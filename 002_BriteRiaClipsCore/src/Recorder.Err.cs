namespace BriteRia.Clips.Core;

public sealed partial class Recorder
{
    // Placeholder until its issue is done.
    private void ReadErr() => throw new NotImplementedException();
}
