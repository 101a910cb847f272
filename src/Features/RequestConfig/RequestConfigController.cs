/*
 * Serves the versioned REST routes for request configs under one API connection: listing full or
 * summary configs, reading, creating, updating and soft-deleting one, and test-calling its outside
 * service. Create is the involved path. It loads the connection's stored schema, looks up the
 * chosen endpoint, pulls that endpoint's properties and placeholder body from the schema, and then
 * has the request-config service write the config with its children, either as an update or as a
 * new record. The list actions reject a missing connection id with 400, and Get and Delete answer
 * 404 when nothing is found. Every action logs failures with the library's log prefix and rethrows
 * them.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Obnonia.ApiConnector.Optimizely.Common;
using Obnonia.ApiConnector.Optimizely.Core.Common;
using Obnonia.ApiConnector.Optimizely.Core.Features.ApiClient.Service;
using Obnonia.ApiConnector.Optimizely.Core.Features.ApiConfig.Service;
using Obnonia.ApiConnector.Optimizely.Core.Features.RequestConfig.Data.REST;
using Obnonia.ApiConnector.Optimizely.Core.Features.RequestConfig.Service;
using Obnonia.ApiConnector.Optimizely.Core.Features.RestEndpoint.Service;
using Obnonia.ApiConnector.Optimizely.Core.Features.RestSchema.Service;

namespace Obnonia.ApiConnector.Optimizely.Features.RequestConfig;

/// <summary>
/// Provides the unique Management endpoint for Request Configurations using REST API.
/// </summary>
[ApiController]
[Authorize(Policy = ApiConnectorUIConstants.AuthorizationPolicy)]
[Route("/obnonia.apiconnector.optimizely/api/v2/[controller]/[action]")]
public class RequestConfigController : BaseController
{
    private readonly IRequestConfigService _requestConfigService;
    private readonly IRestEndpointService _restEndpointService;
    private readonly IApiConfigService _apiConfigService;
    private readonly IApiClientService _apiClientService;
    private readonly IRestSchemaService _restSchemaService;
    private readonly ILogger<RequestConfigController> _logger;

    /// <summary>
    /// Constructor for RequestConfigController.
    /// </summary>
    public RequestConfigController(
        IRequestConfigService service,
        IRestEndpointService restEndpointService,
        IApiConfigService apiConfigService,
        IRestSchemaService restSchemaService,
        ILogger<RequestConfigController> logger,
        IApiClientService apiClientService)
    {
        _requestConfigService = service;
        _restEndpointService = restEndpointService;
        _apiConfigService = apiConfigService;
        _restSchemaService = restSchemaService;
        _logger = logger;
        _apiClientService = apiClientService;
    }

    /// <summary>
    /// Gets all Request Configurations with full details, filtered by ApiConfigId (required).
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetAll([FromQuery] Guid? apiConfigId)
    {
        try
        {
            // The id is nullable, so an absent query value binds to null instead of failing. Both
            // null and Guid.Empty are rejected with 400 before the service is called, so the
            // service only receives a non-empty connection id.
            if (apiConfigId == null || apiConfigId == Guid.Empty)
            {
                _logger.LogWarning($"{ApiConnectorCoreConstants.LogPrefix} Missing or invalid ApiConfigId parameter.");
                return BadRequest("The 'apiConfigId' query parameter is required.");
            }

            var list = await _requestConfigService.GetAllRestAsync(apiConfigId.Value);

            _logger.LogInformation($"{ApiConnectorCoreConstants.LogPrefix} Retrieved Request Configs for ApiConfig {apiConfigId}.");
            return Ok(list);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{ApiConnectorCoreConstants.LogPrefix} Failed to retrieve Request Configs.");
            throw;
        }
    }

    /// <summary>
    /// Gets a single Request Configuration by ID.
    /// </summary>
    [HttpGet("{id}")]
    public async Task<IActionResult> Get(Guid id)
    {
        try
        {
            // With the controller template this route resolves to .../v2/RequestConfig/Get/{id}. A
            // null from the service becomes a 404 with a message and is logged as a warning, so a
            // missing id never reaches the catch block.
            var requestConfig = await _requestConfigService.GetByIdRestAsync(id);
            if (requestConfig == null)
            {
                _logger.LogWarning($"{ApiConnectorCoreConstants.LogPrefix} RequestConfig with ID {id} not found.");
                return NotFound($"RequestConfig with ID {id} not found.");
            }

            return Ok(requestConfig);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{ApiConnectorCoreConstants.LogPrefix} Failed to retrieve Api Config.");
            throw;
        }
    }

    /// <summary>
    /// Gets basic Request Configurations (summary info only) for dropdowns or lists.
    /// Requires ApiConfigId as query parameter.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetAllBasic([FromQuery] Guid? apiConfigId)
    {
        try
        {
            // Uses the same required-id guard as GetAll; only the service call differs, and it
            // returns the summary form of each config.
            if (apiConfigId == null || apiConfigId == Guid.Empty)
            {
                _logger.LogWarning($"{ApiConnectorCoreConstants.LogPrefix} Missing or invalid ApiConfigId parameter.");
                return BadRequest("The 'apiConfigId' query parameter is required.");
            }

            var list = await _requestConfigService.GetAllBasicRestAsync(apiConfigId.Value);

            _logger.LogInformation($"{ApiConnectorCoreConstants.LogPrefix} Retrieved Basic Request Configs for ApiConfig {apiConfigId}.");
            return Ok(list);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{ApiConnectorCoreConstants.LogPrefix} Failed to retrieve Basic Request Configs.");
            throw;
        }
    }

    /// <summary>
    /// Creates or updates a Request Configuration and automatically generates request schema mapping + properties.
    /// Uses stored schema and the selected endpoint.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Create([FromBody] RequestConfigCreateRequestDto model)
    {
        // A validation failure returns early, before any schema or endpoint lookup runs.
        if (!ModelState.IsValid)
        {
            return CreateValidationErrorJson(new Common.Validation.ValidationModel(ModelState));
        }

        try
        {
            // The schema is loaded first because the endpoint details below are read out of it,
            // not out of the endpoint record.
            var schemaData = await _apiConfigService.GetSchemaDataRestAsync(model.ApiConfigId);

            var endpoint = await _restEndpointService.GetByIdRestAsync(model.RestEndpointId);
            // A missing endpoint raises NotFoundException, which the catch logs and rethrows, so
            // no config is written for an endpoint that is absent from the connection's schema.
            if (endpoint == null)
            {
                throw new NotFoundException(
                    "The selected endpoint no longer exists in the connection's schema. Select a different endpoint.");
            }

            // The endpoint's path and method select the entry in the stored schema. The resulting
            // Properties and PlaceholderBody are passed to whichever branch runs below, so create
            // and update both take their children from the current schema.
            var details = await _restSchemaService.FetchEndpointDetailsFromSchema(
                schemaData, endpoint.Path, endpoint.Method, false);

            // Guid.Empty in RequestConfigId selects creation, and any other value selects an
            // update of that id. Either branch returns the id from the service as the 200 body.
            if (model.RequestConfigId != Guid.Empty)
            {
                // Update existing
                var updatedId = await _requestConfigService.UpdateRequestConfigWithChildrenRestAsync(
                    model.RequestConfigId,
                    model.ApiConfigId,
                    model.RestEndpointId,
                    details.Properties,
                    details.PlaceholderBody,
                    User.Identity?.Name);

                _logger.LogInformation($"{ApiConnectorCoreConstants.LogPrefix} Updated RequestConfig with ID {updatedId} (ApiConfig: {model.ApiConfigId}).");
                return Ok(updatedId);
            }
            else
            {
                // Create new
                var requestConfigId = await _requestConfigService.CreateRequestConfigWithChildrenRestAsync(
                    model.ApiConfigId,
                    model.RestEndpointId,
                    details.Properties,
                    details.PlaceholderBody,
                    User.Identity?.Name);

                _logger.LogInformation($"{ApiConnectorCoreConstants.LogPrefix} Created new RequestConfig with ID {requestConfigId} (ApiConfig: {model.ApiConfigId}).");
                return Ok(requestConfigId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{ApiConnectorCoreConstants.LogPrefix} Failed to create or update RequestConfig.");
            throw;
        }
    }

    /// <summary>
    /// Updates an existing Request Configuration.
    /// </summary>
    [HttpPut]
    public async Task<IActionResult> Update([FromBody] RequestConfigUpdateRequestDto model)
    {
        if (!ModelState.IsValid)
        {
            return CreateValidationErrorJson(new Common.Validation.ValidationModel(ModelState));
        }

        try
        {
            // Unlike the other writes, a missing identity name is replaced with an empty string
            // before it reaches the service. The model carries its own id, so the route has no id
            // segment.
            var result = await _requestConfigService.UpdateRestAsync(model, User.Identity?.Name ?? string.Empty);

            _logger.LogInformation($"{ApiConnectorCoreConstants.LogPrefix} Updated Request Config with ID {model.Id}.");
            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{ApiConnectorCoreConstants.LogPrefix} Failed to update Request Config.");
            throw;
        }
    }

    /// <summary>
    /// Soft deletes a Request Configuration.
    /// </summary>
    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(Guid id)
    {
        try
        {
            // The service reports whether the config was found and soft-deleted. False gives a 404
            // with a message object, and true gives an empty 204.
            var result = await _requestConfigService.SoftDeleteRestAsync(id);
            if (!result)
            {
                return NotFound(new { Message = $"Request Config with ID {id} not found." });
            }

            return NoContent();
        }
        catch (Exception ex)
        {
            // The id is passed as a structured log argument instead of being interpolated, so it
            // is recorded under the named id field.
            _logger.LogError(ex, "Failed to soft delete Request Config {id}", id);
            throw;
        }
    }

    /// <summary>
    /// The :guid constraint means only a GUID-shaped segment matches
    /// .../v2/RequestConfig/TestApiRequest/{id}; other values never reach this action.
    /// </summary>
    [HttpGet("{id:guid}")]
    public async Task<IActionResult> TestApiRequest([FromRoute] Guid id)
    {
        try
        {
            // Calls the outside service described by the stored config and returns its response as
            // the body. A null response is rethrown as InvalidOperationException after logging.
            var response = await _apiClientService.CallApiAsync(id)
                       ?? throw new InvalidOperationException($"RequestConfig with ID {id} not found.");

            return Ok(response);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{ApiConnectorCoreConstants.LogPrefix} Failed to retrieve Request Config.");
            throw;
        }
    }
}
