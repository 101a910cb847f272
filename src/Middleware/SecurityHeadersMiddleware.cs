using Microsoft.AspNetCore.Http;
using Obnonia.ApiConnector.Optimizely.Core.Common;

namespace Obnonia.ApiConnector.Optimizely.Middleware;

/// <summary>
/// Adds security headers to the add-on's responses; the host's own pages are left as they are.
/// </summary>
public sealed class SecurityHeadersMiddleware(RequestDelegate next)
{
    public Task InvokeAsync(HttpContext context)
    {
        if (context.Request.Path.StartsWithSegments(ApiConnectorCoreConstants.BasePath))
        {
            var headers = context.Response.Headers;
            headers.XContentTypeOptions = "nosniff";
            headers.XFrameOptions = "SAMEORIGIN";
            headers["Referrer-Policy"] = "same-origin";
        }

        return next(context);
    }
}
