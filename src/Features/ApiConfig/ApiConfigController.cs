/*
 * Serves the v2 admin API for API connection configs under the add-on policy: reading, listing,
 * soft-deleting and upserting configs whose endpoints are extracted from the submitted schema,
 * plus two actions that send outbound HTTP calls. Upsert checks model state and requires schema
 * data. It decides between create and update by asking the config service whether the ID exists,
 * then saves the config and its extracted endpoints together. GetAll, Upsert and Delete log
 * failures and rethrow, while TestRestEndpoint catches everything and reports it as a 500 JSON
 * body. TestRestEndpointRequest is the input shape for that test call.
 */
using System.Net.Http.Headers;
using System.Text.Json;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

using Obnonia.ApiConnector.Optimizely.Common;
using Obnonia.ApiConnector.Optimizely.Common.Validation;
using Obnonia.ApiConnector.Optimizely.Core.Common;
using Obnonia.ApiConnector.Optimizely.Core.Common.Data;
using Obnonia.ApiConnector.Optimizely.Core.Features.ApiClient.Service;
using Obnonia.ApiConnector.Optimizely.Core.Features.ApiConfig.Data;
using Obnonia.ApiConnector.Optimizely.Core.Features.ApiConfig.Data.REST;
using Obnonia.ApiConnector.Optimizely.Core.Features.ApiConfig.Service;
using Obnonia.ApiConnector.Optimizely.Core.Features.RestEndpoint.Data;
using Obnonia.ApiConnector.Optimizely.Core.Features.RestSchema.Service;

namespace Obnonia.ApiConnector.Optimizely.Features.ApiConfig;

[ApiController]
[Authorize(Policy = ApiConnectorUIConstants.AuthorizationPolicy)]
[Route("/obnonia.apiconnector.optimizely/api/v2/[controller]/[action]")]
public sealed class ApiConfigController : BaseController
{
    private readonly IApiConfigService _apiConfigService;
    private readonly IRestSchemaService _restSchemaService;
    private readonly ILogger<ApiConfigController> _logger;

    public ApiConfigController(IApiConfigService service, IRestSchemaService restSchemaService, ILogger<ApiConfigController> logger)
    {
        _apiConfigService = service;
        _restSchemaService = restSchemaService;
        _logger = logger;
    }

    [HttpGet("{id}")]
    public async Task<IActionResult> Get(Guid id)
    {
        // The result goes through Ok, so MVC's configured JSON formatting applies rather than the
        // hand-built serializer in BaseController.
        var model = await _apiConfigService.GetByIdRestAsync(id);
        return Ok(model);
    }

    [HttpGet]
    public async Task<IActionResult> GetAll()
    {
        try
        {
            IEnumerable<IdNameDto> apiConfigs = await _apiConfigService.GetAllRestAsync();

            return Ok(apiConfigs);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, ApiConnectorCoreConstants.LogPrefix + " Failed to retrieve Api Configs.");
            throw;
        }
    }

    [HttpPut()]
    public async Task<IActionResult> Upsert([FromBody] ApiConfigRequestDto model)
    {
        // Invalid input is returned as a 400 ValidationModel listing each invalid property.
        if (!ModelState.IsValid)
        {
            return CreateValidationErrorJson(new ValidationModel(ModelState));
        }

        try
        {
            // An empty or whitespace schema is rejected before any service call; the catch below
            // logs this exception and rethrows it.
            if (string.IsNullOrWhiteSpace(model.SchemaData))
            {
                throw new InvalidOperationException("The connection has no schema; add one before saving.");
            }

            // Existence is checked first so the branch below knows whether to create or update; an
            // ID that is not found is treated as a new config.
            bool isNew = !await _apiConfigService.ExistsRestAsync(model.Id);

            // Parses the schema text into endpoint summaries; both branches store these alongside
            // the config.
            List<RestEndpointRequestSummaryDto> endpoints = await _restSchemaService.GetRestApiSchemaEndpointsAsync(model.SchemaData);

            if (isNew)
            {
                // User.Identity?.Name is null when there is no identity; it is passed on as the
                // acting user either way.
                var id = await _apiConfigService.SaveWithEndpointsRestAsync(model, endpoints, User.Identity?.Name);
                _logger.LogInformation(ApiConnectorCoreConstants.LogPrefix + $" Created new Api Config with ID {id}.");

                return Ok(id);
            }
            else
            {
                // Only updates are guarded this way; a new config can still be saved with zero
                // endpoints.
                if (endpoints.Count == 0)
                {
                    // Updating config without extracted endpoints would silently
                    // discard the user's selection and break user-created endpoint pages.
                    throw new InvalidOperationException("The schema contains no paths; endpoints were not updated.");
                }

                var id = await _apiConfigService.UpdateWithEndpointsRestAsync(model, endpoints, User.Identity?.Name);
                _logger.LogInformation(ApiConnectorCoreConstants.LogPrefix + $" Updated existing Api Config with ID {id}.");

                return Ok(id);
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, ApiConnectorCoreConstants.LogPrefix + " Failed to save Api Config.");
            throw;
        }
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(Guid id)
    {
        try
        {
            // A false result means no record matched and maps to 404. Success returns 204 with no
            // body.
            var isDeleted = await _apiConfigService.SoftDeleteRestAsync(id);

            if (!isDeleted)
            {
                return NotFound(new { Message = $"API Config with ID {id} not found." });
            }

            return NoContent();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed to soft delete API Config {id}", id);
            throw;
        }
    }

    [HttpPost]
    public async Task<string> MakeApiRequest(Uri endpoint, Dictionary<string, string> headers, string requestBody)
    {
        // Posts the body as a SOAP 1.2 envelope (application/soap+xml) to the endpoint the caller
        // supplies. A non-success status throws with the status code; otherwise the raw response
        // text is returned. A new HttpClient is created and disposed on each call.
        using var httpClient = new HttpClient();
        using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, endpoint))
        {
            // Add headers
            foreach (var header in headers)
            {
                // TryAddWithoutValidation skips format checks, but it returns false and drops
                // names that belong on content, such as Content-Type.
                requestMessage.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            // Add SOAP envelope as content
            requestMessage.Content = new StringContent(requestBody, System.Text.Encoding.UTF8, "application/soap+xml");

            // Send request
            HttpResponseMessage response = await httpClient.SendAsync(requestMessage);

            // Check response status
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"Error sending SOAP request: {response.StatusCode}");
            }

            // Return response content
            return await response.Content.ReadAsStringAsync();
        }
    }

    /// <summary>
    /// Test a REST endpoint with customer-provided authentication and get the actual response.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> TestRestEndpoint([FromBody] TestRestEndpointRequest request)
    {
        // Any failure is turned into a 500 JSON body carrying the exception message instead of
        // propagating. This includes a timeout, a network error, an invalid Method string or a
        // relative Url.
        try
        {
            using (var httpClient = new HttpClient())
            {
                // Set timeout
                if (request.TimeoutSeconds.HasValue)
                {
                    // The request model defaults to 30. A null value keeps HttpClient's own
                    // default of 100 seconds, and zero or a negative value throws, which the catch
                    // reports as a 500.
                    httpClient.Timeout = TimeSpan.FromSeconds(request.TimeoutSeconds.Value);
                }

                
                // Set authentication
                if (!string.IsNullOrEmpty(request.AuthMethod) && !string.IsNullOrEmpty(request.AuthToken))
                {
                    // Auth is applied only when both method and token are non-empty; a method that
                    // matches none of the three branches adds no auth header.
                    if (AuthenticationMethods.Is(request.AuthMethod, "Bearer"))
                    {
                        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", request.AuthToken);
                    }
                    else if (AuthenticationMethods.Is(request.AuthMethod, "ApiKey"))
                    {
                        httpClient.DefaultRequestHeaders.Add("X-API-Key", request.AuthToken);
                    }
                    else if (AuthenticationMethods.Is(request.AuthMethod, "Basic"))
                    {
                        // The whole token is encoded as given, so for Basic it must already be
                        // user:password. For example, "user:pass" becomes "dXNlcjpwYXNz".
                        var byteArray = System.Text.Encoding.UTF8.GetBytes(request.AuthToken);
                        var credentials = Convert.ToBase64String(byteArray);
                        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);
                    }
                }
                
                //Create request
                HttpMethod method = new HttpMethod(request.Method.ToUpperInvariant());
                // Method was upper-cased above so that equality with HttpMethod.Post and Put holds
                // for input like "post". The client has no BaseAddress, so Url must be absolute.
                using (var requestMessage = new HttpRequestMessage(method, request.Url))
                {
                    // Add headers
                    if (request.Headers != null)
                    {
                        foreach (var header in request.Headers)
                        {
                            // Content headers such as Content-Type are refused on the request
                            // headers; the body type comes only from ContentType below.
                            requestMessage.Headers.TryAddWithoutValidation(header.Key, header.Value);
                        }
                    }

                    // Respect any caller-supplied User-Agent (e.g. a test scenario needing a browser-like agent);
                    // only fall back to the add-on default when none was provided.
                    if (!requestMessage.Headers.Contains("User-Agent"))
                    {
                        requestMessage.Headers.TryAddWithoutValidation(
                            "User-Agent",
                            OutboundHeaderResolver.DefaultUserAgent);
                    }

                    // Add body if present
                    if (!string.IsNullOrEmpty(request.Body))
                    {
                        // A body is attached only for POST, PUT and PATCH; for GET, DELETE or
                        // other methods it is not sent. A null ContentType falls back to
                        // application/json.
                        if (method == HttpMethod.Post || method == HttpMethod.Put || method.Method.Equals("PATCH", StringComparison.OrdinalIgnoreCase))
                        {
                            requestMessage.Content = new StringContent(request.Body, System.Text.Encoding.UTF8, request.ContentType ?? "application/json");
                        }
                    }

                    // Send request
                    HttpResponseMessage response = await httpClient.SendAsync(requestMessage);
                    // The body is read whatever the status, so error responses are returned to the
                    // caller rather than thrown.
                    var responseContent = await response.Content.ReadAsStringAsync();

                    // Response headers with several values are joined with ", ". Content headers
                    // other than ContentType are left out because only response.Headers is copied.
                    // ContentLength counts characters of the decoded string, not bytes.
                    return CreateSuccessJson(new
                    {
                        StatusCode = (int)response.StatusCode,
                        Status = response.StatusCode.ToString(),
                        IsSuccess = response.IsSuccessStatusCode,
                        Headers = response.Headers.ToDictionary(h => h.Key, h => string.Join(", ", h.Value)),
                        ContentType = response.Content.Headers.ContentType?.ToString(),
                        Content = responseContent,
                        ContentLength = responseContent?.Length ?? 0
                    });
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to test REST endpoint");
            // Serialized with default options, so property names stay PascalCase (Error, Message,
            // IsSuccess), unlike the camel case of CreateSuccessJson.
            return new ContentResult { StatusCode = 500, ContentType = "application/json", Content = JsonSerializer.Serialize(new { Error = "Failed to test REST endpoint", Message = ex.Message, IsSuccess = false }) };
        }
    }
}

/// <summary>
/// Request model for testing REST endpoints.
/// </summary>
public class TestRestEndpointRequest
{
    /// <summary>
    /// Must be an absolute URL; it is parsed when the HttpRequestMessage is built.
    /// </summary>
    public string Url { get; set; } = null!;
    public string Method { get; set; } = "GET"; // GET, POST, PUT, DELETE, PATCH
    public Dictionary<string, string>? Headers { get; set; }
    public string? Body { get; set; }
    public string ContentType { get; set; } = "application/json";
    public string? AuthMethod { get; set; } // Bearer, ApiKey, Basic
    public string? AuthToken { get; set; }
    /// <summary>
    /// Defaults to 30 seconds when omitted from the JSON; an explicit null keeps HttpClient's
    /// default timeout instead.
    /// </summary>
    public int? TimeoutSeconds { get; set; } = 30;
}
