/*
 * Serves the older, action-named request-config routes: reading configs by id, listing them,
 * saving configs and their schema mappings, test-calling the outside service of a stored config,
 * and looking a config up by property id. Each action awaits one call on the request-config
 * service or the API client service and wraps the result, so the controller keeps no state beyond
 * the injected services. Every action logs any failure with the library's log prefix and rethrows
 * it unchanged, leaving the response for that case to the rest of the pipeline. The save actions
 * check model-state validity before calling the service.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Obnonia.ApiConnector.Optimizely.Common;
using Obnonia.ApiConnector.Optimizely.Core.Common;
using Obnonia.ApiConnector.Optimizely.Core.Features.ApiClient.Service;
using Obnonia.ApiConnector.Optimizely.Core.Features.RequestConfig.Data;
using Obnonia.ApiConnector.Optimizely.Core.Features.RequestConfig.Service;

namespace Obnonia.ApiConnector.Optimizely.Features.RequestConfig;

/// <summary>
/// provided unique endpoint for handling request configurations.
/// </summary>
[ApiController]
[Authorize(Policy = ApiConnectorUIConstants.AuthorizationPolicy)]
[Route("/obnonia.apiconnector.optimizely/api/requestconfig/[action]")]
public class LegacyRequestConfigController : BaseController
{
    private readonly IRequestConfigService _requestConfigService;
    private readonly ILogger<LegacyRequestConfigController> _logger;
    /// <summary>
    /// Used only by MakeApiRequest, which calls the outside service for a stored config instead of
    /// reading the config itself.
    /// </summary>
    private readonly IApiClientService _apiClientService;

    /// <summary>
    /// LegacyRequestConfigController constructor
    /// </summary>
    /// <param name="service"><see cref="IRequestConfigService"/></param>
    /// <param name="logger"></param>
    public LegacyRequestConfigController(IRequestConfigService service, ILogger<LegacyRequestConfigController> logger, IApiClientService apiClientService)
    {
        _requestConfigService = service;
        _logger = logger;
        _apiClientService = apiClientService;
    }
    /// <summary>
    /// Gets a Request Config by its unique identifier.
    /// </summary>
    /// <param name="id">The ID of the Request Config to retrieve.</param>
    [HttpGet]
    [ActionName(nameof(GetByIdAsync))]
    public async Task<IActionResult> GetByIdAsync(string id)
    {
        try
        {
            // A null result from the service becomes an InvalidOperationException, which the catch
            // below logs and rethrows, so a missing id ends as a failure instead of an empty
            // success body.
            var requestConfig = await _requestConfigService.GetByIdAsync(id)
                ?? throw new InvalidOperationException($"RequestConfig with ID {id} not found.");

            return CreateSuccessJson(requestConfig);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{ApiConnectorCoreConstants.LogPrefix} Failed to retrieve Request Config.");
            throw;
        }
    }
    
    /// <summary>
    /// Gets all Request Configs for a given property id.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> getAllRequestConfigs(Guid id)
    {
        try
        {
            

            var requestConfigs = await _requestConfigService.GetAllByIdAsync(id)
                ?? throw new InvalidOperationException($"RequestConfig with ID {id} not found.");

            return CreateSuccessJson(requestConfigs);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{ApiConnectorCoreConstants.LogPrefix} Failed to retrieve Request Config.");
            throw;
        }
    }
    /// <summary>
    /// Gets all Request Configs from the database.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetAll()
    {
        try
        {
            var requestConfig = await _requestConfigService.GetAllAsync();
            return CreateSuccessJson(requestConfig);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{ApiConnectorCoreConstants.LogPrefix} Failed to retrieve Request Configs.");
            throw;
        }
    }

    /// <summary>
    /// Upserts  a Request Config in the database.
    /// </summary>
    /// <param name="model"></param>
    [HttpPost]
    public async Task<IActionResult> Upsert([FromBody] RequestConfigRequestModel model)
    {
        // An invalid body returns the validation error response without calling the service, so
        // nothing is saved from a partly bound model.
        if (!ModelState.IsValid)
        {
            return CreateValidationErrorJson(new Common.Validation.ValidationModel(ModelState));
        }

        try
        {
            // The caller's identity name is passed as the author and may be null when the
            // principal has no name; the id returned by the service is sent back to the client.
            var id = await _requestConfigService.SaveAsync(model, User.Identity?.Name);
            return CreateSuccessJson(id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{ApiConnectorCoreConstants.LogPrefix} Failed to save Request Config.");
            throw;
        }
    }

    /// <summary>
    /// Upserts  a Request Mapping in the database.
    /// </summary>
    /// <param name="model"></param>
    [HttpPost]
    public async Task<IActionResult> UpsertMapping([FromBody] RequestConfigRequestSchemaMappingRequestModel model)
    {
        if (!ModelState.IsValid)
        {
            return CreateValidationErrorJson(new Common.Validation.ValidationModel(ModelState));
        }

        try
        {
            // Follows the same flow as Upsert, but saves the mapping through SaveMappingAsync and
            // logs failures with the UI constants' prefix.
            var id = await _requestConfigService.SaveMappingAsync(model, User.Identity?.Name);
            return CreateSuccessJson(id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{ApiConnectorUIConstants.LogPrefix} Failed to save Request Mapping.");
            throw;
        }
    }

    /// <summary>
    /// Calls the external API described by the given Request Config.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> MakeApiRequest(Guid requestConfigId, string url)
    {
        try
        {


            // The whole outbound call is handed to CallApiAsync; a null response is treated like a
            // missing config and rethrown as InvalidOperationException after logging.
            var requestConfig = await _apiClientService.CallApiAsync(requestConfigId)
                ?? throw new InvalidOperationException($"RequestConfig with ID {requestConfigId} not found.");

            return CreateSuccessJson(requestConfig);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{ApiConnectorCoreConstants.LogPrefix} Failed to retrieve Request Config.");
            throw;
        }
    }

    /// <summary>
    /// The attribute template is appended to the controller route, giving
    /// .../requestconfig/getRequestConfigByPropertyId/{propertyId}, so the id travels as a path
    /// segment and not as a query value like the other actions here.
    /// </summary>
    [HttpGet("{propertyId}")]
    public async Task<IActionResult> getRequestConfigByPropertyId(Guid propertyId)
    {
        try
        {
            var requestConfig = await _requestConfigService.GetRequestConfigByPropertyId(propertyId)
                ?? throw new InvalidOperationException($"RequestConfig with propertyId {propertyId} not found.");

            // The config is returned through Ok and not through the base controller's
            // CreateSuccessJson helper, so the body is the serialized config as it stands.
            return Ok(requestConfig);

        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{ApiConnectorCoreConstants.LogPrefix} Failed to retrieve Request Config.");
            throw;
        }
    }


}
