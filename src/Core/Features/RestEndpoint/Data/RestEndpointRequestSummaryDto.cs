/*
 * Holds an endpoint's path, method and optional summary; path and method default to empty.
 */
namespace Obnonia.ApiConnector.Optimizely.Core.Features.RestEndpoint.Data;

public sealed class RestEndpointRequestSummaryDto
{
    public string Path { get; set; } = string.Empty;

    public string Method { get; set; } = string.Empty;

    public string? Summary { get; set; }
}
