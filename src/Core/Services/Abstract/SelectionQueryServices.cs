namespace Obnonia.ApiConnector.Optimizely.Core.Services.Abstract;

/// <summary>
/// Registered by the add-on for the host's selection queries; nothing in the add-on calls a member
/// of it.
/// </summary>
public interface ISelectionQueryCachingService
{
}

/// <summary>
/// Registered by the add-on for the host's request-config selection; nothing in the add-on calls a
/// member of it.
/// </summary>
public interface IRequestConfigSelectionQueryService
{
}
