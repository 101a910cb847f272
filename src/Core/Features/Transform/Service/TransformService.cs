/*
 * Holds the transform records of a schema mapping in the EF Core context and runs a named string
 * transformer over XML. The transformer table is static and fixed, so the names
 * GetTransformsListAsync returns are the ones Transform accepts. SaveAsync and DeleteTransform
 * each add an audit entry to the same context before one SaveChangesAsync call, so the change and
 * its audit row are saved together.
 */
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.EntityFrameworkCore;
using Obnonia.ApiConnector.Optimizely.Core.Common;
using Obnonia.ApiConnector.Optimizely.Core.Data;
using Obnonia.ApiConnector.Optimizely.Core.Features.Transform.Data;

namespace Obnonia.ApiConnector.Optimizely.Core.Features.Transform.Service;

public interface ITransformService
{
    Task<string> Transform(string transformerId, string xmlDoc, string inputData, string nodePath);

    Task<List<string>> GetTransformsListAsync();

    Task<List<TransformEntity>> GetTransformsByMappingId(Guid requestConfigRequestSchemaMappingId);

    Task<List<TransformEntity>> SaveAsync(TransformsRequestModel model, Guid requestConfigRequestSchemaMappingId, string? requestedBy);

    Task DeleteTransform(Guid transformId, string? requestedBy);
}

/// <summary>
/// Sets the text of the XML elements that an XPath selects to the input data, changed by one of the named transformers.
/// </summary>
public sealed class TransformService(ApiConnectorDataContext context) : ITransformService
{
    private const string RecordType = "Transform";

    /// <summary>
    /// Keys match case-insensitively, so "UpperCase" finds the uppercase transformer.
    /// </summary>
    private static readonly Dictionary<string, Func<string, string>> Transformers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["uppercase"] = value => value.ToUpperInvariant(),
        ["lowercase"] = value => value.ToLowerInvariant(),
        ["trim"] = value => value.Trim()
    };

    public Task<string> Transform(string transformerId, string xmlDoc, string inputData, string nodePath)
    {
        // An unknown name fails before the XML is parsed, and the middleware turns the
        // NotFoundException into a 404.
        if (!Transformers.TryGetValue(transformerId, out var transformer))
        {
            throw new NotFoundException($"Transformer '{transformerId}' not found.");
        }

        var document = XDocument.Parse(xmlDoc);
        // Every selected element gets the same transformed value; an XPath that selects nothing
        // returns the document unchanged apart from formatting.
        foreach (var element in document.XPathSelectElements(nodePath))
        {
            element.Value = transformer(inputData);
        }

        // DisableFormatting writes the result on one line without added indentation.
        return Task.FromResult(document.ToString(SaveOptions.DisableFormatting));
    }

    public Task<List<string>> GetTransformsListAsync()
    {
        return Task.FromResult(Transformers.Keys.ToList());
    }

    public Task<List<TransformEntity>> GetTransformsByMappingId(Guid requestConfigRequestSchemaMappingId)
    {
        return context.Transforms.Where(x => x.RequestConfigRequestSchemaMappingId == requestConfigRequestSchemaMappingId).ToListAsync();
    }

    public async Task<List<TransformEntity>> SaveAsync(TransformsRequestModel model, Guid requestConfigRequestSchemaMappingId, string? requestedBy)
    {
        // The stored set for the mapping is removed first and the model's items are added with
        // fresh ids, so ids sent by the caller are dropped and an empty list clears the mapping.
        context.Transforms.RemoveRange(context.Transforms.Where(x => x.RequestConfigRequestSchemaMappingId == requestConfigRequestSchemaMappingId));
        foreach (var transform in model.Transforms)
        {
            transform.Id = Guid.NewGuid();
            transform.RequestConfigRequestSchemaMappingId = requestConfigRequestSchemaMappingId;
        }

        context.Transforms.AddRange(model.Transforms);
        // This audit entry is keyed by the mapping id, not by any transform id.
        context.AddAudit(RecordType, false, requestConfigRequestSchemaMappingId, requestedBy, ApiConnectorCoreConstants.SoapApiType);
        await context.SaveChangesAsync();

        return model.Transforms;
    }

    public async Task DeleteTransform(Guid transformId, string? requestedBy)
    {
        // FindAsync gives null for an unknown id, which becomes a NotFoundException and so a 404.
        var transform = await context.Transforms.FindAsync(transformId)
            ?? throw new NotFoundException($"Transform with ID {transformId} not found.");
        context.Transforms.Remove(transform);
        // Here the audit entry is keyed by the transform's own id.
        context.AddAudit(RecordType, "Delete", transformId, requestedBy, ApiConnectorCoreConstants.SoapApiType);
        await context.SaveChangesAsync();
    }
}
