using System.Runtime;

namespace BriteRia.Clips.Core;

/// <summary>
/// Background-work plumbing.
/// </summary>
public static class Bg
{
    /// <summary>
    /// One compacting collect including the large object heap, then logs
    /// the working set before and after.
    /// </summary>
    public static void ReleaseMemory()
    {
        long before = Environment.WorkingSet;
        // CompactOnce resets itself after the next blocking full collection, so it is set just
        // before the collect that should compact the large object heap.
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        // Blocking and compacting on generation 2, so buffers freed after recording are actually
        // returned before the "after" figure is read.
        GC.Collect(2, GCCollectionMode.Aggressive, true, true);
        GC.WaitForPendingFinalizers();
        // Integer division, so both figures are whole MB, rounded down.
        Log.Info($"memory after recording: {before / (1024 * 1024)} → {Environment.WorkingSet / (1024 * 1024)} MB");
    }

    /// <summary>
    /// Changed only through Interlocked; each open Work scope adds one.
    /// </summary>
    static int _work;

    /// <summary>Whether anything is still compressing or encoding.</summary>
    public static bool Busy => Volatile.Read(ref _work) > 0 || Ff.Working;

    /// <summary>Raised when a background thread body is killed by an
    /// exception. Bg.Guard already logs it; the thread name tells
    /// listeners which thread actually died.</summary>
    public static event Action<string, Exception>? Failed;

    /// <summary>Marks background work as running until the returned
    /// scope is disposed. Disposing more than once decrements only
    /// once.</summary>
    public static IDisposable Work()
    {
        System.Threading.Interlocked.Increment(ref _work);
        return new WorkScope();
    }

    private sealed class WorkScope: IDisposable
    {
        private int _done;
        public void Dispose()
        {
            // Exchange lets only the first Dispose through, so the counter can't drop below the
            // number of open scopes.
            if (System.Threading.Interlocked.Exchange(ref _done, 1) == 0)
                System.Threading.Interlocked.Decrement(ref _work);
        }
    }

    /// <summary>
    /// Wraps a background-thread body so an unexpected exception gets
    /// logged instead of silently killing the thread.
    /// </summary>
    public static ThreadStart Guard(Action body) => () =>
    {
        try { body(); }
        catch (Exception ex)
        {
            // An unnamed thread is reported as "worker".
            var name = System.Threading.Thread.CurrentThread.Name ?? "worker";
            Log.Error("uncaught in " + name, ex);
            // Surface it; a handler throw mustn't un-raise the original.
            try { Failed?.Invoke(name, ex); } catch { }
        }
    };
}
