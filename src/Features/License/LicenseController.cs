/*
 * Serves the license status to the admin UI through a single GET endpoint behind the add-on
 * policy, which asks the license gate for the current status and returns it in the base
 * controller's success JSON.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Obnonia.ApiConnector.Optimizely.Common;
using Obnonia.ApiConnector.Optimizely.Core.Common;
using Obnonia.ApiConnector.Optimizely.Core.Features.License.Service;
using System;
using System.Threading.Tasks;

namespace Obnonia.ApiConnector.Optimizely.Features.License;

/// <summary>
/// Endpoint that returns the current license status for the embedded UI
/// </summary>
[ApiController]
[Authorize(Policy = ApiConnectorUIConstants.AuthorizationPolicy)]
[Route("/obnonia.apiconnector.optimizely/api/v2/[controller]/[action]")]
public sealed class LicenseController(
    ILicenseGate licenseGate,
    ILogger<LicenseController> logger) : BaseController
{
    private readonly ILicenseGate _licenseGate = licenseGate;
    private readonly ILogger<LicenseController> _logger = logger;

    /// <summary>
    /// Retrieves the current license status
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Status()
    {
        try
        {
            return CreateSuccessJson(await _licenseGate.GetStatusAsync());
        }
        catch (Exception ex)
        {
            // A failed lookup is logged with the shared log prefix and rethrown, so the caller
            // gets an error rather than a status.
            _logger.LogError(ex, ApiConnectorCoreConstants.LogPrefix + " Failed to retrieve license status.");
            throw;
        }
    }
}
