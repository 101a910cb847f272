/*
 * Exposes two POST endpoints for filling request data from mappings, both behind the add-on's
 * authorization policy. Seeding passes the request config id, mapping id and parent model name
 * straight to the model mapper service and wraps its result in the base controller's success JSON.
 * Body mapping turns each incoming placeholder/value pair into a RequestProperty and lets the REST
 * mapper merge those properties into the placeholder body template. The two endpoints handle
 * failure differently: seeding logs and rethrows, while body mapping answers with a 500.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Obnonia.ApiConnector.Optimizely.Common;
using Obnonia.ApiConnector.Optimizely.Core.Features.ModelMapper.Service;
using Obnonia.ApiConnector.Optimizely.Core.Features.ModelMapper.Service.REST;
using Obnonia.ApiConnector.Optimizely.Core.Models;
using Obnonia.ApiConnector.Optimizely.Core.Features.ModelMapper.Data.Soap;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Obnonia.ApiConnector.Optimizely.Features.ModelMapping;
/// <summary>
/// Controller to manage the mapping between the various request services
/// </summary>
[ApiController]
[Authorize(Policy = ApiConnectorUIConstants.AuthorizationPolicy)]
[Route("/obnonia.apiconnector.optimizely/api/[controller]/[action]")]
public sealed class ModelMappingController(
    IModelMapperService modelMapperService,
    IRestModelMapperService restModelMapperService,
    ILogger<ModelMappingController> logger)
    : BaseController
{

    private readonly IModelMapperService _modelMapperService = modelMapperService;
    private readonly IRestModelMapperService _restModelMapperService = restModelMapperService;
    private readonly ILogger<ModelMappingController> _logger = logger;


    /// <summary>
    /// Enriches the ApiServiceConfig Block Instance with properties of the ApiRequestConfig
    /// </summary>
    /// <param name="request">The request containing the ApiRequestConfig to use</param>
    /// <returns>Json with mapping result</returns>
    [HttpPost]
    public async Task<IActionResult> SeedRequestConfigBlockForApiService([FromBody] SeedApiRequestConfigBlockRequest request)
    {
        try
        {
            // The three request values are handed over unchanged; this method does not check for
            // missing ids.
            var result = await _modelMapperService.SeedApiConfigBlockInstance(request.RequestConfigId, request.RequestMappingId, request.RequestMessageParentModelName);
            return CreateSuccessJson(result);
        }
        catch(Exception ex)
        {
            // The log message is the inner exception's text, so it is null when the exception has
            // no inner one, though the exception itself is still attached to the entry.
            _logger.LogError(ex, ex.InnerException?.ToString());
            throw;
        }
    }

    /// <summary>
    /// Maps the REST Properties retrieved from the responding endpoint onto the request body
    /// </summary>
    /// <returns>Raw body for the request</returns>
    [HttpPost]
    public async Task<IActionResult> MapRestProperties([FromBody] SimpleMappedRequestParametersDto propertiesRequest)
    {
        try
        {
            // Only placeholder, value and location come from the client. Every property is marked
            // included, non-collection and non-nullable, with no type, test value or order, so the
            // mapper sees each one as a plain single value.
            var requestProperties = propertiesRequest.Properties.Select(p => new RequestProperty
            {
                Placeholder = p.Placeholder,
                Value = p.Value,
                ParameterLocation = p.ParameterLocation,
                Type = null,
                TestValue = null,
                IsNilIncludedByDefault = false,
                IsIncluded = true,
                IsCollection = false,
                IsNullable = false,
                OrderId = null
            }).ToList();

            var mappedBody = _restModelMapperService.BuildJsonRequestBody(
                propertiesRequest.PlaceholderBody,
                requestProperties);

            // The built body is returned as it is, not wrapped in the success JSON that the
            // seeding endpoint uses.
            return Ok(mappedBody);
        }
        catch(Exception ex)
        {
            // Errors here are neither logged nor rethrown; the client gets status 500 with only
            // the exception message as the body.
            return StatusCode(500, ex.Message);
        }
    }
}
