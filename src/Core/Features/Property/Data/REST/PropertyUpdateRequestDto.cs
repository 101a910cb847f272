namespace Obnonia.ApiConnector.Optimizely.Core.Features.Property.Data.REST;

/// <summary>
/// A property to update by its id, or to add when the mapping has no property with that id.
/// </summary>
public sealed class PropertyUpdateRequestDto
{
    public Guid Id { get; set; }

    public string Placeholder { get; set; } = string.Empty;

    public string? ParameterLocation { get; set; }

    public string? Value { get; set; }

    public string? TestValue { get; set; }

    public bool IsIncluded { get; set; } = true;
}
