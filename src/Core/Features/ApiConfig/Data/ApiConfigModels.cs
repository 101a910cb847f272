/*
 * Carries connections into and out of the older routes, with headers as a name-to-value
 * dictionary.
 */
using Obnonia.ApiConnector.Optimizely.Core.Common;

namespace Obnonia.ApiConnector.Optimizely.Core.Features.ApiConfig.Data;

/// <summary>
/// A connection saved through the older routes; an empty id saves a new one.
/// </summary>
public sealed class ApiConfigRequestModel
{
    public Guid? Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? Url { get; set; }

    /// <summary>
    /// Connections saved through these routes default to SOAP, while a new entity defaults to REST.
    /// </summary>
    public string ApiType { get; set; } = ApiConnectorCoreConstants.SoapApiType;

    /// <summary>
    /// A null dictionary clears all stored headers on save.
    /// </summary>
    public Dictionary<string, string?>? Headers { get; set; }
}

public sealed class ApiConfigResponseModel
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? Url { get; set; }

    public string ApiType { get; set; } = string.Empty;

    public string? SchemaData { get; set; }

    public Dictionary<string, string?> Headers { get; set; } = [];
}
