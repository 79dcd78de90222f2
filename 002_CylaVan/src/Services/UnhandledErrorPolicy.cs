/*
 * Classifies unhandled exceptions and throttles user notices: IsFatal walks the inner-exception
 * chain for runtime faults, while ShouldTellUser allows one notice per 30-second window, timed by
 * an injectable clock that defaults to UTC.
 */
using System;

namespace CylaVan.Services;

public sealed class UnhandledErrorPolicy
{
    private static readonly TimeSpan QuietPeriod = TimeSpan.FromSeconds(30);
    private readonly Func<DateTime> _clock;
    /// <summary>
    /// Null until the first notice; suppressed calls leave it unchanged, so they don't extend the
    /// quiet period.
    /// </summary>
    private DateTime? _lastTold;

    public UnhandledErrorPolicy(Func<DateTime>? clock = null)
    {
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    /// <summary>True when the exception means the process can't keep running.</summary>
    public static bool IsFatal(Exception ex)
    {
        // Out-of-memory and similar runtime faults mean continuing is unsafe.
        for (var current = ex; current != null; current = current.InnerException)
        {
            if (current is OutOfMemoryException
                || current is AccessViolationException
                || current is InvalidProgramException
                || current is BadImageFormatException)
            {
                return true;
            }
        }
        return false;
    }

    public bool ShouldTellUser()
    {
        var now = _clock();
        // If the user was told at 0s, a call at 20s returns false, but at 30s the gap is no longer
        // below QuietPeriod, so it returns true.
        if (_lastTold is { } last && now - last < QuietPeriod)
        {
            return false;
        }
        _lastTold = now;
        return true;
    }
}
