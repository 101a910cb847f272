namespace Obnonia.ApiConnector.Optimizely.Core.Features.Configuration;

/// <summary>
/// Settings that the host application gives the add-on when it registers it.
/// </summary>
public sealed class AddOnSetupOptions
{
    /// <summary>
    /// Roles that the add-on's authorization policy accepts; none means the default CMS roles.
    /// </summary>
    public string[]? AuthorizedRoles { get; set; }

    /// <summary>
    /// Authentication schemes that the policy names; none lets the scheme resolver choose.
    /// </summary>
    public string[] AuthenticationSchemes { get; set; } = [];

    /// <summary>
    /// PostgreSQL connection string of the add-on's database.
    /// </summary>
    public string? ConnectionString { get; set; }

    /// <summary>
    /// Address of the licence server that the licence gate asks for this site's licence.
    /// </summary>
    public string? LicenseServerUrl { get; set; }
}
