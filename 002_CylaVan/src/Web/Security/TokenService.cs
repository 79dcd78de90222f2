using System.Security.Cryptography;
using System.Text;
using CylaVan.Services.Data;
using Microsoft.EntityFrameworkCore;

namespace CylaVan.Web.Security;

/// <summary>
/// Password hashes for the web accounts (salted PBKDF2-SHA256) and the web player's sign-in sessions.
/// A session token is handed to the browser once; only its SHA-256 hash is kept, in the WebSessions table.
/// </summary>
public sealed class TokenService
{
    private const string Scheme = "pbkdf2-sha256";
    private const int Iterations = 210_000;
    private const int SaltBytes = 16;
    private const int HashBytes = 32;

    /// <summary>How long a session lasts without "remember me".</summary>
    public static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(12);
    /// <summary>How long a remembered session lasts.</summary>
    public static readonly TimeSpan RememberedLifetime = TimeSpan.FromDays(30);

    private readonly MediaDbContextFactory _factory;

    public TokenService(MediaDbContextFactory factory) => _factory = factory;

    /// <summary>A new salted hash of <paramref name="password"/>: "pbkdf2-sha256$iterations$salt$hash" (base64).</summary>
    public static string HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, HashBytes);
        return $"{Scheme}${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    /// <summary>True when <paramref name="password"/> gives <paramref name="storedHash"/>; a hash in any other form never matches.</summary>
    public static bool VerifyPassword(string password, string storedHash)
    {
        var parts = storedHash.Split('$');
        if (parts.Length != 4 || parts[0] != Scheme || !int.TryParse(parts[1], out var iterations) || iterations < 1)
            return false;
        byte[] salt, expected;
        try
        {
            salt = Convert.FromBase64String(parts[2]);
            expected = Convert.FromBase64String(parts[3]);
        }
        catch (FormatException) { return false; }
        if (expected.Length == 0) return false;
        var actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, expected.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    /// <summary>Starts a session for the account and returns its token (for the cookie) and when it ends.</summary>
    public async Task<(string Token, DateTime ExpiresUtc)> StartSessionAsync(int accountId, bool remembered, string? from)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var expires = DateTime.UtcNow + (remembered ? RememberedLifetime : SessionLifetime);
        using var db = _factory.Create();
        db.WebSessions.Add(new DbWebSession
        {
            TokenHash = HashToken(token),
            AccountId = accountId,
            ExpiresUtc = expires,
            Remembered = remembered,
            CreatedFrom = from,
        });
        await db.SaveChangesAsync();
        return (token, expires);
    }

    /// <summary>The account id behind a live session token, or null. An expired session found here is removed.</summary>
    public async Task<int?> SessionAccountAsync(string? token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        var hash = HashToken(token);
        using var db = _factory.Create();
        var row = await db.WebSessions.FirstOrDefaultAsync(s => s.TokenHash == hash);
        if (row == null) return null;
        if (row.ExpiresUtc > DateTime.UtcNow) return row.AccountId;
        db.WebSessions.Remove(row);
        await db.SaveChangesAsync();
        return null;
    }

    /// <summary>Ends the session of <paramref name="token"/> (sign-out); an unknown token does nothing.</summary>
    public async Task EndSessionAsync(string? token)
    {
        if (string.IsNullOrEmpty(token)) return;
        var hash = HashToken(token);
        using var db = _factory.Create();
        await db.WebSessions.Where(s => s.TokenHash == hash).ExecuteDeleteAsync();
    }

    private static string HashToken(string token)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();
}
