namespace Obnonia.ApiConnector.Optimizely.Core.Features.RequestConfig.Data;

/// <summary>
/// A request config saved through the older routes; an empty id saves a new one.
/// </summary>
public sealed class RequestConfigRequestModel
{
    public Guid? Id { get; set; }

    public Guid ApiConfigId { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Method { get; set; } = "GET";

    public string Path { get; set; } = string.Empty;

    public string? PlaceholderBody { get; set; }
}

public sealed class RequestConfigRequestSchemaMappingRequestModel
{
    public Guid? Id { get; set; }

    public Guid RequestConfigId { get; set; }

    public Guid? RequestSchemaId { get; set; }
}
