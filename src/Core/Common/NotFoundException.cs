namespace Obnonia.ApiConnector.Optimizely.Core.Common;

/// <summary>
/// Raised when a requested record does not exist; the exception middleware answers it with 404.
/// </summary>
public sealed class NotFoundException(string message) : Exception(message);
