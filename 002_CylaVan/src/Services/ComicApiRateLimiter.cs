namespace CylaVan.Services;

/// <summary>
/// Spaces out requests to the comic APIs. Metron allows 20 requests a minute, so by default each
/// Metron request waits until at least 3 s have passed since the previous one. One instance is
/// shared by every client that talks to the same service.
/// </summary>
public sealed class ComicApiRateLimiter
{
    private readonly TimeSpan _metronInterval;
    private readonly SemaphoreSlim _metronGate = new(1, 1);
    private DateTime _lastMetronUtc = DateTime.MinValue;

    public ComicApiRateLimiter(TimeSpan? metronInterval = null)
    {
        _metronInterval = metronInterval ?? TimeSpan.FromSeconds(3);
    }

    /// <summary>Waits for this caller's Metron slot; callers queue in arrival order.</summary>
    public async Task WaitForMetronAsync(CancellationToken ct = default)
    {
        await _metronGate.WaitAsync(ct);
        try
        {
            var wait = _lastMetronUtc + _metronInterval - DateTime.UtcNow;
            if (wait > TimeSpan.Zero) await Task.Delay(wait, ct);
            _lastMetronUtc = DateTime.UtcNow;
        }
        finally
        {
            _metronGate.Release();
        }
    }
}
