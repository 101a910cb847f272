using Obnonia.ApiConnector.Optimizely.Core.Models;

namespace Obnonia.ApiConnector.Optimizely.Core.Features.RestSchema.Data;

public sealed class LoadRestSchemaFromUrlRequestDto
{
    public string SchemaUrl { get; set; } = string.Empty;

    public string? AuthMethod { get; set; }

    public string? AuthToken { get; set; }
}

public sealed class ValidateSchemaRequestDto
{
    public string SchemaContent { get; set; } = string.Empty;
}

/// <summary>
/// What a schema says of one endpoint: its parameters and body fields, and a JSON body in which
/// each field's value is the placeholder "{{name}}".
/// </summary>
public sealed record RestEndpointDetails(List<RequestProperty> Properties, string? PlaceholderBody);
