/*
 * Data shapes for building block data from a request config: the three values
 * SeedApiConfigBlockInstance takes, the block data it returns, and a placeholder body paired with
 * parameter values and locations.
 */
using Obnonia.ApiConnector.Optimizely.Core.Models;

namespace Obnonia.ApiConnector.Optimizely.Core.Features.ModelMapper.Data.Soap;

public sealed class SeedApiRequestConfigBlockRequest
{
    public Guid RequestConfigId { get; set; }

    public Guid RequestMappingId { get; set; }

    public string? RequestMessageParentModelName { get; set; }
}

/// <summary>
/// The block data of a request config: what a CMS block instance needs to make the request.
/// </summary>
public sealed record ApiConfigBlockInstance(
    Guid RequestConfigId,
    Guid RequestMappingId,
    string? RequestMessageParentModelName,
    Guid ApiConfigId,
    string Name,
    string Method,
    string Path,
    string? PlaceholderBody,
    List<RequestProperty> Properties);

/// <summary>
/// Both members default to empty rather than null, so a new instance has an empty body and an empty
/// list.
/// </summary>
public sealed class SimpleMappedRequestParametersDto
{
    public string PlaceholderBody { get; set; } = string.Empty;

    public List<SimpleMappedRequestParameterDto> Properties { get; set; } = [];
}

public sealed class SimpleMappedRequestParameterDto
{
    public string Placeholder { get; set; } = string.Empty;

    public string? Value { get; set; }

    public string? ParameterLocation { get; set; }
}
