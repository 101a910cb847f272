namespace Obnonia.ApiConnector.Optimizely.Core.Features.GlobalSettings.Data;

/// <summary>
/// Settings of every outbound API call: the User-Agent sent when the call names none, and the time
/// to wait for an answer.
/// </summary>
public sealed class GlobalSettingsRequest
{
    public string? UserAgent { get; set; }

    public int? TimeoutSeconds { get; set; }
}
