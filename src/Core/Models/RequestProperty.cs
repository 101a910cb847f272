namespace Obnonia.ApiConnector.Optimizely.Core.Models;

/// <summary>
/// One value of an outbound request, stored under a request config's schema mapping. The
/// placeholder is the parameter's name: ParameterLocation "path", "query" or "header" puts the
/// value there, and a body value replaces "{{Placeholder}}" in the placeholder body.
/// </summary>
public class RequestProperty
{
    public Guid Id { get; set; }

    public Guid RequestConfigRequestSchemaMappingId { get; set; }

    public string Placeholder { get; set; } = string.Empty;

    public string? Value { get; set; }

    public string? ParameterLocation { get; set; }

    public string? Type { get; set; }

    public string? TestValue { get; set; }

    public bool IsNilIncludedByDefault { get; set; }

    public bool IsIncluded { get; set; }

    public bool IsCollection { get; set; }

    public bool IsNullable { get; set; }

    public int? OrderId { get; set; }
}
