/*
 * Exposes the audit log to add-on users. List fills in defaults for missing dates and paging, then
 * asks the repository for one page. Users returns the user names the repository reports for the
 * excluded API type. Both log and rethrow failures.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

using Obnonia.ApiConnector.Optimizely.Common;
using Obnonia.ApiConnector.Optimizely.Core.Common;
using Obnonia.ApiConnector.Optimizely.Core.Features.Audit.Repository;
using Obnonia.ApiConnector.Optimizely.Features.Audit.Data;

namespace Obnonia.ApiConnector.Optimizely.Features.Audit;

[Authorize(Policy = ApiConnectorUIConstants.AuthorizationPolicy)]
[Route("/obnonia.apiconnector.optimizely/api/[controller]/[action]")]
public sealed class AuditController : BaseController
{
    private readonly IAuditRepository _repository;
    private readonly ILogger<AuditController> _logger;

    public AuditController(IAuditRepository repository, ILogger<AuditController> logger)
    {
        _repository = repository;
        _logger = logger;
    }

    [HttpGet]
    public async Task<IActionResult> List([FromQuery] AuditRequestModel requestModel)
    {
        try
        {
            // Missing dates default to DateTime.Today, local midnight; how the bounds are applied
            // is left to the repository.
            DateTime dateFrom = requestModel.DateFrom ?? DateTime.Today;
            DateTime dateTo = requestModel.DateTo ?? DateTime.Today;
            // Paging is clamped: a negative offset becomes 0, and a zero or negative page size
            // becomes 10. For example, From=-5 and Take=0 query with from 0 and take 10.
            int from = requestModel.From < 0 ? 0 : requestModel.From;
            int take = requestModel.Take <= 0 ? 10 : requestModel.Take;

            var items = await _repository.GetAsync(
                dateFrom,
                dateTo,
                requestModel.ActionedBy,
                requestModel.RecordType,
                requestModel.OperationType,
                from,
                take,
                requestModel.ExcludedApiType);

            // Ok uses MVC's output formatting, while Users uses CreateSuccessJson.
            return Ok(items);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, ApiConnectorCoreConstants.LogPrefix + " Failed to retrieve audit log.");
            throw;
        }
    }

    [HttpGet]
    public async Task<IActionResult> Users([FromQuery] AuditUserRequestModel requestModel)
    {
        try
        {
            IEnumerable<string> users = await _repository.GetUsersAsync(requestModel.ExcludedApiType);
            return CreateSuccessJson(users);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, ApiConnectorCoreConstants.LogPrefix + " Failed to retrieve audit log.");
            throw;
        }
    }
}
