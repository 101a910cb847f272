/*
 * Wires the add-on into a host application. AddApiConnectorManager registers the core and UI
 * services, a cookie-based scheme resolver, the named authorization policy and the Opal tools.
 * UseApiConnectorManager adds the security header and exception middleware and the Opal tools,
 * then applies pending database migrations at startup. MapApiConnectorManager adds the Opal
 * endpoints. The policy reads its roles and schemes only when the authorization options are first
 * built, so setup options configured later still apply.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Obnonia.ApiConnector.Optimizely.Core.Data;
using Obnonia.ApiConnector.Optimizely.Core.Features.Configuration;
using Obnonia.ApiConnector.Optimizely.Features.StaticFile;
using Obnonia.ApiConnector.Optimizely.Middleware;
using Obnonia.ApiConnector.Optimizely.Common;
using Obnonia.ApiConnector.Optimizely.Opal.Features.Configuration;
using Obnonia.ApiConnector.Optimizely.Core.Services.Abstract;
using Obnonia.ApiConnector.Optimizely.Core.Services.Concrete;
using System;

namespace Obnonia.ApiConnector.Optimizely.Features.Configuration;

public static class AddOnServiceExtensions
{
    public static IServiceCollection AddApiConnectorManager(this IServiceCollection services, Action<AddOnSetupOptions>? addOnSetupOptions = default, Action<AuthorizationOptions>? authorizationOptions = default)
    {
        services.AddApiConnectorCoreServices(addOnSetupOptions);

        services.SetUpApiConnectorDependencies();

        // TryAdd leaves in place any resolver the host registered earlier.
        services.TryAddSingleton<IAuthorizationSchemeResolver, CookieAuthorizationSchemeResolver>();

        services.AddAuthorization();
        services.AddOptions<AuthorizationOptions>()
            .Configure<IAuthorizationSchemeResolver, IOptions<AddOnSetupOptions>>((options, schemeResolver, setupOptions) =>
            {
                options.AddPolicy(ApiConnectorUIConstants.AuthorizationPolicy, policy =>
                {
                    // Access needs one of the configured roles, or one of the default roles when
                    // none are configured.
                    policy.RequireRole(ResolveAuthorizedRoles(setupOptions.Value));

                    var resolvedSchemes = schemeResolver.Resolve();
                    // When the resolver returns no schemes, the policy adds none, and
                    // authentication uses the host's default scheme.
                    if (resolvedSchemes.Length > 0)
                    {
                        policy.AddAuthenticationSchemes(resolvedSchemes);
                    }
                });
            });

        if (authorizationOptions != null)
        {
            // The caller's authorization setup is registered after the policy, so it runs later
            // and can add to or change the options.
            services.AddAuthorization(authorizationOptions);
        }

        services.AddCors();

        if(addOnSetupOptions != null)
        {
            services.Configure(addOnSetupOptions);
        }

        services.AddApiConnectorOpalTools();

        return services;
    }

    public static void UseApiConnectorManager(this IApplicationBuilder builder)
    {
        builder.UseMiddleware<SecurityHeadersMiddleware>();
        builder.UseMiddleware<ExceptionHandlingMiddleware>();

        builder.UseApiConnectorOpalTools();

        // Migration runs synchronously in a temporary scope. If the data context is not
        // registered, GetService returns null and the step is skipped.
        using var scope = builder.ApplicationServices.GetRequiredService<IServiceScopeFactory>().CreateScope();
        var databaseContext = scope.ServiceProvider.GetService<ApiConnectorDataContext>();
        databaseContext?.Database.Migrate();
    }

    /// <summary>
    /// Registers the Opal tool endpoints onto the application's route table
    /// </summary>
    public static IEndpointRouteBuilder MapApiConnectorManager(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapApiConnectorOpalTools();

        return endpoints;
    }

    private static string[] ResolveAuthorizedRoles(AddOnSetupOptions options)
    {
        // A null role list and an empty one both fall back to the default roles.
        if (options.AuthorizedRoles is { Length: > 0 })
        {
            return options.AuthorizedRoles;
        }

        return ApiConnectorUIConstants.DefaultAuthorizationRoles;
    }

    internal static void SetUpApiConnectorDependencies(this IServiceCollection services)
    {
        services.AddTransient<IStaticFileResolver, StaticFileResolver>();
        services.AddSingleton<ISelectionQueryCachingService, SelectionQueryCachingService>();
        services.AddSingleton<IRequestConfigSelectionQueryService, RequestConfigSelectionQueryService>();
    }
}
