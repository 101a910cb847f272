/*
 * Manages request configs and their schema mappings and properties through one data context. Reads
 * skip configs whose IsDeleted is set, and deletion only sets that flag. The REST build paths load
 * an endpoint and copy its method and path onto the config. They then link the config to a schema
 * mapping, attach the given properties to that mapping, call AddAudit and commit everything with
 * one SaveChangesAsync. The older Save methods write the given fields directly, and several older
 * methods delegate to their REST counterparts.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Obnonia.ApiConnector.Optimizely.Core.Common;
using Obnonia.ApiConnector.Optimizely.Core.Common.Data;
using Obnonia.ApiConnector.Optimizely.Core.Data;
using Obnonia.ApiConnector.Optimizely.Core.Features.RequestConfig.Data;
using Obnonia.ApiConnector.Optimizely.Core.Features.RequestConfig.Data.REST;
using Obnonia.ApiConnector.Optimizely.Core.Models;

namespace Obnonia.ApiConnector.Optimizely.Core.Features.RequestConfig.Service;

public interface IRequestConfigService
{
    Task<RequestConfigEntity?> GetByIdAsync(string id);

    Task<List<RequestConfigEntity>> GetAllByIdAsync(Guid apiConfigId);

    Task<List<RequestConfigEntity>> GetAllAsync();

    Task<Guid> SaveAsync(RequestConfigRequestModel model, string? requestedBy);

    Task<Guid> SaveMappingAsync(RequestConfigRequestSchemaMappingRequestModel model, string? requestedBy);

    Task<RequestConfigEntity?> GetRequestConfigByPropertyId(Guid propertyId);

    Task<Guid> GetMappingIdRestAsync(Guid requestConfigId);

    Task<List<RequestConfigEntity>> GetAllRestAsync(Guid apiConfigId);

    Task<RequestConfigEntity?> GetByIdRestAsync(Guid id);

    Task<List<IdNameDto>> GetAllBasicRestAsync(Guid apiConfigId);

    Task<Guid> CreateRequestConfigWithChildrenRestAsync(Guid apiConfigId, Guid restEndpointId, List<RequestProperty> properties, string? placeholderBody, string? requestedBy);

    Task<Guid> UpdateRequestConfigWithChildrenRestAsync(Guid id, Guid apiConfigId, Guid restEndpointId, List<RequestProperty> properties, string? placeholderBody, string? requestedBy);

    Task<Guid> UpdateRestAsync(RequestConfigUpdateRequestDto model, string requestedBy);

    Task<bool> SoftDeleteRestAsync(Guid id);
}

public sealed class RequestConfigService(ApiConnectorDataContext context, IHttpContextAccessor httpContextAccessor) : IRequestConfigService
{
    private const string RecordType = "RequestConfig";

    public async Task<RequestConfigEntity?> GetByIdAsync(string id)
    {
        // An id that is not a GUID, such as "abc", gives null instead of an exception.
        return Guid.TryParse(id, out var guid) ? await GetByIdRestAsync(guid) : null;
    }

    public Task<List<RequestConfigEntity>> GetAllByIdAsync(Guid apiConfigId)
    {
        return GetAllRestAsync(apiConfigId);
    }

    public Task<List<RequestConfigEntity>> GetAllAsync()
    {
        // Lists the live configs of every API config, sorted by name.
        return context.RequestConfigs.Where(x => !x.IsDeleted).OrderBy(x => x.Name).ToListAsync();
    }

    public async Task<Guid> SaveAsync(RequestConfigRequestModel model, string? requestedBy)
    {
        // FindOrAddAsync supplies the entity and whether it is new, and that flag goes to
        // AddAudit; every field is overwritten from the model, Method and Path included.
        var (entity, isNew) = await context.FindOrAddAsync<RequestConfigEntity>(model.Id);
        entity.ApiConfigId = model.ApiConfigId;
        entity.Name = model.Name;
        entity.Method = model.Method;
        entity.Path = model.Path;
        entity.PlaceholderBody = model.PlaceholderBody;
        context.AddAudit(RecordType, isNew, entity.Id, requestedBy, ApiConnectorCoreConstants.SoapApiType);
        await context.SaveChangesAsync();

        return entity.Id;
    }

    public async Task<Guid> SaveMappingAsync(RequestConfigRequestSchemaMappingRequestModel model, string? requestedBy)
    {
        // Works like SaveAsync, but for the link between a config and a request schema; a null
        // RequestSchemaId is stored as given.
        var (entity, isNew) = await context.FindOrAddAsync<RequestConfigRequestSchemaMappingEntity>(model.Id);
        entity.RequestConfigId = model.RequestConfigId;
        entity.RequestSchemaId = model.RequestSchemaId;
        context.AddAudit("RequestConfigRequestSchemaMapping", isNew, entity.Id, requestedBy, ApiConnectorCoreConstants.SoapApiType);
        await context.SaveChangesAsync();

        return entity.Id;
    }

    public Task<RequestConfigEntity?> GetRequestConfigByPropertyId(Guid propertyId)
    {
        // Walks from property to mapping to config; a soft-deleted config or an unknown property
        // id gives null.
        return (from property in context.Properties
                join mapping in context.RequestConfigRequestSchemaMappings on property.RequestConfigRequestSchemaMappingId equals mapping.Id
                join config in context.RequestConfigs on mapping.RequestConfigId equals config.Id
                where property.Id == propertyId && !config.IsDeleted
                select config).FirstOrDefaultAsync();
    }

    public Task<Guid> GetMappingIdRestAsync(Guid requestConfigId)
    {
        // With no mapping, FirstOrDefaultAsync returns Guid.Empty, which
        // UpdateRequestConfigWithChildrenRestAsync checks for.
        return context.RequestConfigRequestSchemaMappings.Where(x => x.RequestConfigId == requestConfigId).Select(x => x.Id).FirstOrDefaultAsync();
    }

    public Task<List<RequestConfigEntity>> GetAllRestAsync(Guid apiConfigId)
    {
        return context.RequestConfigs.Where(x => x.ApiConfigId == apiConfigId && !x.IsDeleted).OrderBy(x => x.Name).ToListAsync();
    }

    public Task<RequestConfigEntity?> GetByIdRestAsync(Guid id)
    {
        return context.RequestConfigs.SingleOrDefaultAsync(x => x.Id == id && !x.IsDeleted);
    }

    public Task<List<IdNameDto>> GetAllBasicRestAsync(Guid apiConfigId)
    {
        // The projection runs in the query, so only id and name are read.
        return context.RequestConfigs
            .Where(x => x.ApiConfigId == apiConfigId && !x.IsDeleted)
            .OrderBy(x => x.Name)
            .Select(x => new IdNameDto(x.Id, x.Name))
            .ToListAsync();
    }

    public async Task<Guid> CreateRequestConfigWithChildrenRestAsync(Guid apiConfigId, Guid restEndpointId, List<RequestProperty> properties, string? placeholderBody, string? requestedBy)
    {
        // FindOrAddAsync gets null for the id, and the Id of the entity it returns links the new
        // mapping before anything is saved.
        var (entity, _) = await context.FindOrAddAsync<RequestConfigEntity>(null);
        // The mapping is added first so that SetChildrenAsync can point the properties at its id.
        await SetChildrenAsync(entity, await AddMappingAsync(entity.Id), apiConfigId, restEndpointId, properties, placeholderBody);
        context.AddAudit(RecordType, true, entity.Id, requestedBy, ApiConnectorCoreConstants.RestApiType);
        await context.SaveChangesAsync();

        return entity.Id;
    }

    public async Task<Guid> UpdateRequestConfigWithChildrenRestAsync(Guid id, Guid apiConfigId, Guid restEndpointId, List<RequestProperty> properties, string? placeholderBody, string? requestedBy)
    {
        // A soft-deleted config counts as missing here, like one that never existed.
        var entity = await GetByIdRestAsync(id) ?? throw new NotFoundException($"RequestConfig with ID {id} not found.");
        var mappingId = await GetMappingIdRestAsync(id);
        if (mappingId == Guid.Empty)
        {
            // A config saved through the legacy controller has no mapping yet; it gets its own.
            mappingId = await AddMappingAsync(id);
        }

        // The mapping's old properties are marked for deletion and SetChildrenAsync adds the given
        // ones under fresh ids, so the set is replaced, not merged. A mapping added just above has
        // no stored properties to remove.
        context.Properties.RemoveRange(context.Properties.Where(x => x.RequestConfigRequestSchemaMappingId == mappingId));
        await SetChildrenAsync(entity, mappingId, apiConfigId, restEndpointId, properties, placeholderBody);
        context.AddAudit(RecordType, false, entity.Id, requestedBy, ApiConnectorCoreConstants.RestApiType);
        await context.SaveChangesAsync();

        return entity.Id;
    }

    public async Task<Guid> UpdateRestAsync(RequestConfigUpdateRequestDto model, string requestedBy)
    {
        // Only Name and PlaceholderBody change; method, path, endpoint and properties stay as they
        // are.
        var entity = await GetByIdRestAsync(model.Id) ?? throw new NotFoundException($"RequestConfig with ID {model.Id} not found.");
        entity.Name = model.Name;
        entity.PlaceholderBody = model.PlaceholderBody;
        context.AddAudit(RecordType, false, entity.Id, requestedBy, ApiConnectorCoreConstants.RestApiType);
        await context.SaveChangesAsync();

        return entity.Id;
    }

    public async Task<bool> SoftDeleteRestAsync(Guid id)
    {
        // A config that is already deleted is not found, so a second delete returns false.
        var entity = await GetByIdRestAsync(id);
        if (entity == null)
        {
            return false;
        }

        entity.IsDeleted = true;
        // The user comes from the current HTTP context and is null outside a request or when the
        // identity has no name.
        context.AddAudit(RecordType, "Delete", id, httpContextAccessor.HttpContext?.User.Identity?.Name, ApiConnectorCoreConstants.RestApiType);
        await context.SaveChangesAsync();
        return true;
    }

    private async Task<Guid> AddMappingAsync(Guid requestConfigId)
    {
        // This method does not save and sets no RequestSchemaId; the caller's SaveChangesAsync
        // runs after the properties are attached.
        var (mapping, _) = await context.FindOrAddAsync<RequestConfigRequestSchemaMappingEntity>(null);
        mapping.RequestConfigId = requestConfigId;
        return mapping.Id;
    }

    private async Task SetChildrenAsync(RequestConfigEntity entity, Guid mappingId, Guid apiConfigId, Guid restEndpointId, List<RequestProperty> properties, string? placeholderBody)
    {
        // SingleAsync throws when no endpoint has this id, before any field of the config is
        // changed.
        var endpoint = await context.RestEndpoints.SingleAsync(x => x.Id == restEndpointId);
        entity.ApiConfigId = apiConfigId;
        entity.RestEndpointId = restEndpointId;
        // A new config is named after its endpoint; a rebuilt one keeps the name it was given.
        if (entity.Name.Length == 0)
        {
            entity.Name = $"{endpoint.Method} {endpoint.Path}";
        }

        // Method and Path always follow the endpoint, even when the name is kept.
        entity.Method = endpoint.Method;
        entity.Path = endpoint.Path;
        entity.PlaceholderBody = placeholderBody;
        foreach (var property in properties)
        {
            // Each given property gets a fresh id and the mapping id, which changes the caller's
            // objects in place; their OrderId is kept as given.
            property.Id = Guid.NewGuid();
            property.RequestConfigRequestSchemaMappingId = mappingId;
        }

        context.Properties.AddRange(properties);
    }
}
