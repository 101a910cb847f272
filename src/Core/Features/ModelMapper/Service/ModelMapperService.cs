/*
 * Builds the block data of one request config from the live config's fields and the properties of
 * one of its schema mappings, in OrderId order.
 */
using Microsoft.EntityFrameworkCore;
using Obnonia.ApiConnector.Optimizely.Core.Common;
using Obnonia.ApiConnector.Optimizely.Core.Data;
using Obnonia.ApiConnector.Optimizely.Core.Features.ModelMapper.Data.Soap;

namespace Obnonia.ApiConnector.Optimizely.Core.Features.ModelMapper.Service;

public interface IModelMapperService
{
    Task<ApiConfigBlockInstance> SeedApiConfigBlockInstance(Guid requestConfigId, Guid requestMappingId, string? requestMessageParentModelName);
}

public sealed class ModelMapperService(ApiConnectorDataContext context) : IModelMapperService
{
    public async Task<ApiConfigBlockInstance> SeedApiConfigBlockInstance(Guid requestConfigId, Guid requestMappingId, string? requestMessageParentModelName)
    {
        // A missing or soft-deleted config throws NotFoundException instead of returning null.
        var config = await context.RequestConfigs.SingleOrDefaultAsync(x => x.Id == requestConfigId && !x.IsDeleted)
            ?? throw new NotFoundException($"RequestConfig with ID {requestConfigId} not found.");
        // The Any subquery keeps properties only when the mapping belongs to this config, so a
        // mapping of another config gives an empty list, not an error.
        var properties = await context.Properties
            .Where(x => x.RequestConfigRequestSchemaMappingId == requestMappingId && context.RequestConfigRequestSchemaMappings.Any(m => m.Id == requestMappingId && m.RequestConfigId == config.Id))
            .OrderBy(x => x.OrderId)
            .ToListAsync();

        // requestMappingId and requestMessageParentModelName are passed through as given.
        return new ApiConfigBlockInstance(
            config.Id,
            requestMappingId,
            requestMessageParentModelName,
            config.ApiConfigId,
            config.Name,
            config.Method,
            config.Path,
            config.PlaceholderBody,
            properties);
    }
}
