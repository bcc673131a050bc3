namespace BriteRia.Clips.Core;

public sealed partial class Finisher
{
    // Placeholder until its issue is done.
    private bool Run(Library lib, Clip c, bool lowPriority, CancellationToken ct) => throw new NotImplementedException();
}
