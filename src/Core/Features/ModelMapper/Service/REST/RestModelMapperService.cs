using System.Text.Json;
using Obnonia.ApiConnector.Optimizely.Core.Models;

namespace Obnonia.ApiConnector.Optimizely.Core.Features.ModelMapper.Service.REST;

public interface IRestModelMapperService
{
    string BuildJsonRequestBody(string placeholderBody, List<RequestProperty> properties);
}

public sealed class RestModelMapperService : IRestModelMapperService
{
    /// <summary>
    /// Puts the value of each included property located in the body in place of its quoted
    /// placeholder "{{name}}". A number or boolean goes in as it is, any other value as a JSON
    /// string, and no value as null.
    /// </summary>
    public string BuildJsonRequestBody(string placeholderBody, List<RequestProperty> properties)
    {
        foreach (var property in properties.Where(p => p.IsIncluded && p.ParameterLocation == "body"))
        {
            string value = property.Value == null ? "null"
                : property.Type is "integer" or "number" or "boolean" ? property.Value
                : JsonSerializer.Serialize(property.Value);
            placeholderBody = placeholderBody.Replace("\"{{" + property.Placeholder + "}}\"", value);
        }

        return placeholderBody;
    }
}
