/*
 * Exposes transform operations to the admin UI behind the add-on's authorization policy and keeps
 * them out of API explorer listings. Each action forwards its inputs to the injected transform
 * service and wraps the result with the base controller's success JSON. Failures are logged with
 * the shared log prefix and then rethrown, so the pipeline still sees the exception. The save and
 * delete actions check model state first and pass the current user's name to the service.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Obnonia.ApiConnector.Optimizely.Common;
using Obnonia.ApiConnector.Optimizely.Common.Validation;
using Obnonia.ApiConnector.Optimizely.Core.Common;
using Obnonia.ApiConnector.Optimizely.Core.Features.Transform.Data;
using Obnonia.ApiConnector.Optimizely.Core.Features.Transform.Service;

namespace Obnonia.ApiConnector.Optimizely.Features.Transform;

[ApiExplorerSettings(IgnoreApi = true)]
[Authorize(Policy = ApiConnectorUIConstants.AuthorizationPolicy)]
[Route("/obnonia.apiconnector.optimizely/api/[controller]/[action]")]
public class TransformController : BaseController
{
    private readonly ITransformService _transformService;
    private readonly ILogger<TransformController> _logger;

    public TransformController(ITransformService transformService, ILogger<TransformController> logger)
    {
        _transformService = transformService;
        _logger = logger;
    }

    [HttpPost]
    public async Task<IActionResult> Transform(string transformerId, string xmlDoc, string inputData, string nodePath)
    {
        try
        {
            // The service's result is wrapped by CreateSuccessJson from the base controller rather
            // than returned raw.
            return CreateSuccessJson(await _transformService.Transform(transformerId, xmlDoc, inputData, nodePath));
        }
        catch (Exception e)
        {
            _logger.LogError(e, ApiConnectorCoreConstants.LogPrefix + " Failed to transform inputData.");
            // A bare throw rethrows the same exception with its original stack trace after it has
            // been logged.
            throw;
        }
    }

    [HttpGet]
    public async Task<IActionResult> GetTransformsList()
    {
        try
        {
            return CreateSuccessJson(await _transformService.GetTransformsListAsync());
        }
        catch (Exception e)
        {
            _logger.LogError(e, ApiConnectorCoreConstants.LogPrefix + " Failed to find transforms.");
            throw;
        }
    }

    [HttpGet]
    public async Task<IActionResult> GetAllByMappingId(Guid RequestConfigRequestSchemaMappingId)
    {
        try
        {
            // The mapping id is bound from the request by its parameter name, because it has no
            // source attribute.
            return CreateSuccessJson(await _transformService.GetTransformsByMappingId(RequestConfigRequestSchemaMappingId));
        }
        catch (Exception e)
        {
            _logger.LogError(e, ApiConnectorCoreConstants.LogPrefix + " Failed to find transforms.");
            throw;
        }
    }

    [HttpPost]
    public async Task<IActionResult> Upsert([FromBody] TransformsRequestModel model, Guid RequestConfigRequestSchemaMappingId)
    {
        // When binding or validation fails, the validation errors are returned as JSON and the
        // service is never called, so nothing is saved.
        if (!ModelState.IsValid)
            return CreateValidationErrorJson(new ValidationModel(ModelState));
        try
        {
            // User.Identity?.Name can be null when the identity has no name, and it is passed on
            // as null.
            return CreateSuccessJson(await _transformService.SaveAsync(model, RequestConfigRequestSchemaMappingId, User.Identity?.Name));
        }
        catch (Exception e)
        {
            _logger.LogError(e, ApiConnectorCoreConstants.LogPrefix + " Failed to save Transforms.");
            throw;
        }
    }

    /// <summary>
    /// The template is appended to the controller route, so a delete goes to
    /// /obnonia.apiconnector.optimizely/api/Transform/DeleteTransform/{transformId}.
    /// </summary>
    [HttpDelete("{transformId}")]
    public async Task<IActionResult> DeleteTransform(Guid transformId)
    {
        if (!ModelState.IsValid)
            return CreateValidationErrorJson(new ValidationModel(ModelState));
        try
        {
            await _transformService.DeleteTransform(transformId, User.Identity?.Name);
            // Success returns an empty 200 response with no JSON wrapper, unlike the other
            // actions.
            return Ok();
        }
        catch (Exception e)
        {
            _logger.LogError(e, ApiConnectorCoreConstants.LogPrefix + " Failed to delete Transform.");
            throw;
        }
    }
}
