using Microsoft.AspNetCore.Http;
using Obnonia.ApiConnector.Optimizely.Core.Common;

namespace Obnonia.ApiConnector.Optimizely.Middleware;

/// <summary>
/// Turns an exception that escapes one of the add-on's requests into a JSON answer with its
/// message: 404 for a record that does not exist, 500 for anything else.
/// </summary>
public sealed class ExceptionHandlingMiddleware(RequestDelegate next, ILogger<ExceptionHandlingMiddleware> logger)
{
    public async Task InvokeAsync(HttpContext context)
    {
        if (!context.Request.Path.StartsWithSegments(ApiConnectorCoreConstants.BasePath))
        {
            await next(context);
            return;
        }

        try
        {
            await next(context);
        }
        catch (Exception exception) when (!context.Response.HasStarted)
        {
            logger.LogError(exception, ApiConnectorCoreConstants.LogPrefix + " Request {Path} failed.", context.Request.Path);
            context.Response.StatusCode = exception is NotFoundException ? StatusCodes.Status404NotFound : StatusCodes.Status500InternalServerError;
            await context.Response.WriteAsJsonAsync(new { exception.Message });
        }
    }
}
