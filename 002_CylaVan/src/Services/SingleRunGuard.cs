namespace CylaVan.Services;

/// <summary>
/// Lets one piece of async work run at a time: a call made while another is running returns false
/// at once instead of waiting or running it twice.
/// </summary>
public sealed class SingleRunGuard
{
    private int _running;

    /// <summary>Runs the work unless a run is already under way; true when this call ran it.</summary>
    public async Task<bool> TryRunAsync(Func<Task> work)
    {
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return false;
        try
        {
            await work();
            return true;
        }
        finally
        {
            Interlocked.Exchange(ref _running, 0);
        }
    }
}
