/*
 * Reads and saves the add-on's global settings for the REST admin UI. Get returns the stored
 * settings in the success JSON wrapper. Save checks model validation first, then passes the
 * request and the current user name to the settings service. Both actions log failures with the
 * shared prefix and rethrow.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Obnonia.ApiConnector.Optimizely.Common;
using Obnonia.ApiConnector.Optimizely.Core.Common;
using Obnonia.ApiConnector.Optimizely.Core.Features.GlobalSettings.Data;
using Obnonia.ApiConnector.Optimizely.Core.Features.GlobalSettings.Service;
using System;
using System.Threading.Tasks;

namespace Obnonia.ApiConnector.Optimizely.Features.GlobalSettings;

/// <summary>
/// Controller used by the REST Angular UI to retrieve and
/// save the global Obnonia Connect settings.
/// </summary>
[ApiController]
[Authorize(Policy = ApiConnectorUIConstants.AuthorizationPolicy)]
[Route("/obnonia.apiconnector.optimizely/api/[controller]/[action]")]
public sealed class GlobalSettingsController(
    IGlobalSettingsService settingsService,
    ILogger<GlobalSettingsController> logger)
    : BaseController
{
    private readonly IGlobalSettingsService _settingsService = settingsService;
    private readonly ILogger<GlobalSettingsController> _logger = logger;

    /// <summary>
    /// Retrieves the saved global settings
    /// </summary>
    /// <returns>The saved global settings</returns>
    [HttpGet]
    public async Task<IActionResult> Get()
    {
        try
        {
            var result = await _settingsService.GetAsync();
            return CreateSuccessJson(result);
        }
        catch(Exception ex)
        {
            _logger.LogError(ex, ApiConnectorCoreConstants.LogPrefix + " Failed to retrieve Obnonia Connect settings.");
            throw;
        }
    }

    /// <summary>
    /// Saves the global settings
    /// </summary>
    /// <param name="request">The global settings to save</param>
    /// <returns>Empty result</returns>
    [HttpPost]
    public async Task<IActionResult> Save(GlobalSettingsRequest request)
    {
        // Invalid input returns the validation error JSON built from ModelState and never reaches
        // the service.
        if (!ModelState.IsValid)
        {
            return CreateValidationErrorJson(new Optimizely.Common.Validation.ValidationModel(ModelState));
        }

        try
        {
            // The user name may be null when the identity has none, and the service receives it as
            // is.
            await _settingsService.SaveAsync(request, User.Identity?.Name);
            // A successful save answers with an empty 200, so the client must call Get to see the
            // stored values.
            return Ok();
        }
        catch(Exception ex)
        {
            _logger.LogError(ex, ApiConnectorCoreConstants.LogPrefix + " Failed to save Obnonia Connect settings.");
            throw;
        }
    }
}
