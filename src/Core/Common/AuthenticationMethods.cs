/*
 * Sets the Authorization or X-API-Key header of an outbound request from a method name and a
 * token, matching the name without regard to case.
 */
using System.Net.Http.Headers;
using System.Text;

namespace Obnonia.ApiConnector.Optimizely.Core.Common;

/// <summary>
/// The ways a caller can authenticate an outbound request: Bearer, ApiKey or Basic.
/// </summary>
public static class AuthenticationMethods
{
    public static bool Is(string? method, string name)
    {
        return string.Equals(method, name, StringComparison.OrdinalIgnoreCase);
    }

    public static void Apply(HttpRequestHeaders headers, string? method, string? token)
    {
        // Without both a method and a token no header is added.
        if (string.IsNullOrEmpty(method) || string.IsNullOrEmpty(token))
        {
            return;
        }

        if (Is(method, "Bearer"))
        {
            headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        else if (Is(method, "ApiKey"))
        {
            headers.Add("X-API-Key", token);
        }
        else if (Is(method, "Basic"))
        {
            // The token's UTF-8 bytes are Base64-encoded as they stand; any other method name
            // passes all three branches and adds nothing.
            headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(token)));
        }
    }
}
