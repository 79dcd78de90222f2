using System.Text.RegularExpressions;

namespace CylaVan.Web.Security;

/// <summary>
/// The one rule every account in this app answers to: how long a password may be and what a
/// username looks like.
/// </summary>
public static class PasswordPolicy
{
    /// <summary>The shortest password, in characters.</summary>
    public const int MinLength = 10;

    /// <summary>
    /// The longest password, in characters. The check exists to stop an absurd length reaching
    /// the store.
    /// </summary>
    public const int MaxLength = 256;

    /// <summary>
    /// Anchored at both ends, so the whole name must be 3 to 32 of these ASCII characters; any
    /// space or other letter fails.
    /// </summary>
    private static readonly Regex UsernameChars = new("^[A-Za-z0-9._-]{3,32}$", RegexOptions.Compiled);

    /// <returns>A message saying why <paramref name="p"/> will not do, or null when it will.</returns>
    public static string? CheckPassword(string? p)
    {
        // A null password counts as length zero, so it fails the minimum check instead of
        // throwing.
        var length = p?.Length ?? 0;
        if (length < MinLength) return $"Passwords must be at least {MinLength} characters.";
        // Length counts UTF-16 code units, so characters outside the Basic Multilingual Plane
        // count twice toward both limits.
        if (length > MaxLength) return $"Passwords must be at most {MaxLength} characters.";
        return null;
    }

    /// <returns>A message saying why <paramref name="u"/> will not do, or null when it will.</returns>
    public static string? CheckUsername(string? u)
        => u is null || !UsernameChars.IsMatch(u)
            ? "Usernames are 3–32 characters: letters, numbers, dot, dash or underscore."
            : null;
}
