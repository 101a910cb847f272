namespace Obnonia.ApiConnector.Optimizely.Core.Features.Configuration;

/// <summary>
/// Chooses the authentication schemes that the add-on's authorization policy names.
/// </summary>
public interface IAuthorizationSchemeResolver
{
    string[] Resolve();
}
