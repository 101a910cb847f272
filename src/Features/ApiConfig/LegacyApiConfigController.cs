/*
 * Serves the older apiconfig routes under the add-on policy, using the config service's non-REST
 * methods and BaseController's JSON helpers. It looks up a config by string ID, lists all configs
 * and saves through SaveAsync without the schema and endpoint steps of the v2 Upsert. Each of
 * these logs and rethrows on failure. MakeApiRequest posts a SOAP envelope in the same way as in
 * the v2 controller.
 */
using System.Net.Http.Headers;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;

using Obnonia.ApiConnector.Optimizely.Common;
using Obnonia.ApiConnector.Optimizely.Common.Validation;
using Obnonia.ApiConnector.Optimizely.Core.Common;
using Obnonia.ApiConnector.Optimizely.Core.Common.Data;
using Obnonia.ApiConnector.Optimizely.Core.Features.ApiConfig.Data;
using Obnonia.ApiConnector.Optimizely.Core.Features.ApiConfig.Service;

namespace Obnonia.ApiConnector.Optimizely.Features.ApiConfig;

[ApiController]
[Authorize(Policy = ApiConnectorUIConstants.AuthorizationPolicy)]
[Route("/obnonia.apiconnector.optimizely/api/apiconfig/[action]")]
public sealed class LegacyApiConfigController : BaseController
{
    private readonly IApiConfigService _apiConfigService;
    private readonly ILogger<LegacyApiConfigController> _logger;

    public LegacyApiConfigController(IApiConfigService service, ILogger<LegacyApiConfigController> logger)
    {
        _apiConfigService = service;
        _logger = logger;
    }

    [HttpGet]
    [ActionName(nameof(GetByIdAsync))]
    public async Task<IActionResult> GetByIdAsync(string id)
    {
        try
        {
            var model = await _apiConfigService.GetByIdAsync(id);

            if (model == null)
            {
                // A missing config raises NotFoundException, which the catch logs and rethrows;
                // the resulting HTTP status depends on how the pipeline handles that exception.
                throw new NotFoundException($"ApiConfig with ID {id} not found.");
            }

            return CreateSuccessJson(model);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, ApiConnectorCoreConstants.LogPrefix + " Failed to retrieve Api Config.");
            throw;
        }
    }

    [HttpGet]
    public async Task<IActionResult> GetAll()
    {
        try
        {
            IEnumerable<ApiConfigResponseModel> apiConfigs = await _apiConfigService.GetAllAsync();

            return CreateSuccessJson(apiConfigs);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, ApiConnectorCoreConstants.LogPrefix + " Failed to retrieve Api Configs.");
            throw;
        }
    }

    [HttpPost]
    public async Task<IActionResult> Upsert([FromBody] ApiConfigRequestModel model)
    {
        if (!ModelState.IsValid)
        {
            return CreateValidationErrorJson(new ValidationModel(ModelState));
        }

        try
        {
            // The model goes straight to SaveAsync with the acting user's name, which may be null;
            // no schema is parsed and no endpoints are extracted here.
            var id = await _apiConfigService.SaveAsync(model, User.Identity?.Name);

            return CreateSuccessJson(id);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, ApiConnectorCoreConstants.LogPrefix + " Failed to save Api Config.");
            throw;
        }
    }

    [HttpPost]
    public async Task<string> MakeApiRequest(Uri endpoint, Dictionary<string, string> headers, string requestBody)
    {
        // Same SOAP pass-through as in ApiConfigController: a non-success status throws
        // HttpRequestException, which is not caught in this method, and the raw response text is
        // returned otherwise.
        using var httpClient = new HttpClient();
        using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, endpoint))
        {
            // Add headers
            foreach (var header in headers)
            {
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
}
