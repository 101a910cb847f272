/*
 * Exposes the add-on to Opal as tools. The discovery listing tells Opal each tool's name,
 * parameters and endpoint; Opal then posts {"parameters": {...}} to that endpoint. Discovery is
 * open to any origin, and the tools themselves are behind the add-on's authorization policy.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Obnonia.ApiConnector.Optimizely.Common;
using Obnonia.ApiConnector.Optimizely.Core.Common;
using Obnonia.ApiConnector.Optimizely.Core.Features.ApiClient.Service;
using Obnonia.ApiConnector.Optimizely.Core.Features.ApiConfig.Service;

namespace Obnonia.ApiConnector.Optimizely.Opal.Features.Configuration;

/// <summary>
/// Three calls wire the tools into the host: AddApiConnectorOpalTools registers the CORS policy,
/// UseApiConnectorOpalTools adds the CORS middleware, and MapApiConnectorOpalTools maps routes that
/// require that policy; without the middleware the policy on the routes has no effect.
/// </summary>
public static class OpalToolsExtensions
{
    /// <summary>
    /// Policy name shared by the registration and RequireCors below; the two must match.
    /// </summary>
    private const string CorsPolicy = "Obnonia:ApiConnectorOptimizely:Opal";
    /// <summary>
    /// The routes sit under the add-on's base path, so the exception and security-header
    /// middlewares apply to them too.
    /// </summary>
    private const string BasePath = ApiConnectorCoreConstants.BasePath + "/opal";

    public static IServiceCollection AddApiConnectorOpalTools(this IServiceCollection services)
    {
        // Any origin and any header may call, but only with GET or POST, the two verbs the routes
        // use.
        return services.AddCors(options => options.AddPolicy(CorsPolicy, policy => policy.AllowAnyOrigin().AllowAnyHeader().WithMethods("GET", "POST")));
    }

    public static IApplicationBuilder UseApiConnectorOpalTools(this IApplicationBuilder builder)
    {
        return builder.UseCors();
    }

    public static IEndpointRouteBuilder MapApiConnectorOpalTools(this IEndpointRouteBuilder endpoints)
    {
        // The group has no authorization requirement, so discovery stays anonymous while each tool
        // adds its own.
        var tools = endpoints.MapGroup(BasePath).RequireCors(CorsPolicy);

        // Each endpoint is a full path that callers post to as given, and the listed parameter
        // names must match what the handlers read.
        tools.MapGet("/discovery", () => new
        {
            functions = new object[]
            {
                new
                {
                    name = "list_api_connections",
                    description = "Lists the REST API connections of the API connector by id and name.",
                    parameters = Array.Empty<object>(),
                    endpoint = BasePath + "/tools/list_api_connections",
                    http_method = "POST"
                },
                new
                {
                    name = "call_request_config",
                    description = "Calls the outside API that a stored request config describes and returns its answer.",
                    parameters = new[] { new { name = "requestConfigId", type = "string", description = "Id of the request config", required = true } },
                    endpoint = BasePath + "/tools/call_request_config",
                    http_method = "POST"
                }
            }
        });

        // The posted body is not read; the tool returns whatever GetAllRestAsync gives, serialized
        // as JSON.
        tools.MapPost("/tools/list_api_connections", (IApiConfigService apiConfigService) => apiConfigService.GetAllRestAsync())
            .RequireAuthorization(ApiConnectorUIConstants.AuthorizationPolicy);

        tools.MapPost("/tools/call_request_config", async (JsonElement body, IApiClientService apiClientService) =>
        {
            // A body without parameters.requestConfigId, or with a value that is not a GUID,
            // throws here, and the exception middleware answers 500.
            Guid requestConfigId = body.GetProperty("parameters").GetProperty("requestConfigId").GetGuid();
            string? response = await apiClientService.CallApiAsync(requestConfigId);
            // A null answer is taken as an unknown request config and becomes 404; otherwise the
            // outside API's answer is passed back as plain text.
            return response == null ? Results.NotFound($"RequestConfig with ID {requestConfigId} not found.") : Results.Text(response);
        }).RequireAuthorization(ApiConnectorUIConstants.AuthorizationPolicy);

        return endpoints;
    }
}
