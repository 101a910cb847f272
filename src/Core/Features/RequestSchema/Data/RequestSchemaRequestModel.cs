namespace Obnonia.ApiConnector.Optimizely.Core.Features.RequestSchema.Data;

/// <summary>
/// A request schema to save; an empty id saves a new one.
/// </summary>
public sealed class RequestSchemaRequestModel
{
    public Guid? Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? Content { get; set; }
}
