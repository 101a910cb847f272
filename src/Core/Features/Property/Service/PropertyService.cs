/*
 * Stores the properties of one schema mapping in two ways. SaveAsync replaces the whole set with
 * the given list. SaveRestAsync updates properties matched by id, appends the unmatched ones and
 * leaves unmentioned ones untouched. Each method ends with one SaveChangesAsync and passes
 * AddAudit a false new-flag, with the mapping id as the record id.
 */
using Microsoft.EntityFrameworkCore;
using Obnonia.ApiConnector.Optimizely.Core.Common;
using Obnonia.ApiConnector.Optimizely.Core.Data;
using Obnonia.ApiConnector.Optimizely.Core.Features.Property.Data;
using Obnonia.ApiConnector.Optimizely.Core.Features.Property.Data.REST;
using Obnonia.ApiConnector.Optimizely.Core.Models;

namespace Obnonia.ApiConnector.Optimizely.Core.Features.Property.Service;

public interface IPropertyService
{
    Task SaveAsync(PropertiesRequestModel model, Guid requestConfigRequestSchemaMappingId, string? requestedBy);

    Task<List<RequestProperty>> GetAllByMappingIdAsync(Guid requestConfigRequestSchemaMappingId);

    Task<List<RequestProperty>> GetPropertiesByMappingIdRestAsync(Guid requestConfigRequestSchemaMappingId);

    Task SaveRestAsync(ICollection<PropertyUpdateRequestDto> properties, Guid requestConfigRequestSchemaMappingId, string? requestedBy);
}

public sealed class PropertyService(ApiConnectorDataContext context) : IPropertyService
{
    private const string RecordType = "Property";

    public async Task SaveAsync(PropertiesRequestModel model, Guid requestConfigRequestSchemaMappingId, string? requestedBy)
    {
        // RemoveRange only marks the stored rows for deletion; nothing is removed until the
        // SaveChangesAsync below, which runs in the same save as the additions.
        context.Properties.RemoveRange(context.Properties.Where(x => x.RequestConfigRequestSchemaMappingId == requestConfigRequestSchemaMappingId));
        foreach (var property in model.Properties)
        {
            // Fresh ids keep the added rows from clashing with the rows just marked deleted. The
            // caller's objects are changed in place, and their OrderId is kept.
            property.Id = Guid.NewGuid();
            property.RequestConfigRequestSchemaMappingId = requestConfigRequestSchemaMappingId;
        }

        context.Properties.AddRange(model.Properties);
        context.AddAudit(RecordType, false, requestConfigRequestSchemaMappingId, requestedBy, ApiConnectorCoreConstants.SoapApiType);
        await context.SaveChangesAsync();
    }

    public Task<List<RequestProperty>> GetAllByMappingIdAsync(Guid requestConfigRequestSchemaMappingId)
    {
        return context.Properties
            .Where(x => x.RequestConfigRequestSchemaMappingId == requestConfigRequestSchemaMappingId)
            .OrderBy(x => x.OrderId)
            .ToListAsync();
    }

    public Task<List<RequestProperty>> GetPropertiesByMappingIdRestAsync(Guid requestConfigRequestSchemaMappingId)
    {
        return GetAllByMappingIdAsync(requestConfigRequestSchemaMappingId);
    }

    public async Task SaveRestAsync(ICollection<PropertyUpdateRequestDto> properties, Guid requestConfigRequestSchemaMappingId, string? requestedBy)
    {
        // The rows are loaded tracked, so the field changes below are saved by SaveChangesAsync
        // without an Update call.
        var stored = await GetAllByMappingIdAsync(requestConfigRequestSchemaMappingId);
        foreach (var update in properties)
        {
            // An id that is not among the stored rows, Guid.Empty included, adds a new property
            // under a fresh id rather than the given one.
            var property = stored.SingleOrDefault(x => x.Id == update.Id);
            if (property == null)
            {
                // New properties go to the end. With three stored, two new ones get OrderId 3 and
                // 4, because each one is also added to stored.
                property = new RequestProperty
                {
                    Id = Guid.NewGuid(),
                    RequestConfigRequestSchemaMappingId = requestConfigRequestSchemaMappingId,
                    Placeholder = update.Placeholder,
                    ParameterLocation = update.ParameterLocation,
                    OrderId = stored.Count
                };
                context.Properties.Add(property);
                stored.Add(property);
            }

            property.Value = update.Value;
            property.TestValue = update.TestValue;
            property.IsIncluded = update.IsIncluded;
        }

        context.AddAudit(RecordType, false, requestConfigRequestSchemaMappingId, requestedBy, ApiConnectorCoreConstants.RestApiType);
        await context.SaveChangesAsync();
    }
}
