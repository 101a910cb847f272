namespace Obnonia.ApiConnector.Optimizely.Common;

public static class ApiConnectorUIConstants
{
    public const string AuthorizationPolicy = "Obnonia:ApiConnectorOptimizely:Policy";

    public static string LogPrefix => "[Obnonia.ApiConnector.Optimizely]";

    /// <summary>
    /// Roles granted to the add-on authorization policy by default. Aligned with
    /// Optimizely CMS's default CMS administration roles, so a site administrator
    /// can use the add-on without any extra role assignment.
    /// </summary>
    public static readonly string[] DefaultAuthorizationRoles =
    [
        "CmsAdmins",
        "Administrator",
        "WebAdmins"
    ];
}
