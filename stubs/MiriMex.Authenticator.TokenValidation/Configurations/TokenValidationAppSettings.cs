// Stand-in for the maker's sign-in package MiriMex.Authenticator.TokenValidation, which is not to be had here:
// only the settings that MiriMex.Common's LogActionFilter reads.
namespace MiriMex.Authenticator.TokenValidation.Configurations;

/// <summary>
/// Settings of the sign-in package, bound from a web service's configuration.
/// </summary>
public class TokenValidationAppSettings
{
    /// <summary>
    /// Gets or sets the MongoDB settings.
    /// </summary>
    public DatabaseSettingsMongo? DatabaseSettingsMongo { get; set; }
}

/// <summary>
/// Where the MongoDB documents go.
/// </summary>
public class DatabaseSettingsMongo
{
    /// <summary>
    /// Gets or sets the connection string.
    /// </summary>
    public string? ConnectionStringMongo { get; set; }

    /// <summary>
    /// Gets or sets the database name.
    /// </summary>
    public string? DatabaseNameMongo { get; set; }

    /// <summary>
    /// Gets or sets the collection name.
    /// </summary>
    public string? Collection { get; set; }
}
