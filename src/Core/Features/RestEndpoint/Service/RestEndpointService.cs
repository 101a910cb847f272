/*
 * Reads REST endpoints from the data context: all endpoints of one API config, or one endpoint by
 * id.
 */
using Microsoft.EntityFrameworkCore;
using Obnonia.ApiConnector.Optimizely.Core.Data;

namespace Obnonia.ApiConnector.Optimizely.Core.Features.RestEndpoint.Service;

public interface IRestEndpointService
{
    Task<List<RestEndpointEntity>> GetAllRestAsync(Guid apiConfigId);

    Task<RestEndpointEntity?> GetByIdRestAsync(Guid id);
}

public sealed class RestEndpointService(ApiConnectorDataContext context) : IRestEndpointService
{
    public Task<List<RestEndpointEntity>> GetAllRestAsync(Guid apiConfigId)
    {
        // Sorted by Path, then by Method within one path, so all methods of a path sit together.
        return context.RestEndpoints.Where(x => x.ApiConfigId == apiConfigId).OrderBy(x => x.Path).ThenBy(x => x.Method).ToListAsync();
    }

    public Task<RestEndpointEntity?> GetByIdRestAsync(Guid id)
    {
        // SingleOrDefaultAsync gives null for an unknown id.
        return context.RestEndpoints.SingleOrDefaultAsync(x => x.Id == id);
    }
}
