/*
 * Reads audit records through the add-on's data context: a paged, filtered list, and the sorted
 * set of users who actioned records. Both queries start from Excluding. When an API type is given,
 * Excluding drops records of that type, and otherwise it keeps all of them, so passing the same
 * excludedApiType to both hides the same records. The filters are built up as IQueryable steps and
 * run as one database query when ToListAsync is awaited.
 */
using Microsoft.EntityFrameworkCore;
using Obnonia.ApiConnector.Optimizely.Core.Data;

namespace Obnonia.ApiConnector.Optimizely.Core.Features.Audit.Repository;

public interface IAuditRepository
{
    Task<List<AuditEntity>> GetAsync(DateTime dateFrom, DateTime dateTo, string? actionedBy, string? recordType, string? operationType, int from, int take, string? excludedApiType);

    Task<List<string>> GetUsersAsync(string? excludedApiType);
}

public sealed class AuditRepository(ApiConnectorDataContext context) : IAuditRepository
{
    /// <summary>
    /// Lists the newest records first, from the start of dateFrom to the end of dateTo. Empty
    /// filters match every record.
    /// </summary>
    public Task<List<AuditEntity>> GetAsync(DateTime dateFrom, DateTime dateTo, string? actionedBy, string? recordType, string? operationType, int from, int take, string? excludedApiType)
    {
        DateTime start = dateFrom.Date;
        // Moving to midnight after dateTo and comparing with < keeps the whole last day, so a
        // dateTo at 15:30 still matches records at 23:59 that day.
        DateTime end = dateTo.Date.AddDays(1);
        var query = Excluding(excludedApiType).Where(x => x.Date >= start && x.Date < end);
        if (!string.IsNullOrEmpty(actionedBy))
        {
            query = query.Where(x => x.ActionedBy == actionedBy);
        }

        if (!string.IsNullOrEmpty(recordType))
        {
            query = query.Where(x => x.RecordType == recordType);
        }

        if (!string.IsNullOrEmpty(operationType))
        {
            query = query.Where(x => x.OperationType == operationType);
        }

        // Sorting comes before Skip and Take so pages are cut newest first; from 20 and take 10
        // return the 21st to 30th newest matches.
        return query.OrderByDescending(x => x.Date).Skip(from).Take(take).ToListAsync();
    }

    public Task<List<string>> GetUsersAsync(string? excludedApiType)
    {
        // Null users are dropped before Distinct, and each name comes back once, in ascending
        // order.
        return Excluding(excludedApiType)
            .Where(x => x.ActionedBy != null)
            .Select(x => x.ActionedBy!)
            .Distinct()
            .OrderBy(x => x)
            .ToListAsync();
    }

    private IQueryable<AuditEntity> Excluding(string? excludedApiType)
    {
        return string.IsNullOrEmpty(excludedApiType) ? context.Audits : context.Audits.Where(x => x.ApiType != excludedApiType);
    }
}
