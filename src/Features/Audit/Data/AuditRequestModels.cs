namespace Obnonia.ApiConnector.Optimizely.Features.Audit.Data;

/// <summary>
/// Filters of the audit list. Missing dates mean today, and an empty filter matches everything.
/// </summary>
public sealed class AuditRequestModel
{
    public DateTime? DateFrom { get; set; }

    public DateTime? DateTo { get; set; }

    public string? ActionedBy { get; set; }

    public string? RecordType { get; set; }

    public string? OperationType { get; set; }

    public string? ExcludedApiType { get; set; }

    public int From { get; set; }

    public int Take { get; set; }
}

public sealed class AuditUserRequestModel
{
    public string? ExcludedApiType { get; set; }
}
