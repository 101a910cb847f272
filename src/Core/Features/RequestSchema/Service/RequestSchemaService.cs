/*
 * Saves a request schema's name and content, creating or updating by id, and returns the entity.
 */
using Obnonia.ApiConnector.Optimizely.Core.Common;
using Obnonia.ApiConnector.Optimizely.Core.Data;
using Obnonia.ApiConnector.Optimizely.Core.Features.RequestSchema.Data;

namespace Obnonia.ApiConnector.Optimizely.Core.Features.RequestSchema.Service;

public interface IRequestSchemaService
{
    Task<RequestSchemaEntity> SaveAsync(RequestSchemaRequestModel model, string? requestedBy);
}

public sealed class RequestSchemaService(ApiConnectorDataContext context) : IRequestSchemaService
{
    public async Task<RequestSchemaEntity> SaveAsync(RequestSchemaRequestModel model, string? requestedBy)
    {
        // The isNew flag from FindOrAddAsync goes to AddAudit.
        var (entity, isNew) = await context.FindOrAddAsync<RequestSchemaEntity>(model.Id);
        entity.Name = model.Name;
        entity.Content = model.Content;
        context.AddAudit("RequestSchema", isNew, entity.Id, requestedBy, ApiConnectorCoreConstants.SoapApiType);
        await context.SaveChangesAsync();

        // Returns the entity itself, not a copy of the model.
        return entity;
    }
}
