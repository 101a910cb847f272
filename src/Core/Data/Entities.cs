using Obnonia.ApiConnector.Optimizely.Core.Common;

namespace Obnonia.ApiConnector.Optimizely.Core.Data;

public interface IEntity
{
    Guid Id { get; set; }
}

/// <summary>
/// A connection to an outside API. Deleting it only marks it deleted.
/// </summary>
public class ApiConfigEntity : IEntity
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? Url { get; set; }

    public string ApiType { get; set; } = ApiConnectorCoreConstants.RestApiType;

    public string? SchemaData { get; set; }

    public bool IsDeleted { get; set; }
}

public class HeaderEntity
{
    public Guid Id { get; set; }

    public Guid ApiConfigId { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? Value { get; set; }
}

/// <summary>
/// An operation found in a connection's OpenAPI schema.
/// </summary>
public class RestEndpointEntity
{
    public Guid Id { get; set; }

    public Guid ApiConfigId { get; set; }

    public string Path { get; set; } = string.Empty;

    public string Method { get; set; } = string.Empty;

    public string? Summary { get; set; }
}

/// <summary>
/// A request to one endpoint of a connection. Deleting it only marks it deleted.
/// </summary>
public class RequestConfigEntity : IEntity
{
    public Guid Id { get; set; }

    public Guid ApiConfigId { get; set; }

    public Guid? RestEndpointId { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Method { get; set; } = "GET";

    public string Path { get; set; } = string.Empty;

    public string? PlaceholderBody { get; set; }

    public bool IsDeleted { get; set; }
}

public class RequestSchemaEntity : IEntity
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? Content { get; set; }
}

/// <summary>
/// Joins a request config to a request schema; properties and transforms belong to a mapping.
/// </summary>
public class RequestConfigRequestSchemaMappingEntity : IEntity
{
    public Guid Id { get; set; }

    public Guid RequestConfigId { get; set; }

    public Guid? RequestSchemaId { get; set; }
}

public class TransformEntity
{
    public Guid Id { get; set; }

    public Guid RequestConfigRequestSchemaMappingId { get; set; }

    public string TransformerId { get; set; } = string.Empty;

    public string NodePath { get; set; } = string.Empty;
}

public class AuditEntity
{
    public Guid Id { get; set; }

    public DateTime Date { get; set; }

    public string? ActionedBy { get; set; }

    public string RecordType { get; set; } = string.Empty;

    public string OperationType { get; set; } = string.Empty;

    public Guid RecordId { get; set; }

    public string? ApiType { get; set; }
}
