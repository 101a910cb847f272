/*
 * Sends the HTTP request that a stored request config describes and returns the response body as a
 * string. CallApiAsync loads the config, its connection, the property values of all its schema
 * mappings and the global settings, then builds the URL from the connection's base URL, the
 * config's path and the path and query values, adds headers and a User-Agent, and attaches a JSON
 * body from the REST model mapper when the config has a body template.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using Obnonia.ApiConnector.Optimizely.Core.Data;
using Obnonia.ApiConnector.Optimizely.Core.Features.GlobalSettings.Service;
using Obnonia.ApiConnector.Optimizely.Core.Features.ModelMapper.Service.REST;

namespace Obnonia.ApiConnector.Optimizely.Core.Features.ApiClient.Service;

public interface IApiClientService
{
    Task<string?> CallApiAsync(Guid requestConfigId);
}

public static class OutboundHeaderResolver
{
    /// <summary>
    /// The User-Agent of outbound calls when neither the caller nor the settings give one.
    /// </summary>
    public const string DefaultUserAgent = "Obnonia.ApiConnector.Optimizely";
}

/// <summary>
/// Calls the API that a stored request config describes: the connection's URL and headers, the
/// config's method and path, and its property values put into the path, query, headers and body.
/// </summary>
public sealed class ApiClientService(
    ApiConnectorDataContext context,
    IHttpClientFactory httpClientFactory,
    IRestModelMapperService restModelMapperService,
    IGlobalSettingsService globalSettingsService) : IApiClientService
{
    public async Task<string?> CallApiAsync(Guid requestConfigId)
    {
        // A missing or soft-deleted config gives null instead of an exception.
        var config = await context.RequestConfigs.SingleOrDefaultAsync(x => x.Id == requestConfigId && !x.IsDeleted);
        if (config == null)
        {
            return null;
        }

        // SingleAsync throws when the connection row is gone.
        var apiConfig = await context.ApiConfigs.SingleAsync(x => x.Id == config.ApiConfigId);
        var properties = await context.Properties
            .Where(p => context.RequestConfigRequestSchemaMappings.Any(m => m.Id == p.RequestConfigRequestSchemaMappingId && m.RequestConfigId == config.Id))
            .OrderBy(p => p.OrderId)
            .ToListAsync();
        var settings = await globalSettingsService.GetAsync();

        using var request = new HttpRequestMessage { Method = new HttpMethod(config.Method) };
        string path = config.Path;
        var query = new List<string>();
        // Properties without a value are skipped, and a location other than path, query or header
        // is not placed in the request here.
        foreach (var property in properties.Where(p => p.Value != null))
        {
            switch (property.ParameterLocation)
            {
                case "path":
                    // A path value replaces every "{Placeholder}" in the path, escaped:
                    // "/users/{id}" with id "a b" gives "/users/a%20b".
                    path = path.Replace("{" + property.Placeholder + "}", Uri.EscapeDataString(property.Value!));
                    break;
                case "query":
                    // Names and values are escaped before being joined with "&", so q set to "x&y"
                    // becomes "q=x%26y".
                    query.Add(Uri.EscapeDataString(property.Placeholder) + "=" + Uri.EscapeDataString(property.Value!));
                    break;
                case "header":
                    request.Headers.TryAddWithoutValidation(property.Placeholder, property.Value);
                    break;
            }
        }

        request.RequestUri = new Uri(apiConfig.Url?.TrimEnd('/') + path + (query.Count > 0 ? "?" + string.Join("&", query) : string.Empty));
        foreach (var header in await context.Headers.Where(x => x.ApiConfigId == apiConfig.Id).ToListAsync())
        {
            request.Headers.TryAddWithoutValidation(header.Name, header.Value);
        }

        // A User-Agent from a property or connection header wins, then the global setting, then
        // DefaultUserAgent.
        if (!request.Headers.Contains("User-Agent"))
        {
            request.Headers.TryAddWithoutValidation("User-Agent", settings.UserAgent ?? OutboundHeaderResolver.DefaultUserAgent);
        }

        if (!string.IsNullOrEmpty(config.PlaceholderBody))
        {
            // The body is built only from a non-empty template, with the same properties in
            // OrderId order.
            string body = restModelMapperService.BuildJsonRequestBody(config.PlaceholderBody, properties);
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        }

        var httpClient = httpClientFactory.CreateClient();
        if (settings.TimeoutSeconds is int timeoutSeconds)
        {
            // Without a setting the client keeps its own timeout.
            httpClient.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
        }

        using var response = await httpClient.SendAsync(request);
        string content = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // A non-success status throws with its code and body, e.g. "The API answered 404
            // NotFound: ...", so an error body is never returned as a result.
            throw new HttpRequestException($"The API answered {(int)response.StatusCode} {response.StatusCode}: {content}");
        }

        return content;
    }
}
