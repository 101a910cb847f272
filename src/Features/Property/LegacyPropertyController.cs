/*
 * Serves the older property routes: saving a set of properties against a request-schema mapping
 * id, and listing the properties saved for one. Both actions pass the mapping id straight from the
 * query to the property service, then log any failure with the library's prefix and rethrow it.
 * The save action first returns a validation error for an invalid body.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Obnonia.ApiConnector.Optimizely.Common;
using Obnonia.ApiConnector.Optimizely.Core.Common;
using Obnonia.ApiConnector.Optimizely.Core.Features.Property.Data;
using Obnonia.ApiConnector.Optimizely.Core.Features.Property.Service;

namespace Obnonia.ApiConnector.Optimizely.Features.Property;

/// <summary>
/// Provides unique endpoint for handling properties which had no any mapping
/// </summary>
[ApiController]
[Authorize(Policy = ApiConnectorUIConstants.AuthorizationPolicy)]
[Route("/obnonia.apiconnector.optimizely/api/property/[action]")]
public class LegacyPropertyController : BaseController
{
    private readonly IPropertyService _propertyService;
    private readonly ILogger<PropertyController> _logger;

    /// <summary>
    /// LegacyPropertyController constructor
    /// </summary>
    /// <param name="service"><see cref="IPropertyService"/></param>
    /// <param name="logger"></param>
    public LegacyPropertyController(IPropertyService service, ILogger<PropertyController> logger)
    {
        _propertyService = service;
        _logger = logger;
    }

    /// <summary>
    /// Upserts  properties in the database.
    /// </summary>
    /// <param name="model"></param>
    /// <param name="RequestConfigRequestSchemaMappingId">RequestConfigRequestSchemaMappingId</param>
    [HttpPost]
    public async Task<IActionResult> Upsert([FromBody] PropertiesRequestModel model, Guid RequestConfigRequestSchemaMappingId)
    {

        if (!ModelState.IsValid)
        {
            return CreateValidationErrorJson(new Common.Validation.ValidationModel(ModelState));
        }
        try
        {
            // The mapping id comes from the query string and the properties come from the body.
            // The save returns no value, so success is an empty 200.
            await _propertyService.SaveAsync(model, RequestConfigRequestSchemaMappingId, User.Identity?.Name);
            return Ok();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{ApiConnectorCoreConstants.LogPrefix} Failed to save Properties.");
            throw;
        }
    }

    /// <summary>
    /// Gets all Properties from the database.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetAllByMappingId(Guid RequestConfigRequestSchemaMappingId)
    {
        try
        {
            // A null result is rethrown as InvalidOperationException after logging. A non-null
            // result, even an empty collection, is returned as a success.
            var properties = await _propertyService.GetAllByMappingIdAsync(RequestConfigRequestSchemaMappingId)
                ?? throw new InvalidOperationException($"Properties with mapping ID {RequestConfigRequestSchemaMappingId} not found.");


            return CreateSuccessJson(properties);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{ApiConnectorCoreConstants.LogPrefix} Failed to retrieve properties.");
            throw;
        }
    }
}
