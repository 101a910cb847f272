using Obnonia.ApiConnector.Optimizely.Core.Models;

namespace Obnonia.ApiConnector.Optimizely.Core.Features.Property.Data;

/// <summary>
/// The whole set of properties of one schema mapping; saving it replaces the stored set.
/// </summary>
public sealed class PropertiesRequestModel
{
    public List<RequestProperty> Properties { get; set; } = [];
}
