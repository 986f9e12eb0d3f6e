// Stand-in for the maker's sign-in package MiriMex.Authenticator.TokenValidation, which is not to be had here:
// the auth database with only the users that MiriMex.Common's LogActionFilter looks up.
using Microsoft.EntityFrameworkCore;

namespace MiriMex.Authenticator.TokenValidation.Models.ContextGeneral;

/// <summary>
/// The auth database.
/// </summary>
public interface IAuthApplicationDbContext
{
    /// <summary>
    /// Gets the users.
    /// </summary>
    DbSet<AuthUser> AuthUsers { get; }
}

/// <summary>
/// The auth database on EF Core, registered by a web service as <see cref="IAuthApplicationDbContext"/>.
/// </summary>
public class AuthApplicationDbContext(DbContextOptions<AuthApplicationDbContext> options)
    : DbContext(options), IAuthApplicationDbContext
{
    /// <inheritdoc />
    public DbSet<AuthUser> AuthUsers => Set<AuthUser>();
}
