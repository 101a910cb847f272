namespace Obnonia.ApiConnector.Optimizely.Core.Features.RequestConfig.Data.REST;

/// <summary>
/// Builds a request config from an endpoint of the connection's schema. An empty
/// RequestConfigId creates a new config; any other rebuilds that config.
/// </summary>
public sealed class RequestConfigCreateRequestDto
{
    public Guid RequestConfigId { get; set; }

    public Guid ApiConfigId { get; set; }

    public Guid RestEndpointId { get; set; }
}

public sealed class RequestConfigUpdateRequestDto
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? PlaceholderBody { get; set; }
}
