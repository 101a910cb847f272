/*
 * Reads, saves and soft-deletes connections with their headers and, for REST connections, the
 * endpoints found in their schema. Each write adds an audit row before a single SaveChangesAsync,
 * so the record, its headers, its endpoints and the audit are committed together. The Rest methods
 * take Guids, while GetByIdAsync, GetAllAsync and SaveAsync take a string id or a request model
 * and serve every API type.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Obnonia.ApiConnector.Optimizely.Core.Common;
using Obnonia.ApiConnector.Optimizely.Core.Common.Data;
using Obnonia.ApiConnector.Optimizely.Core.Data;
using Obnonia.ApiConnector.Optimizely.Core.Features.ApiConfig.Data;
using Obnonia.ApiConnector.Optimizely.Core.Features.ApiConfig.Data.REST;
using Obnonia.ApiConnector.Optimizely.Core.Features.RestEndpoint.Data;

namespace Obnonia.ApiConnector.Optimizely.Core.Features.ApiConfig.Service;

public interface IApiConfigService
{
    Task<ApiConfigResponseModel?> GetByIdRestAsync(Guid id);

    Task<IEnumerable<IdNameDto>> GetAllRestAsync();

    Task<bool> ExistsRestAsync(Guid id);

    Task<string> SaveWithEndpointsRestAsync(ApiConfigRequestDto model, List<RestEndpointRequestSummaryDto> endpoints, string? requestedBy);

    Task<string> UpdateWithEndpointsRestAsync(ApiConfigRequestDto model, List<RestEndpointRequestSummaryDto> endpoints, string? requestedBy);

    Task<bool> SoftDeleteRestAsync(Guid id);

    Task<string> GetSchemaDataRestAsync(Guid id);

    Task<ApiConfigResponseModel?> GetByIdAsync(string id);

    Task<IEnumerable<ApiConfigResponseModel>> GetAllAsync();

    Task<Guid> SaveAsync(ApiConfigRequestModel model, string? requestedBy);
}

public sealed class ApiConfigService(ApiConnectorDataContext context, IHttpContextAccessor httpContextAccessor) : IApiConfigService
{
    /// <summary>
    /// Record type written to every audit row of this service.
    /// </summary>
    private const string RecordType = "ApiConfig";

    public async Task<ApiConfigResponseModel?> GetByIdRestAsync(Guid id)
    {
        // Soft-deleted connections read as missing.
        var entity = await context.ApiConfigs.SingleOrDefaultAsync(x => x.Id == id && !x.IsDeleted);
        return entity == null ? null : await ToResponseModelAsync(entity);
    }

    public async Task<IEnumerable<IdNameDto>> GetAllRestAsync()
    {
        // Only REST connections are listed here, ordered by name; GetAllAsync lists every type.
        return await context.ApiConfigs
            .Where(x => !x.IsDeleted && x.ApiType == ApiConnectorCoreConstants.RestApiType)
            .OrderBy(x => x.Name)
            .Select(x => new IdNameDto(x.Id, x.Name))
            .ToListAsync();
    }

    public Task<bool> ExistsRestAsync(Guid id)
    {
        // Any non-deleted connection counts, whatever its API type.
        return context.ApiConfigs.AnyAsync(x => x.Id == id && !x.IsDeleted);
    }

    public async Task<string> SaveWithEndpointsRestAsync(ApiConfigRequestDto model, List<RestEndpointRequestSummaryDto> endpoints, string? requestedBy)
    {
        // A null id makes FindOrAddAsync always add a new record, so any id in the model is
        // ignored and a fresh one is returned.
        var (entity, _) = await context.FindOrAddAsync<ApiConfigEntity>(null);
        SetValues(entity, model.Name, model.Url, ApiConnectorCoreConstants.RestApiType, model.Headers);
        entity.SchemaData = model.SchemaData;
        AddEndpoints(entity.Id, endpoints);
        context.AddAudit(RecordType, true, entity.Id, requestedBy, ApiConnectorCoreConstants.RestApiType);
        await context.SaveChangesAsync();

        return entity.Id.ToString();
    }

    public async Task<string> UpdateWithEndpointsRestAsync(ApiConfigRequestDto model, List<RestEndpointRequestSummaryDto> endpoints, string? requestedBy)
    {
        // SingleAsync throws when no connection has the model's id.
        var entity = await context.ApiConfigs.SingleAsync(x => x.Id == model.Id);
        SetValues(entity, model.Name, model.Url, ApiConnectorCoreConstants.RestApiType, model.Headers);
        entity.SchemaData = model.SchemaData;

        // Endpoints still in the schema keep their ids, so the request configs built on them stay
        // valid; endpoints gone from the schema are removed and new ones are added.
        var stored = await context.RestEndpoints.Where(x => x.ApiConfigId == entity.Id).ToListAsync();
        // Endpoints match on exact Path and Method: stored GET /a and GET /b against a schema with
        // GET /b and POST /b remove GET /a, keep GET /b and add POST /b.
        context.RestEndpoints.RemoveRange(stored.Where(s => !endpoints.Any(e => e.Path == s.Path && e.Method == s.Method)));
        AddEndpoints(entity.Id, endpoints.Where(e => !stored.Any(s => e.Path == s.Path && e.Method == s.Method)));
        context.AddAudit(RecordType, false, entity.Id, requestedBy, ApiConnectorCoreConstants.RestApiType);
        await context.SaveChangesAsync();

        return entity.Id.ToString();
    }

    public async Task<bool> SoftDeleteRestAsync(Guid id)
    {
        var entity = await context.ApiConfigs.SingleOrDefaultAsync(x => x.Id == id && !x.IsDeleted);
        if (entity == null)
        {
            return false;
        }

        entity.IsDeleted = true;
        // The audit user comes from the current HTTP request rather than a parameter, and is null
        // outside a request.
        context.AddAudit(RecordType, "Delete", id, httpContextAccessor.HttpContext?.User.Identity?.Name, entity.ApiType);
        await context.SaveChangesAsync();
        return true;
    }

    public async Task<string> GetSchemaDataRestAsync(Guid id)
    {
        var schemaData = await context.ApiConfigs.Where(x => x.Id == id && !x.IsDeleted).Select(x => x.SchemaData).SingleOrDefaultAsync();
        // A missing or deleted connection and one without schema data both throw, which the
        // exception middleware answers with 404.
        return schemaData ?? throw new NotFoundException($"The connection {id} has no schema.");
    }

    public async Task<ApiConfigResponseModel?> GetByIdAsync(string id)
    {
        // A string that is not a Guid gives null rather than an error.
        return Guid.TryParse(id, out var guid) ? await GetByIdRestAsync(guid) : null;
    }

    public async Task<IEnumerable<ApiConfigResponseModel>> GetAllAsync()
    {
        var entities = await context.ApiConfigs.Where(x => !x.IsDeleted).OrderBy(x => x.Name).ToListAsync();
        var models = new List<ApiConfigResponseModel>();
        foreach (var entity in entities)
        {
            // One header query runs per connection.
            models.Add(await ToResponseModelAsync(entity));
        }

        return models;
    }

    public async Task<Guid> SaveAsync(ApiConfigRequestModel model, string? requestedBy)
    {
        // A null, empty or unknown id adds a new record with a new id; a known id updates it, and
        // isNew picks Create or Update for the audit.
        var (entity, isNew) = await context.FindOrAddAsync<ApiConfigEntity>(model.Id);
        SetValues(entity, model.Name, model.Url, model.ApiType, model.Headers);
        context.AddAudit(RecordType, isNew, entity.Id, requestedBy, model.ApiType);
        await context.SaveChangesAsync();

        return entity.Id;
    }

    private void SetValues(ApiConfigEntity entity, string name, string? url, string apiType, Dictionary<string, string?>? headers)
    {
        entity.Name = name;
        entity.Url = url;
        entity.ApiType = apiType;
        // Headers are replaced wholesale: every stored row of the connection is removed and each
        // dictionary entry is added with a new id, so headers left out of the model are deleted.
        context.Headers.RemoveRange(context.Headers.Where(x => x.ApiConfigId == entity.Id));
        context.Headers.AddRange((headers ?? []).Select(h => new HeaderEntity { Id = Guid.NewGuid(), ApiConfigId = entity.Id, Name = h.Key, Value = h.Value }));
    }

    private void AddEndpoints(Guid apiConfigId, IEnumerable<RestEndpointRequestSummaryDto> endpoints)
    {
        // New endpoint rows get fresh ids and are written with the caller's SaveChangesAsync.
        context.RestEndpoints.AddRange(endpoints.Select(e => new RestEndpointEntity
        {
            Id = Guid.NewGuid(),
            ApiConfigId = apiConfigId,
            Path = e.Path,
            Method = e.Method,
            Summary = e.Summary
        }));
    }

    private async Task<ApiConfigResponseModel> ToResponseModelAsync(ApiConfigEntity entity)
    {
        // ToDictionaryAsync throws on a repeated header name; SetValues writes names from
        // dictionary keys, so it creates no repeats.
        return new ApiConfigResponseModel
        {
            Id = entity.Id,
            Name = entity.Name,
            Url = entity.Url,
            ApiType = entity.ApiType,
            SchemaData = entity.SchemaData,
            Headers = await context.Headers.Where(x => x.ApiConfigId == entity.Id).ToDictionaryAsync(x => x.Name, x => x.Value)
        };
    }
}
