/*
 * Saves request schemas for the admin UI, behind the add-on's policy and hidden from API explorer.
 * An invalid model is answered with validation error JSON. Otherwise the model and the current
 * user's name go to the service, and the returned schema is wrapped as success JSON. Failures are
 * logged and rethrown.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Obnonia.ApiConnector.Optimizely.Common;
using Obnonia.ApiConnector.Optimizely.Common.Validation;
using Obnonia.ApiConnector.Optimizely.Core.Common;
using Obnonia.ApiConnector.Optimizely.Core.Features.RequestSchema.Data;
using Obnonia.ApiConnector.Optimizely.Core.Features.RequestSchema.Service;

namespace Obnonia.ApiConnector.Optimizely.Features.RequestSchema;

[ApiExplorerSettings(IgnoreApi = true)]
[Authorize(Policy = ApiConnectorUIConstants.AuthorizationPolicy)]
[Route("/obnonia.apiconnector.optimizely/api/[controller]/[action]")]
public class RequestSchemaController : BaseController
{
    private readonly IRequestSchemaService _requestSchemaService;
    private readonly ILogger<RequestSchemaController> _logger;

    public RequestSchemaController(IRequestSchemaService service, 
        ILogger<RequestSchemaController> logger)
    {
        _requestSchemaService = service;
        _logger = logger;
    }

    [HttpPost]
    public async Task<IActionResult> Upsert([FromBody] RequestSchemaRequestModel model)
    {
        // Invalid model state returns the validation errors without calling the service, so
        // nothing is stored.
        if (!ModelState.IsValid)
            return CreateValidationErrorJson(new ValidationModel(ModelState));

        try
        {
             // The user name may be null and is passed on unchanged. The service's returned
             // schema, not the incoming model, is what the client receives.
             var schema =  await _requestSchemaService.SaveAsync(model, User.Identity?.Name);
             return CreateSuccessJson(schema);
        }
        catch (Exception e)
        {
            _logger.LogError(e, ApiConnectorCoreConstants.LogPrefix + " Failed to save Request Schema.");
            throw;
        }
    }
}
