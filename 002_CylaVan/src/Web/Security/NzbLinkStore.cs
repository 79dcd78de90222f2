using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace CylaVan.Web.Security;

/// <summary>
/// The token → NZB-link lookup. Each link is published as an opaque id and mapped back to the
/// real link on request. Ids are kept in memory, expire after <see cref="Lifetime"/>, and are
/// tied to their link so the same link gets the same id until that id expires.
/// </summary>
public sealed class NzbLinkStore
{
    public const string Prefix = "nzb:";
    public static readonly TimeSpan Lifetime = TimeSpan.FromHours(6);

    private readonly object _gate = new();
    private readonly Dictionary<string, Issued> _byId = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Issued> _byLink = new(StringComparer.Ordinal);
    private readonly Func<DateTime> _now;
    private readonly int _max;

    public NzbLinkStore(Func<DateTime>? now = null, int max = 20_000)
    {
        _now = now ?? (() => DateTime.UtcNow);
        _max = max;
    }

    /// <summary>The id for <paramref name="link"/>, minting one if this link has not had one (or its id has expired).</summary>
    public string Register(string link)
    {
        var now = _now();
        lock (_gate)
        {
            if (_byLink.TryGetValue(link, out var existing) && now - existing.IssuedUtc <= Lifetime)
                return existing.Id;
            // The id is 16 random bytes as lowercase hex after the prefix, so 36 characters in
            // all; the hex case matches the ordinal lookups.
            var issued = new Issued(Prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(), link, now);
            // Drops the expired id this link had, if any, so the old id stops resolving rather
            // than lingering until a trim.
            Forget(existing);
            _byId[issued.Id] = issued;
            _byLink[link] = issued;
            // Trimming runs only once the cap is passed, so the store can sit at the cap between
            // registrations.
            if (_byId.Count > _max)
                Trim(now);
            return issued.Id;
        }
    }

    /// <summary>The link behind <paramref name="id"/>, or null when there is none or it has expired.</summary>
    public string? Resolve(string? id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        var now = _now();
        lock (_gate)
        {
            if (!_byId.TryGetValue(id, out var issued)) return null;
            // An id exactly Lifetime old still resolves; expiry is strictly greater than six
            // hours.
            if (now - issued.IssuedUtc <= Lifetime) return issued.Link;
            Forget(issued);
            return null;
        }
    }

    private void Forget(Issued? issued)
    {
        if (issued is null) return;
        _byId.Remove(issued.Id);
        // Only unlinks the link when it still points at this id; a newer id for the same link must
        // keep its entry.
        if (_byLink.TryGetValue(issued.Link, out var current) && current.Id == issued.Id)
            _byLink.Remove(issued.Link);
    }

    private void Trim(DateTime now)
    {
        foreach (var expired in _byId.Values.Where(i => now - i.IssuedUtc > Lifetime).ToList())
            Forget(expired);
        // Oldest first: with a cap of 20,000 and 20,003 live ids, the three earliest issued are
        // dropped, even if unexpired.
        foreach (var excess in _byId.Values.OrderBy(i => i.IssuedUtc).Take(Math.Max(0, _byId.Count - _max)).ToList())
            Forget(excess);
    }

    private sealed record Issued(string Id, string Link, DateTime IssuedUtc);
}
