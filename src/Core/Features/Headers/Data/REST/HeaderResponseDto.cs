/*
 * Id, name and optional value of one header, as HeaderService lists them.
 */
namespace Obnonia.ApiConnector.Optimizely.Core.Features.Headers.Data.REST;

public sealed record HeaderResponseDto(Guid Id, string Name, string? Value);
