/*
 * Returns the REST headers stored for one API configuration to the admin UI. A single GET endpoint
 * validates the id, asks the header service for that configuration's headers and returns them as
 * plain JSON, logging the outcome.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Obnonia.ApiConnector.Optimizely.Common;
using Obnonia.ApiConnector.Optimizely.Core.Common;
using Obnonia.ApiConnector.Optimizely.Core.Features.Headers.Data.REST;
using Obnonia.ApiConnector.Optimizely.Core.Features.Headers.Service;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Obnonia.ApiConnector.Optimizely.Features.HeaderController;

/// <summary>
/// The headerController object
/// This controller is used for the headers that are defined in the admin view GUI
/// </summary>
[ApiController]
[Authorize(Policy = ApiConnectorUIConstants.AuthorizationPolicy)]
[Route("/obnonia.apiconnector.optimizely/api/v2/[controller]/[action]")]
public class HeaderController : BaseController
{
    private readonly IHeaderService _headerService;
    private readonly ILogger<HeaderController> _logger;

    /// <summary>
    /// Constructs a new HeaderController
    /// </summary>
    /// <param name="service">Injected header service</param>
    /// <param name="logger">Injected Logger</param>
    public HeaderController(
           IHeaderService service,
           ILogger<HeaderController> logger)
    {
        _headerService = service;
        _logger = logger;
    }

    /// <summary>
    /// Retrieves the headers by the apiConfigId
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetAll([FromQuery] Guid? apiConfigId)
    {
        try
        {
            // A missing id and Guid.Empty are both rejected with 400 before the service is called,
            // so the service never receives an empty id from here.
            if (!apiConfigId.HasValue || apiConfigId == Guid.Empty)
            {
                _logger.LogWarning($"{ApiConnectorCoreConstants.LogPrefix} Missing or invalid ApiConfigId parameter.");
                return BadRequest("The 'apiConfigId' query parameter is required.");
            }

            IEnumerable<HeaderResponseDto> headers = await _headerService.GetAllRestAsync(apiConfigId.Value);

            _logger.LogInformation($"{ApiConnectorCoreConstants.LogPrefix} Retrieved Request Configs for ApiConfig {apiConfigId}.");

            // Headers are sent directly through Ok, not through the base controller's success JSON
            // wrapper that other endpoints in the add-on use.
            return Ok(headers);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"{ApiConnectorCoreConstants.LogPrefix} Failed to retrieve Request Configs.");
            // Service failures are logged and rethrown instead of being turned into a response
            // here.
            throw;
        }
    }
}
