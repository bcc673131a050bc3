namespace BriteRia.Clips.Core;

public sealed partial class FfPlayer
{
    // Placeholder until its issue is done.
    private bool DoSeek() => throw new NotImplementedException();
}
