namespace Obnonia.ApiConnector.Optimizely.Core.Features.ApiConfig.Data.REST;

/// <summary>
/// A REST connection: its base URL, its OpenAPI schema (JSON or YAML) and the headers sent with
/// every call.
/// </summary>
public sealed class ApiConfigRequestDto
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? Url { get; set; }

    public string? SchemaData { get; set; }

    public Dictionary<string, string?>? Headers { get; set; }
}
