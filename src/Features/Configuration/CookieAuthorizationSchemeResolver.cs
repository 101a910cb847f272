/*
 * Chooses which authentication schemes the add-on authorization policy names, in order of
 * preference. The first choice is schemes set explicitly in AddOnSetupOptions. Next, none are
 * returned when the host has a default challenge or default scheme. Then every registered cookie
 * scheme is used, and finally all registered schemes, with a warning.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Obnonia.ApiConnector.Optimizely.Common;
using Obnonia.ApiConnector.Optimizely.Core.Features.Configuration;

namespace Obnonia.ApiConnector.Optimizely.Features.Configuration;

public sealed class CookieAuthorizationSchemeResolver : IAuthorizationSchemeResolver
{
    private readonly IOptions<AuthenticationOptions> _authenticationOptions;
    private readonly IOptions<AddOnSetupOptions> _setupOptions;
    private readonly ILogger<CookieAuthorizationSchemeResolver> _logger;

    public CookieAuthorizationSchemeResolver(
        IOptions<AuthenticationOptions> authenticationOptions,
        IOptions<AddOnSetupOptions> setupOptions,
        ILogger<CookieAuthorizationSchemeResolver> logger)
    {
        _authenticationOptions = authenticationOptions;
        _setupOptions = setupOptions;
        _logger = logger;
    }

    public string[] Resolve()
    {
        string[] configuredSchemes = _setupOptions.Value.AuthenticationSchemes;
        // A null or empty array counts as not configured and falls through.
        if (configuredSchemes is { Length: > 0 })
        {
            return configuredSchemes;
        }

        AuthenticationOptions authenticationOptions = _authenticationOptions.Value;

        // An empty result leaves the policy to use the host's default scheme.
        // DefaultChallengeScheme is checked first, and DefaultScheme only when it is null.
        if (!string.IsNullOrEmpty(authenticationOptions.DefaultChallengeScheme ?? authenticationOptions.DefaultScheme))
        {
            return Array.Empty<string>();
        }

        // Matches handlers that are CookieAuthenticationHandler or derive from it; the null check
        // skips schemes with no handler type.
        string[] cookieSchemes = authenticationOptions.SchemeMap.Values
            .Where(scheme => scheme.HandlerType != null && typeof(CookieAuthenticationHandler).IsAssignableFrom(scheme.HandlerType))
            .Select(scheme => scheme.Name)
            .ToArray();

        if (cookieSchemes.Length > 0)
        {
            return cookieSchemes;
        }

        // Reached only when nothing above applied. The array is empty if no schemes are
        // registered, and the warning then lists none.
        string[] allSchemes = authenticationOptions.SchemeMap.Keys.ToArray();

        _logger.LogWarning(
            "{LogPrefix} No default authentication scheme and no cookie scheme are registered. " +
            "The authorization policy will name every registered scheme ({Schemes}), which may issue multiple challenges. " +
            "Set AddOnSetupOptions.AuthenticationSchemes to choose explicitly.",
            ApiConnectorUIConstants.LogPrefix,
            string.Join(", ", allSchemes));

        return allSchemes;
    }
}
