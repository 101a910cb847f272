/*
 * Empty implementations, so both selection query interfaces can be resolved from dependency
 * injection.
 */
using Obnonia.ApiConnector.Optimizely.Core.Services.Abstract;

namespace Obnonia.ApiConnector.Optimizely.Core.Services.Concrete;

public sealed class SelectionQueryCachingService : ISelectionQueryCachingService
{
}

public sealed class RequestConfigSelectionQueryService : IRequestConfigSelectionQueryService
{
}
