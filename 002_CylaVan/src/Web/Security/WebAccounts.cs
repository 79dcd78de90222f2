using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using CylaVan.Services.Data;

namespace CylaVan.Web.Security;

/// <summary>A web/API account as other parts see it — never carries the password hash.</summary>
public sealed record WebAccountInfo(
    int Id,
    string Username,
    WebRole Role,
    bool Disabled,
    bool MeetsPasswordPolicy,
    DateTime? LastLoginUtc);

/// <summary>A user-facing failure with a message safe to show to the user.</summary>
public sealed class WebAccountException : Exception
{
    public WebAccountException(string message) : base(message) { }
}

/// <summary>
/// Accounts that can sign in to the web interface / the mobile API, each with a role — Admin or User.
/// They are kept in the media database (WebAccounts table).
///
/// Passwords are stored as hashes made by <see cref="TokenService"/>.
///
/// One hard rule: there is always at least one enabled Admin. Every operation that would demote,
/// disable or delete the last one is refused.
/// </summary>
public sealed class WebAccountService
{
    /// <summary>
    /// This is computed once, when the type is first used, so that misses have a real hash to
    /// verify against. The text of the dummy password plays no part in any result.
    /// </summary>
    private static readonly string DummyHash = TokenService.HashPassword("dummy-password-for-timing");

    // Account writes (create / change password or role / disable / delete) are not serialized by the DB.
    // Two concurrent demotes could otherwise each pass the "another enabled Admin exists" check and strand
    // the API without one. A whole-process semaphore is plenty for an app's handful of accounts.
    private static readonly SemaphoreSlim _mutate = new(1, 1);

    private readonly MediaDbContextFactory _factory;

    public WebAccountService(MediaDbContextFactory factory) => _factory = factory;

    /// <summary>Creates a brand-new account.</summary>
    public async Task<WebAccountInfo> CreateAsync(string username, string password, WebRole role)
    {
        string? error = PasswordPolicy.CheckUsername(username);
        if (error != null) throw new WebAccountException(error);

        error = PasswordPolicy.CheckPassword(password);
        if (error != null) throw new WebAccountException(error);

        // The mutex serializes the whole check-then-insert.
        await _mutate.WaitAsync();
        try
        {
            using var db = _factory.Create();

            // Usernames are unique, compared case-insensitively.
            if (await db.WebAccounts.AnyAsync(a => a.Username.ToLower() == username.ToLower()))
                throw new WebAccountException($"There is already an account called \"{username}\".");

            // Creating a non-Admin is refused while no enabled Admin exists, so the first account
            // made on an empty table has to be an Admin. An Admin is let through even with no
            // Admin present, which is how the rule gets satisfied in the first place.
            if (role != WebRole.Admin && !await db.WebAccounts.AnyAsync(a => a.Role == "Admin" && !a.Disabled))
                throw new WebAccountException(
                    "There must always be an enabled Admin account — make this one an Admin first.");

            var row = new DbWebAccount
            {
                Username = username,
                PasswordHash = TokenService.HashPassword(password),
                Role = role.ToString(),
                MeetsPasswordPolicy = true,
            };
            db.WebAccounts.Add(row);
            try
            {
                await db.SaveChangesAsync();
                return Info(row);
            }
            catch (DbUpdateException ex)
            {
                // UNIQUE(Username) can only be hit by another process that slipped past the check.
                // Only translate THAT into the friendly message — anything else is reported as what it
                // actually is.
                using var check = _factory.Create();
                // A fresh context is used for this check because the failed context still tracks
                // the unsaved row.
                if (await check.WebAccounts.AnyAsync(a => a.Username.ToLower() == username.ToLower()))
                    throw new WebAccountException($"There is already an account called \"{username}\".");

                // Only the innermost message is shown, because EF Core's outer message rarely
                // names the constraint.
                throw new WebAccountException(
                    "The account couldn't be saved: " + (ex.InnerException ?? ex).Message);
            }
        }
        finally { _mutate.Release(); }
    }

    /// <summary>
    /// Carries the old single account over as the "admin" Admin account, but only while no accounts
    /// exist yet. It is flagged as not meeting the password policy until a login re-checks the password.
    /// </summary>
    public async Task ImportLegacyAdminAsync(string passwordHash)
    {
        await _mutate.WaitAsync();
        try
        {
            using var db = _factory.Create();
            // Once any account exists the import does nothing, even if the table holds no Admin.
            // The whole check and insert sit under _mutate, so two callers in this process cannot
            // both insert.
            if (await db.WebAccounts.AnyAsync()) return; // someone else imported it a moment ago — nothing to do

            db.WebAccounts.Add(new DbWebAccount
            {
                Username = "admin",
                PasswordHash = passwordHash,
                Role = WebRole.Admin.ToString(),
                // Unknown until the next login checks the typed password.
                MeetsPasswordPolicy = false,
            });
            try { await db.SaveChangesAsync(); }
            catch (DbUpdateException)
            {
                using var check = _factory.Create();
                // If the save failed but rows now exist, another process won the race and the
                // error is swallowed. An empty table means the failure was real, so it is
                // rethrown.
                if (!await check.WebAccounts.AnyAsync()) throw; // a real failure, not a lost race
            }
        }
        finally { _mutate.Release(); }
    }

    /// <summary>The account's own details when the login is right, null otherwise. One message for both
    /// "no such account" and "wrong password" — the caller must not say which.</summary>
    public async Task<WebAccountInfo?> VerifyLoginAsync(string username, string password)
    {
        if (string.IsNullOrEmpty(username)) return null;
        if (string.IsNullOrEmpty(password)) return null;

        // PBKDF2 over a ridiculous length is a chore for the CPU for nobody's benefit; nothing we hand out
        // is that long, so refuse it before doing the slow part.
        if (password.Length > 256)
        {
            // A fixed short string is verified here rather than the long one, so the refusal costs
            // one ordinary hash and never a hash over the oversized input.
            TokenService.VerifyPassword("short-dummy-string", DummyHash); // same timing as the miss path
            return null;
        }

        using var db = _factory.Create();
        var row = await db.WebAccounts.FirstOrDefaultAsync(a => a.Username.ToLower() == username.ToLower());

        // Always do the slow hash work — even for a disabled or unknown account — so the server can't be
        // probed for account validity.
        if (row is null || row.Disabled)
        {
            // The typed password is checked against DummyHash and the result is thrown away. An
            // unknown or disabled name then costs the same as a wrong password for a real account.
            TokenService.VerifyPassword(password, DummyHash); // same cost as the real path, result ignored
            return null;
        }
        if (!TokenService.VerifyPassword(password, row.PasswordHash)) return null;

        // Record the login, and re-check the policy off the plaintext the user just typed.
        row.LastLoginUtc = DateTime.UtcNow;
        // The plaintext is only on hand at this point, so this is where an imported hash flagged
        // false can be cleared, or a newly tightened policy can flag an old password.
        row.MeetsPasswordPolicy = PasswordPolicy.CheckPassword(password) == null;
        await db.SaveChangesAsync();
        return Info(row);
    }

    /// <summary>Every account, ordered by username.</summary>
    public async Task<IReadOnlyList<WebAccountInfo>> ListAsync()
    {
        using var db = _factory.Create();
        var rows = await db.WebAccounts.OrderBy(a => a.Username).ToListAsync();
        return rows.Select(Info).ToList();
    }

    /// <summary>One account's details, or null if the id doesn't exist.</summary>
    public async Task<WebAccountInfo?> GetAsync(int id)
    {
        using var db = _factory.Create();
        var row = await db.WebAccounts.FirstOrDefaultAsync(a => a.Id == id);
        return row == null ? null : Info(row);
    }

    /// <summary>Admin sets someone else's password (no current-password check — the caller has proven they're an admin).
    /// The new password must meet the password policy.</summary>
    public async Task SetPasswordAsync(int id, string newPassword)
    {
        var error = PasswordPolicy.CheckPassword(newPassword);
        if (error != null) throw new WebAccountException(error);

        await _mutate.WaitAsync();
        try
        {
            using var db = _factory.Create();
            var row = await Find(db, id);
            row.PasswordHash = TokenService.HashPassword(newPassword);
            row.MeetsPasswordPolicy = true;
            await db.SaveChangesAsync();
        }
        finally { _mutate.Release(); }
    }

    /// <summary>Changes the caller's OWN password: needs the current one and a new one that meets the policy.
    /// Returns false if the current one doesn't match.</summary>
    public async Task<bool> ChangeOwnPasswordAsync(int id, string current, string newPassword)
    {
        // An empty or oversized current password is treated as a plain mismatch before any locking
        // or hashing, which matches the 256-character cap at login.
        if (string.IsNullOrEmpty(current) || current.Length > 256) return false;

        var error = PasswordPolicy.CheckPassword(newPassword);
        if (error != null) throw new WebAccountException(error);

        await _mutate.WaitAsync();
        try
        {
            using var db = _factory.Create();
            var row = await Find(db, id);
            // A wrong current password returns false with no change made. Find has already thrown
            // if the id is gone.
            if (!TokenService.VerifyPassword(current, row.PasswordHash)) return false;
            row.PasswordHash = TokenService.HashPassword(newPassword);
            row.MeetsPasswordPolicy = true;
            await db.SaveChangesAsync();
            return true;
        }
        finally { _mutate.Release(); }
    }

    /// <summary>Makes an account an Admin (or back to an ordinary User).</summary>
    public async Task SetRoleAsync(int id, WebRole role)
    {
        await _mutate.WaitAsync();
        try
        {
            using var db = _factory.Create();
            var row = await Find(db, id);
            // Promoting to Admin needs no check. Demoting an account that is not an enabled Admin
            // passes straight through inside EnsureAnotherAdmin.
            if (role == WebRole.User) await EnsureAnotherAdmin(db, id); // refuse to demote the last admin
            row.Role = role.ToString();
            await db.SaveChangesAsync();
        }
        finally { _mutate.Release(); }
    }

    /// <summary>Locks an account out (or re-opens it). Refused for the last enabled Admin.</summary>
    public async Task SetDisabledAsync(int id, bool disabled)
    {
        await _mutate.WaitAsync();
        try
        {
            using var db = _factory.Create();
            var row = await Find(db, id);
            // Re-enabling is never refused. Disabling an account that is already disabled is a
            // no-op for the rule, because EnsureAnotherAdmin returns early.
            if (disabled) await EnsureAnotherAdmin(db, id); // refuse to disable the last admin
            row.Disabled = disabled;
            await db.SaveChangesAsync();
        }
        finally { _mutate.Release(); }
    }

    /// <summary>Deletes an account. Refused for the last enabled Admin.</summary>
    public async Task DeleteAsync(int id)
    {
        await _mutate.WaitAsync();
        try
        {
            using var db = _factory.Create();
            var row = await Find(db, id);
            // This check runs before Remove, while the row is still in the database it queries.
            await EnsureAnotherAdmin(db, id);
            db.WebAccounts.Remove(row);
            await db.SaveChangesAsync();
        }
        finally { _mutate.Release(); }
    }

    /// <summary>Is there at least one enabled account? "No" means nobody can log in at all.</summary>
    public async Task<bool> AnyAccountsAsync()
    {
        using var db = _factory.Create();
        // The count covers enabled accounts only, so a table that holds nothing but disabled
        // accounts reports false.
        return await db.WebAccounts.AnyAsync(a => !a.Disabled);
    }

    /// <summary>True when every enabled account's password meets the current policy — i.e. nothing is
    /// still holding a weak password waiting to be replaced.</summary>
    public async Task<bool> AllEnabledMeetPolicyAsync()
    {
        using var db = _factory.Create();
        // Disabled accounts are left out of the count. A table with no enabled accounts reports
        // true.
        return !await db.WebAccounts.AnyAsync(a => !a.Disabled && !a.MeetsPasswordPolicy);
    }

    // ---- helpers -------------------------------------------------------------------------------

    private static async Task<DbWebAccount> Find(MediaDbContext db, int id)
        => await db.WebAccounts.FirstOrDefaultAsync(a => a.Id == id)
           ?? throw new WebAccountException("That account no longer exists.");

    /// <summary>
    /// Refuses the caller when removing/demoting/disabling account <paramref name="id"/> would leave
    /// no other enabled Admin. Evaluated against the database.
    /// </summary>
    private static async Task EnsureAnotherAdmin(MediaDbContext db, int id)
    {
        // FirstAsync is safe to use here because every caller has already loaded this id through
        // Find in the same context.
        var row = await db.WebAccounts.FirstAsync(a => a.Id == id);
        // This compares against the stored role text. That is the same string
        // WebRole.Admin.ToString() wrote, and the literal "Admin" used in the query below.
        if (row.Role != WebRole.Admin.ToString() || row.Disabled) return; // not touching an enabled admin

        // This counts only other, enabled Admins. The call runs before the caller's change is
        // applied and saved, so the database still shows the row's current state.
        if (!await db.WebAccounts.AnyAsync(a => a.Id != id && !a.Disabled && a.Role == "Admin"))
            throw new WebAccountException("There must always be at least one enabled Admin account.");
    }

    private static WebAccountInfo Info(DbWebAccount a) => new(
        a.Id,
        a.Username,
        Enum.Parse<WebRole>(a.Role),
        a.Disabled,
        a.MeetsPasswordPolicy,
        a.LastLoginUtc);
}
