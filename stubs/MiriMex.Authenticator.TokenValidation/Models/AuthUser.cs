// Stand-in for the maker's sign-in package MiriMex.Authenticator.TokenValidation, which is not to be had here:
// only the user fields that MiriMex.Common's LogActionFilter reads.
namespace MiriMex.Authenticator.TokenValidation.Models;

/// <summary>
/// A user known to the sign-in service.
/// </summary>
public class AuthUser
{
    /// <summary>
    /// Gets or sets the user id.
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Gets or sets the id of the user's unit.
    /// </summary>
    public int UnitId { get; set; }

    /// <summary>
    /// Gets or sets the user name.
    /// </summary>
    public string UserName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets whether the user is active.
    /// </summary>
    public bool IsActive { get; set; }
}
