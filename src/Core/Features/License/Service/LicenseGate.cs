/*
 * Turns the licence server's JSON answer into a LicenseStatus. A missing address, a null answer or
 * a failed request becomes an unlicensed status with a message instead of an exception.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Options;
using Obnonia.ApiConnector.Optimizely.Core.Features.Configuration;

namespace Obnonia.ApiConnector.Optimizely.Core.Features.License.Service;

public sealed record LicenseStatus(bool IsLicensed, string Message);

public interface ILicenseGate
{
    Task<LicenseStatus> GetStatusAsync();
}

/// <summary>
/// Asks the licence server at the configured address for this site's licence. No address, no
/// answer or a refusal all mean unlicensed.
/// </summary>
public sealed class LicenseGate(IHttpClientFactory httpClientFactory, IOptions<AddOnSetupOptions> setupOptions) : ILicenseGate
{
    public async Task<LicenseStatus> GetStatusAsync()
    {
        string? licenseServerUrl = setupOptions.Value.LicenseServerUrl;
        // An address of only whitespace counts as no address.
        if (string.IsNullOrWhiteSpace(licenseServerUrl))
        {
            return new LicenseStatus(false, "No licence server is configured.");
        }

        try
        {
            // GetFromJsonAsync throws HttpRequestException on a non-success status, which the
            // catch turns into an unlicensed status; a JSON body of null takes the ?? branch.
            return await httpClientFactory.CreateClient().GetFromJsonAsync<LicenseStatus>(licenseServerUrl)
                ?? new LicenseStatus(false, "The licence server gave no answer.");
        }
        catch (HttpRequestException exception)
        {
            return new LicenseStatus(false, $"The licence server could not be asked: {exception.Message}");
        }
    }
}
