namespace BriteRia.Clips.Core;

public sealed partial class Finisher
{
    /// <summary>
    /// Finishes one pending clip through <see cref="ClipTools.Finish"/> and records it. False when
    /// it failed or was cancelled; a failure is put off with a back-off, and a clip whose encode
    /// keeps failing is recorded as finished with nothing done, so it stops being pending.
    /// </summary>
    private bool Run(Library lib, Clip c, bool lowPriority, CancellationToken ct)
    {
        lock (_gate) _working[c.Id] = 0;
        Changed?.Invoke();
        try
        {
            ClipTools.Made? made;
            try { made = ClipTools.Finish(_s, c.Path, lowPriority, ct, Progress(c), marked: c.Watermarked); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The file is held elsewhere: not the encoder's fault, so it is retried without a limit.
                if (!ct.IsCancellationRequested) Failed(c, false, ex.Message);
                return false;
            }
            if (made is { } m)
            {
                lib.MarkFinished(_s, c, m);
                Finished?.Invoke(c);
                return true;
            }
            // A cancelled run is no failure of the clip's.
            if (!ct.IsCancellationRequested && !Failed(c, true, "encode failed"))
                lib.MarkFinished(_s, c, default);
            return false;
        }
        finally
        {
            lock (_gate) _working.Remove(c.Id);
            Changed?.Invoke();
        }
    }
}
