/*
 * Parses OpenAPI text into what the add-on stores: a validity check with its error list, the
 * path-and-method operations, and for one operation its request properties plus a JSON body
 * template. Each method parses the schema text again with OpenApiStringReader, so the class keeps
 * no state apart from the HTTP client factory, and the methods can be called in any order. Only
 * LoadFromUrlAsync does I/O; the other methods wrap synchronous work in completed tasks.
 */
using System.Text.Json.Nodes;
using Microsoft.OpenApi.Models;
using Microsoft.OpenApi.Readers;
using Obnonia.ApiConnector.Optimizely.Core.Common;
using Obnonia.ApiConnector.Optimizely.Core.Features.RestEndpoint.Data;
using Obnonia.ApiConnector.Optimizely.Core.Features.RestSchema.Data;
using Obnonia.ApiConnector.Optimizely.Core.Models;

namespace Obnonia.ApiConnector.Optimizely.Core.Features.RestSchema.Service;

public interface IRestSchemaService
{
    Task<string> LoadFromUrlAsync(string schemaUrl, string? authMethod, string? authToken);

    Task<(bool IsValid, List<string> Errors)> ValidateSchemaAsync(string schemaContent);

    Task<List<RestEndpointRequestSummaryDto>> GetRestApiSchemaEndpointsAsync(string schemaData);

    Task<RestEndpointDetails> FetchEndpointDetailsFromSchema(string schemaData, string path, string method, bool includeReadOnly);
}

/// <summary>
/// Reads OpenAPI documents, in JSON or YAML.
/// </summary>
public sealed class RestSchemaService(IHttpClientFactory httpClientFactory) : IRestSchemaService
{
    public async Task<string> LoadFromUrlAsync(string schemaUrl, string? authMethod, string? authToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, schemaUrl);
        // Authentication headers go onto the request before it is sent, built by the shared
        // AuthenticationMethods helper from the given method and token.
        AuthenticationMethods.Apply(request.Headers, authMethod, authToken);
        using var response = await httpClientFactory.CreateClient().SendAsync(request);
        // A non-success status throws HttpRequestException here, so an error page is never
        // returned as if it were schema text.
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadAsStringAsync();
    }

    public Task<(bool IsValid, List<string> Errors)> ValidateSchemaAsync(string schemaContent)
    {
        // The parsed document is thrown away; only the diagnostic's Errors decide validity, and
        // warnings are not read.
        new OpenApiStringReader().Read(schemaContent, out var diagnostic);
        var errors = diagnostic.Errors.Select(e => e.ToString()).ToList();

        return Task.FromResult((errors.Count == 0, errors));
    }

    public Task<List<RestEndpointRequestSummaryDto>> GetRestApiSchemaEndpointsAsync(string schemaData)
    {
        // A document without paths yields an empty list instead of throwing. Each operation under
        // a path becomes one entry, so the test path /pets/{id} with get and put gives two, and
        // OperationType.Get becomes "GET" after ToUpperInvariant.
        var paths = new OpenApiStringReader().Read(schemaData, out _).Paths ?? [];
        var endpoints = paths
            .SelectMany(path => path.Value.Operations.Select(operation => new RestEndpointRequestSummaryDto
            {
                Path = path.Key,
                Method = operation.Key.ToString().ToUpperInvariant(),
                Summary = operation.Value.Summary
            }))
            .ToList();

        return Task.FromResult(endpoints);
    }

    /// <summary>
    /// Reads the parameters and the JSON body fields of one operation. Read-only body fields,
    /// which a server ignores in a request, are left out unless includeReadOnly is set.
    /// </summary>
    public Task<RestEndpointDetails> FetchEndpointDetailsFromSchema(string schemaData, string path, string method, bool includeReadOnly)
    {
        // Four misses end in NotFoundException: no paths, an unknown path, a method string that is
        // not an OperationType name (matched case-insensitively), or a path without that
        // operation.
        var document = new OpenApiStringReader().Read(schemaData, out _);
        if (document.Paths == null
            || !document.Paths.TryGetValue(path, out var pathItem)
            || !Enum.TryParse(method, true, out OperationType operationType)
            || !pathItem.Operations.TryGetValue(operationType, out var operation))
        {
            throw new NotFoundException($"The schema has no operation {method} {path}.");
        }

        // Path-level parameters come first, then the operation's own, so GET /pets/{id} of the
        // test schema gives id (path), verbose (query), X-Trace (header); the location is the
        // lower-cased enum name.
        var properties = pathItem.Parameters.Concat(operation.Parameters)
            .Select(parameter => CreateProperty(parameter.Name, parameter.In?.ToString().ToLowerInvariant(), parameter.Schema))
            .ToList();

        JsonObject? body = null;
        // Only the first media type of the request body is used, and only the top-level properties
        // of its schema become body fields.
        var bodySchema = operation.RequestBody?.Content.Values.FirstOrDefault()?.Schema;
        if (bodySchema != null)
        {
            body = [];
            // With includeReadOnly false the test Pet schema gives name and age but not its
            // read-only id.
            foreach (var (name, schema) in bodySchema.Properties.Where(p => includeReadOnly || !p.Value.ReadOnly))
            {
                // The test schema thus yields {"name":"{{name}}","age":"{{age}}"} alongside body
                // properties of the same names.
                body[name] = "{{" + name + "}}";
                properties.Add(CreateProperty(name, "body", schema));
            }
        }

        // OrderId is the final list position, so body fields always come after all parameters.
        for (int index = 0; index < properties.Count; index++)
        {
            properties[index].OrderId = index;
        }

        // The body is null, not an empty object, when the operation has no request body schema.
        return Task.FromResult(new RestEndpointDetails(properties, body?.ToJsonString()));
    }

    /// <summary>
    /// Every property starts included; a missing schema leaves Type null and both flags false.
    /// </summary>
    private static RequestProperty CreateProperty(string name, string? location, OpenApiSchema? schema)
    {
        return new RequestProperty
        {
            Placeholder = name,
            ParameterLocation = location,
            Type = schema?.Type,
            IsIncluded = true,
            IsCollection = schema?.Type == "array",
            IsNullable = schema?.Nullable ?? false
        };
    }
}
