namespace CylaVan.Services;

/// <summary>
/// The file moves and copies running now, by description, so the window can tell whether closing
/// would cut one off. Begin returns a handle whose Dispose ends the operation.
/// </summary>
public sealed class CopyOperationsTracker
{
    private readonly List<string> _active = [];

    /// <summary>A snapshot of the running operations.</summary>
    public IReadOnlyList<string> Active
    {
        get { lock (_active) return _active.ToList(); }
    }

    public IDisposable Begin(string description)
    {
        lock (_active) _active.Add(description);
        return new Operation(this, description);
    }

    private sealed class Operation(CopyOperationsTracker owner, string description) : IDisposable
    {
        private bool _done;

        public void Dispose()
        {
            if (_done) return;
            _done = true;
            lock (owner._active) owner._active.Remove(description);
        }
    }
}
