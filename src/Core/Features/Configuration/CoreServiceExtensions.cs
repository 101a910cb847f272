/*
 * Wires the add-on into the host's dependency injection. It runs the caller's setup action on a
 * fresh AddOnSetupOptions and registers the PostgreSQL data context with that object's connection
 * string. It then registers the HTTP helpers and each feature service as scoped. Services resolved
 * in one scope share the same data context instance, so changes tracked by one of them are written
 * by whichever calls SaveChangesAsync.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Obnonia.ApiConnector.Optimizely.Core.Data;
using Obnonia.ApiConnector.Optimizely.Core.Features.ApiClient.Service;
using Obnonia.ApiConnector.Optimizely.Core.Features.ApiConfig.Service;
using Obnonia.ApiConnector.Optimizely.Core.Features.Audit.Repository;
using Obnonia.ApiConnector.Optimizely.Core.Features.GlobalSettings.Service;
using Obnonia.ApiConnector.Optimizely.Core.Features.Headers.Service;
using Obnonia.ApiConnector.Optimizely.Core.Features.License.Service;
using Obnonia.ApiConnector.Optimizely.Core.Features.ModelMapper.Service;
using Obnonia.ApiConnector.Optimizely.Core.Features.ModelMapper.Service.REST;
using Obnonia.ApiConnector.Optimizely.Core.Features.Property.Service;
using Obnonia.ApiConnector.Optimizely.Core.Features.RequestConfig.Service;
using Obnonia.ApiConnector.Optimizely.Core.Features.RequestSchema.Service;
using Obnonia.ApiConnector.Optimizely.Core.Features.RestEndpoint.Service;
using Obnonia.ApiConnector.Optimizely.Core.Features.RestSchema.Service;
using Obnonia.ApiConnector.Optimizely.Core.Features.Transform.Service;

namespace Obnonia.ApiConnector.Optimizely.Core.Features.Configuration;

public static class CoreServiceExtensions
{
    /// <summary>
    /// Registers the add-on's PostgreSQL data context and the services of every feature.
    /// </summary>
    public static IServiceCollection AddApiConnectorCoreServices(this IServiceCollection services, Action<AddOnSetupOptions>? addOnSetupOptions = default)
    {
        // The connection string is read now, because the data context is registered now.
        var setupOptions = new AddOnSetupOptions();
        // With no action, every option keeps its default, so ConnectionString stays null.
        addOnSetupOptions?.Invoke(setupOptions);
        // The options lambda runs whenever a context is created and reads the captured
        // setupOptions, which the setup action has already filled by then.
        services.AddDbContext<ApiConnectorDataContext>(options => options.UseNpgsql(setupOptions.ConnectionString));

        // Supplies the IHttpClientFactory that LicenseGate uses.
        services.AddHttpClient();
        // Supplies the IHttpContextAccessor from which RequestConfigService reads the current user
        // on delete.
        services.AddHttpContextAccessor();
        // The scoped lifetime matches the data context's, which AddDbContext registers as scoped,
        // so no service outlives its context.
        services.AddScoped<IApiConfigService, ApiConfigService>();
        services.AddScoped<IApiClientService, ApiClientService>();
        services.AddScoped<IAuditRepository, AuditRepository>();
        services.AddScoped<IGlobalSettingsService, GlobalSettingsService>();
        services.AddScoped<IHeaderService, HeaderService>();
        services.AddScoped<ILicenseGate, LicenseGate>();
        services.AddScoped<IModelMapperService, ModelMapperService>();
        services.AddScoped<IRestModelMapperService, RestModelMapperService>();
        services.AddScoped<IPropertyService, PropertyService>();
        services.AddScoped<IRequestConfigService, RequestConfigService>();
        services.AddScoped<IRequestSchemaService, RequestSchemaService>();
        services.AddScoped<IRestEndpointService, RestEndpointService>();
        services.AddScoped<IRestSchemaService, RestSchemaService>();
        services.AddScoped<ITransformService, TransformService>();

        // Returning the collection lets the host chain further registrations.
        return services;
    }
}
