using Obnonia.ApiConnector.Optimizely.Core.Data;

namespace Obnonia.ApiConnector.Optimizely.Core.Features.Transform.Data;

/// <summary>
/// The whole set of transforms of one schema mapping; saving it replaces the stored set.
/// </summary>
public sealed class TransformsRequestModel
{
    public List<TransformEntity> Transforms { get; set; } = [];
}
