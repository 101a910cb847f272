/*
 * Treats the first row of GlobalSettings as the settings. Reads return that row or fresh defaults,
 * and saves insert it the first time and overwrite its values afterwards.
 */
using Microsoft.EntityFrameworkCore;
using Obnonia.ApiConnector.Optimizely.Core.Common;
using Obnonia.ApiConnector.Optimizely.Core.Data;
using Obnonia.ApiConnector.Optimizely.Core.Features.GlobalSettings.Data;

namespace Obnonia.ApiConnector.Optimizely.Core.Features.GlobalSettings.Service;

public interface IGlobalSettingsService
{
    Task<GlobalSettingsRequest> GetAsync();

    Task SaveAsync(GlobalSettingsRequest request, string? requestedBy);
}

public sealed class GlobalSettingsService(ApiConnectorDataContext context) : IGlobalSettingsService
{
    public async Task<GlobalSettingsRequest> GetAsync()
    {
        // The row is read untracked, so edits to the returned object are not saved by a later
        // SaveChangesAsync; with no row, unsaved defaults with null values come back.
        return await context.GlobalSettings.AsNoTracking().FirstOrDefaultAsync() ?? new GlobalSettingsRequest();
    }

    public async Task SaveAsync(GlobalSettingsRequest request, string? requestedBy)
    {
        var stored = await context.GlobalSettings.FirstOrDefaultAsync();
        if (stored == null)
        {
            context.GlobalSettings.Add(request);
        }
        else
        {
            context.Entry(stored).CurrentValues.SetValues(request);
        }

        context.AddAudit("GlobalSettings", stored == null, Guid.Empty, requestedBy, ApiConnectorCoreConstants.RestApiType);
        await context.SaveChangesAsync();
    }
}
