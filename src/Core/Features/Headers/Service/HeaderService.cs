/*
 * Lists the headers of one API config as HeaderResponseDto records, sorted by name.
 */
using Microsoft.EntityFrameworkCore;
using Obnonia.ApiConnector.Optimizely.Core.Data;
using Obnonia.ApiConnector.Optimizely.Core.Features.Headers.Data.REST;

namespace Obnonia.ApiConnector.Optimizely.Core.Features.Headers.Service;

public interface IHeaderService
{
    Task<IEnumerable<HeaderResponseDto>> GetAllRestAsync(Guid apiConfigId);
}

public sealed class HeaderService(ApiConnectorDataContext context) : IHeaderService
{
    public async Task<IEnumerable<HeaderResponseDto>> GetAllRestAsync(Guid apiConfigId)
    {
        // The projection runs in the query, so only id, name and value are read; an unknown
        // apiConfigId gives an empty list.
        return await context.Headers
            .Where(x => x.ApiConfigId == apiConfigId)
            .OrderBy(x => x.Name)
            .Select(x => new HeaderResponseDto(x.Id, x.Name, x.Value))
            .ToListAsync();
    }
}
