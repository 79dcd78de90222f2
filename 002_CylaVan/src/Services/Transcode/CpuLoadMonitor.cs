using System.Diagnostics;

namespace CylaVan.Services.Transcode;

/// <summary>
/// Host-wide CPU load sampler for the transcode scheduler. PerformanceCounter's first read returns 0, so the monitor skips the first sample and yields null, which schedules as "unknown".
/// </summary>
public sealed class CpuLoadMonitor : IDisposable
{
    /// <summary>
    /// When set, replaces the performance counter entirely, and the first value it returns is also
    /// discarded.
    /// </summary>
    private readonly Func<float>? _reader;
    private readonly object _lock = new();
    private PerformanceCounter? _counter;
    private bool _primed;

    public CpuLoadMonitor(Func<float>? reader = null)
    {
        _reader = reader;
    }

    /// <summary> Non-blocking sample of total host CPU %, or null when unknown (first read / counter unavailable). </summary>
    public float? Sample()
    {
        lock (_lock)
        {
            try
            {
                // Read before the primed check so the first call still starts the counter's
                // sampling interval.
                var v = Read();
                if (!_primed) { _primed = true; return null; }
                return v;
            }
            catch { return null; }   // counter category missing; treat CPU as unknown rather than busy
        }
    }

    /// <summary>
    /// An unknown load counts as idle, so a missing counter never blocks scheduling.
    /// </summary>
    public static bool IsIdle(float? load, int thresholdPercent) => load is null || load < thresholdPercent;

    private float Read()
    {
        if (_reader != null) return _reader();
        // Created lazily and read-only; if creation throws, the next sample retries it.
        _counter ??= new PerformanceCounter("Processor", "% Processor Time", "_Total", true);
        return _counter.NextValue();
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _counter?.Dispose();
            _counter = null;
        }
    }
}
