/*
 * Serves the versioned property routes, where callers name a request config and the controller
 * resolves that config's schema mapping id before reading or writing properties. Listing and
 * saving both run that lookup on the request-config service and then call the property service
 * with the mapping id. Saving returns 404 when no mapping is found. Both actions log failures with
 * the library's prefix and rethrow them.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Obnonia.ApiConnector.Optimizely.Common;
using Obnonia.ApiConnector.Optimizely.Core.Common;
using Obnonia.ApiConnector.Optimizely.Core.Features.Property.Data.REST;
using Obnonia.ApiConnector.Optimizely.Core.Features.Property.Service;
using Obnonia.ApiConnector.Optimizely.Core.Features.RequestConfig.Service;


namespace Obnonia.ApiConnector.Optimizely.Features.Property;

/// <summary>
/// Provides unique endpoint for handling properties which had no any mapping
/// </summary>
[ApiController]
[Authorize(Policy = ApiConnectorUIConstants.AuthorizationPolicy)]
[Route("/obnonia.apiconnector.optimizely/api/v2/[controller]/[action]")]
public class PropertyController : BaseController
{
    private readonly IPropertyService _propertyService;
    private readonly IRequestConfigService _requestConfigService;
    private readonly ILogger<PropertyController> _logger;

    /// <summary>
    /// PropertyController constructor
    /// </summary>
    /// <param name="service"><see cref="IPropertyService"/></param>
    /// <param name="logger"></param>
    /// <param name="requestConfigService"></param>
    public PropertyController(IPropertyService service, IRequestConfigService requestConfigService,  ILogger<PropertyController> logger)
    {
        _propertyService = service;
        _requestConfigService = requestConfigService;
        _logger = logger;
    }
    
    /// <summary>
    /// Gets all Properties from the database.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetAll([FromQuery] Guid? requestConfigId)
    {
        try
        {
            // Null and Guid.Empty are both refused with 400, so the mapping lookup below only runs
            // for a concrete config id.
            if (requestConfigId == null || requestConfigId == Guid.Empty)
            {
                _logger.LogWarning($"{ApiConnectorCoreConstants.LogPrefix} Missing or invalid RequestConfigId parameter.");
                return BadRequest("The 'requestConfigId' query parameter is required.");
            }
            
            // Properties are looked up by mapping and not by config, so the config id is first
            // turned into its mapping id, and the list for that mapping is returned.
            var mappingId = await _requestConfigService.GetMappingIdRestAsync(requestConfigId.Value);
            var list = await _propertyService.GetPropertiesByMappingIdRestAsync(mappingId);

            return Ok(list);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{ApiConnectorCoreConstants.LogPrefix} Failed to retrieve Properties.");
            throw;
        }
    }

    /// <summary>
    /// Upserts  properties in the database.
    /// </summary>
    /// <param name="requestConfigId"> The RequestConfig ID to associate properties with through mapping</param>
    /// <param name="properties">Collection of properties to save or update</param>
    [HttpPut("{requestConfigId}")]
    public async Task<IActionResult> Upsert(
        Guid requestConfigId,
        [FromBody] ICollection<PropertyUpdateRequestDto> properties)
    {
        // The config id comes from the route and the properties from the body; an invalid body
        // returns before any lookup.
        if (!ModelState.IsValid)
        {
            return CreateValidationErrorJson(new Common.Validation.ValidationModel(ModelState));
        }
        try
        {
            var mappingId = await _requestConfigService.GetMappingIdRestAsync(requestConfigId);
            // Guid.Empty from the lookup means the config has no mapping. Answering 404 here keeps
            // the properties from being saved against an empty mapping id.
            if (mappingId == Guid.Empty)
            {
                _logger.LogWarning($"{ApiConnectorCoreConstants.LogPrefix} No mapping found for RequestConfig {requestConfigId}");
                return NotFound(new { message = $"No mapping found for RequestConfig {requestConfigId}." });
            }
            
            // The whole collection goes to the service together with the mapping id and the
            // caller's name, which may be null. Success returns an empty 200.
            await _propertyService.SaveRestAsync(
                properties,
                mappingId,
                User.Identity?.Name);
            
            return Ok();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{ApiConnectorCoreConstants.LogPrefix} Failed to save Properties.");
            throw;
        }
    }
}
