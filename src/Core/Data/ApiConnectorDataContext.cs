using Microsoft.EntityFrameworkCore;
using Obnonia.ApiConnector.Optimizely.Core.Features.GlobalSettings.Data;
using Obnonia.ApiConnector.Optimizely.Core.Models;

namespace Obnonia.ApiConnector.Optimizely.Core.Data;

public class ApiConnectorDataContext(DbContextOptions<ApiConnectorDataContext> options) : DbContext(options)
{
    public DbSet<ApiConfigEntity> ApiConfigs => Set<ApiConfigEntity>();

    public DbSet<HeaderEntity> Headers => Set<HeaderEntity>();

    public DbSet<RestEndpointEntity> RestEndpoints => Set<RestEndpointEntity>();

    public DbSet<RequestConfigEntity> RequestConfigs => Set<RequestConfigEntity>();

    public DbSet<RequestSchemaEntity> RequestSchemas => Set<RequestSchemaEntity>();

    public DbSet<RequestConfigRequestSchemaMappingEntity> RequestConfigRequestSchemaMappings => Set<RequestConfigRequestSchemaMappingEntity>();

    public DbSet<RequestProperty> Properties => Set<RequestProperty>();

    public DbSet<TransformEntity> Transforms => Set<TransformEntity>();

    public DbSet<AuditEntity> Audits => Set<AuditEntity>();

    public DbSet<GlobalSettingsRequest> GlobalSettings => Set<GlobalSettingsRequest>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Audit dates are local times, as the audit list's default range of today is.
        modelBuilder.Entity<AuditEntity>().Property(x => x.Date).HasColumnType("timestamp without time zone");
        // The settings are a single row; its key is not part of the settings model.
        modelBuilder.Entity<GlobalSettingsRequest>(settings =>
        {
            settings.Property<int>("Id");
            settings.HasKey("Id");
        });
    }

    /// <summary>
    /// Finds the record with the given id, or adds a new one with a new id when there is none.
    /// </summary>
    public async Task<(T Entity, bool IsNew)> FindOrAddAsync<T>(Guid? id) where T : class, IEntity, new()
    {
        T? entity = id is { } key && key != Guid.Empty ? await Set<T>().FindAsync(key) : null;
        if (entity != null)
        {
            return (entity, false);
        }

        entity = new T { Id = Guid.NewGuid() };
        Add(entity);
        return (entity, true);
    }

    /// <summary>
    /// Records a save or delete; the record is written with the next SaveChanges.
    /// </summary>
    public void AddAudit(string recordType, string operationType, Guid recordId, string? actionedBy, string? apiType)
    {
        Audits.Add(new AuditEntity
        {
            Id = Guid.NewGuid(),
            Date = DateTime.Now,
            ActionedBy = actionedBy,
            RecordType = recordType,
            OperationType = operationType,
            RecordId = recordId,
            ApiType = apiType
        });
    }

    public void AddAudit(string recordType, bool isNew, Guid recordId, string? actionedBy, string? apiType)
    {
        AddAudit(recordType, isNew ? "Create" : "Update", recordId, actionedBy, apiType);
    }
}
