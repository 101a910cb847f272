/*
 * Lists the REST endpoint configurations that belong to one API configuration, behind the add-on's
 * authorization policy. A missing or empty id is logged as a warning and rejected with a 400.
 * Otherwise the service result is returned as JSON, and failures are logged and rethrown.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Obnonia.ApiConnector.Optimizely.Common;
using Obnonia.ApiConnector.Optimizely.Core.Common;
using Obnonia.ApiConnector.Optimizely.Core.Features.RestEndpoint.Service;

namespace Obnonia.ApiConnector.Optimizely.Features.RestEndpoint;

[Authorize(Policy = ApiConnectorUIConstants.AuthorizationPolicy)]
[Route("/obnonia.apiconnector.optimizely/api/v2/[controller]/[action]")]
public class RestEndpointController : BaseController
{
    private readonly IRestEndpointService _restEndpointService;
    private readonly ILogger<RestEndpointController> _logger;
    
    public RestEndpointController(IRestEndpointService service, ILogger<RestEndpointController> logger)
    {
        _restEndpointService = service;
        _logger = logger;
    }

    [HttpGet]
    public async Task<IActionResult> GetAll([FromQuery] Guid? apiConfigId)
    {
        // An absent parameter and an all-zero GUID are both rejected. A malformed value also
        // leaves the nullable id empty after binding, so it ends here too.
        if (!apiConfigId.HasValue || apiConfigId == Guid.Empty)
        {
            _logger.LogWarning(ApiConnectorCoreConstants.LogPrefix + " Missing or invalid ApiConfigId parameter.");
            return BadRequest("The 'apiConfigId' query parameter is required.");
        }

        try
        {
            var configs = await _restEndpointService.GetAllRestAsync(apiConfigId.Value);
            // The interpolated Guid? prints its value in the log message.
            _logger.LogInformation($"{ApiConnectorCoreConstants.LogPrefix} Retrieved Request Configs for ApiConfig {apiConfigId}.");
            return Ok(configs);
        }
        catch (Exception e)
        {
            _logger.LogError(e, ApiConnectorCoreConstants.LogPrefix + " Failed to retrieve Request Configs.");
            // A bare throw keeps the original stack trace after logging.
            throw;
        }
    }
}
