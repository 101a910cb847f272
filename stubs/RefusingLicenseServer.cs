/*
 * Stand-in for the licence server that the add-on's licence gate asks. The real server can't be
 * had here, so this one answers every question with a refusal: no site is ever licensed.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Stubs;

public static class RefusingLicenseServer
{
    public static IEndpointConventionBuilder MapRefusingLicenseServer(this IEndpointRouteBuilder endpoints, string pattern)
    {
        return endpoints.MapGet(pattern, () => Results.Json(new { IsLicensed = false, Message = "No licence is held for this site." }));
    }
}
