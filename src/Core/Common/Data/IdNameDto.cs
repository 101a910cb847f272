/*
 * An id paired with a display name, as the connection list returns them.
 */
namespace Obnonia.ApiConnector.Optimizely.Core.Common.Data;

public sealed record IdNameDto(Guid Id, string Name);
