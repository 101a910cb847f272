namespace Obnonia.ApiConnector.Optimizely.Core.Common;

public static class ApiConnectorCoreConstants
{
    public const string LogPrefix = "[Obnonia.ApiConnector.Optimizely]";

    /// <summary>
    /// Path under which the add-on serves all its pages, APIs and tools.
    /// </summary>
    public const string BasePath = "/obnonia.apiconnector.optimizely";

    /// <summary>
    /// API types that records are audited under: the v2 routes serve REST, the older routes SOAP.
    /// </summary>
    public const string RestApiType = "REST";

    public const string SoapApiType = "SOAP";
}
