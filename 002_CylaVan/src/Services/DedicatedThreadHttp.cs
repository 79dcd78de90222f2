namespace CylaVan.Services;

/// <summary>
/// Runs a blocking piece of work (a synchronous HTTP send) on its own background thread, so it
/// neither holds a thread-pool thread nor depends on the caller's synchronization context.
/// </summary>
public static class DedicatedThreadHttp
{
    /// <summary>The task completes with the work's result, or faults with its exception.</summary>
    public static Task<T> RunAsync<T>(Func<T> work, string threadName)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { tcs.SetResult(work()); }
            catch (Exception ex) { tcs.SetException(ex); }
        })
        {
            IsBackground = true,
            Name = threadName,
        };
        thread.Start();
        return tcs.Task;
    }
}
