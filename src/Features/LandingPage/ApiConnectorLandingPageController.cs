/*
 * Serves the administration landing view and the files of the embedded front ends through the
 * static file resolver. Index builds the view model, defaults the API type to REST and adds the
 * SOAP script and stylesheet names only when SOAP is selected. The static routes fetch bytes by
 * name, treat an empty array as a missing file and return 404; files that are found get a one-year
 * public cache. The app routes serve REST Angular pages: extension-less paths map to .html, and a
 * missing page falls back to index.html so client-side routes still load the app, with caching
 * turned off for these pages.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Obnonia.ApiConnector.Optimizely.Common;
using Obnonia.ApiConnector.Optimizely.Features.StaticFile;
using System;
using System.Linq;
using System.Reflection;

namespace Obnonia.ApiConnector.Optimizely.Features.LandingPage;

/// <summary>
/// Controller specific for the landing page of the Obnonia Connect
/// </summary>
[ApiExplorerSettings(IgnoreApi = true)]
[Authorize(Policy = ApiConnectorUIConstants.AuthorizationPolicy)]
public sealed class ApiConnectorLandingPageController(IStaticFileResolver staticFileResolver) : Controller
{
    private readonly IStaticFileResolver _staticFileResolver = staticFileResolver;

    /// <summary>
    /// The base controller for the landing page. Returns the view for the selected API type, including the SOAP asset names when SOAP is selected.
    /// </summary>
    /// <returns> The desired IActionResult that corresponds to the view of the landing page</returns>
    [HttpGet]
    [Route("/obnonia.apiconnector.optimizely/administration/")]
    public IActionResult Index(string SelectedApiType)
    {
        var model = GetModel();
        // A missing query value selects REST. The comparison below is exact, so any other value,
        // including SOAP written in a different case, skips the SOAP asset lookup.
        model.SelectedApiType = SelectedApiType ?? "rest";

        if (model.SelectedApiType == "soap")
        {
            model.SoapJavaScriptFileName = _staticFileResolver.GetSoapJavaScriptFileName();
            model.SoapStyleSheetFileName = _staticFileResolver.GetSoapStyleSheetFileName();
        }

        return View(model);
    }

    /// <summary>
    /// Returns the requested SOAP static file (JS, CSS, or image) from the /administration/static/soap/ endpoint
    /// </summary>
    /// <param name="staticFileName">The name of the SOAP static file to serve</param>
    /// <returns>A static file resource</returns>
    [HttpGet]
    [Route("/obnonia.apiconnector.optimizely/administration/static/soap/{**staticFileName}")]
    [AllowAnonymous]
    public IActionResult SoapStaticFile(string staticFileName)
    {
        var fileBytes = _staticFileResolver.GetSoapFileContent(staticFileName);
        var mimeType = _staticFileResolver.GetFileMimeType(staticFileName);

        // This check expects the resolver to return an empty array, not null, for a file it cannot
        // find.
        if (fileBytes.Length == 0)
        {
            return NotFound($"The requested SOAP file '{staticFileName}' does not exist.");
        }

        Response.Headers["Content-Type"] = mimeType;
        // 31557600 seconds is 365.25 days, so browsers and proxies may reuse the file for a year
        // without asking again.
        Response.Headers["Cache-Control"] = "public, max-age=31557600";

        return File(fileBytes, mimeType);
    }

    /// <summary>
    /// Returns the requested REST static file (JS, CSS, or image) from the /administration/static/rest/ endpoint
    /// </summary>
    /// <param name="staticFileName">The name of the REST static file to serve</param>
    /// <returns>A static file resource</returns>
    [HttpGet]
    [Route("/obnonia.apiconnector.optimizely/administration/static/rest/{**staticFileName}")]
    [AllowAnonymous]
    public IActionResult RestStaticFile(string staticFileName)
    {
        var fileBytes = _staticFileResolver.GetRestFileContent(staticFileName);
        var mimeType = _staticFileResolver.GetFileMimeType(staticFileName);

        if (fileBytes.Length == 0)
        {
            return NotFound($"The requested REST file '{staticFileName}' does not exist.");
        }

        Response.Headers["Content-Type"] = mimeType;
        Response.Headers["Cache-Control"] = "public, max-age=31557600";

        return File(fileBytes, mimeType);
    }

    /// <summary>
    /// Returns the requested Application static file (JS, CSS, or image) from the /administration/static/ endpoint
    /// </summary>
    /// <param name="staticFileName">The name of the static file to serve</param>
    /// <returns>A static file resource</returns>
    [HttpGet]
    [Route("/obnonia.apiconnector.optimizely/administration/static/{**staticFileName}")]
    [AllowAnonymous]
    public IActionResult ApplicationStaticFile(string staticFileName)
    {
        // Paths under static/soap/ and static/rest/ go to the actions above because a literal
        // segment outranks this catch-all, so only other paths reach this general lookup.
        var fileBytes = _staticFileResolver.GetFileContent(staticFileName);
        var mimeType = _staticFileResolver.GetFileMimeType(staticFileName);

        if (fileBytes.Length == 0)
        {
            return NotFound($"The requested file '{staticFileName}' does not exist.");
        }

        Response.Headers["Content-Type"] = mimeType;
        Response.Headers["Cache-Control"] = "public, max-age=31557600";

        return File(fileBytes, mimeType);
    }

    /// <summary>
    /// Returns the REST Angular app's index.html (main entry point) from the /administration/app/ endpoint
    /// </summary>
    /// <returns>The REST Angular app's index.html file</returns>
    [HttpGet]
    [Route("/obnonia.apiconnector.optimizely/administration/app")]
    [AllowAnonymous]
    public IActionResult StaticAppLandingPage()
    {
        // The bare app URL always serves the entry page, with the same fallback and no-cache
        // handling as sub-pages.
        return ServeRestAppPage("index.html");
    }

    /// <summary>
    /// Catch-all handler for all REST Angular app sub-pages and their assets (JS, CSS, images). 
    /// Differentiates between static assets and HTML pages, ensuring assets are served correctly while allowing the Angular app to handle client-side routing for page requests.
    /// </summary>
    [HttpGet]
    [Route("/obnonia.apiconnector.optimizely/administration/app/{**page}")]
    [AllowAnonymous]
    public IActionResult StaticAppSubPage(string page)
    {
        // Check if the requested path is a static asset (has a known file extension)
        var assetExtensions = new[] { ".js", ".css", ".png", ".jpg", ".jpeg", ".gif", ".svg", ".ico", ".json", ".map", ".woff", ".woff2", ".ttf", ".eot", ".txt" };
        // The extension test ignores case, so 'assets/Logo.PNG' counts as an asset, while
        // 'settings' or 'login.html' go on to page handling.
        if (assetExtensions.Any(ext => page != null && page.EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
        {
            // Serve the asset directly from the REST static folder
            var fileBytes = _staticFileResolver.GetRestFileContent(page ?? "");
            var mimeType = _staticFileResolver.GetFileMimeType(page ?? "");

            if (fileBytes.Length == 0)
            {
                return NotFound($"The requested asset '{page}' does not exist.");
            }

            Response.Headers["Content-Type"] = mimeType;
            Response.Headers["Cache-Control"] = "public, max-age=31557600";

            return File(fileBytes, mimeType);
        }

        // Route extension-less paths to <path>.html (e.g. login → login.html, main → main.html)
        string staticPage;
        if (page.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
            staticPage = page;
        else
            staticPage = page.TrimEnd('/') + ".html";

        return ServeRestAppPage(staticPage);
    }

    /// <summary>
    /// Looks up a REST app page by name. When the page is not found, it serves index.html in its
    /// place so the Angular router can render that path on the client.
    /// </summary>
    private IActionResult ServeRestAppPage(string staticPage)
    {
        var fileBytes = _staticFileResolver.GetRestFileContent(staticPage);
        var mimeType = _staticFileResolver.GetFileMimeType(staticPage);

        // Fall back to index.html only for pages with no own asset (SPA client-side routing)
        if (fileBytes.Length == 0 && staticPage != "index.html")
        {
            fileBytes = _staticFileResolver.GetRestFileContent("index.html");
            mimeType = _staticFileResolver.GetFileMimeType("index.html");
        }

        if (fileBytes.Length == 0)
        {
            return NotFound($"The requested page '{staticPage}' does not exist.");
        }

        Response.Headers["Content-Type"] = mimeType;
        // Unlike the assets, pages are not cached, so a changed page is picked up on the next
        // load.
        Response.Headers["Cache-Control"] = "no-cache, no-store, must-revalidate";

        return File(fileBytes, mimeType);
    }

    private ApiConnectorLandingPageViewModel GetModel()
    {
        return new ApiConnectorLandingPageViewModel
        {
            Title = "Obnonia Connect",
            Version = $"v{Assembly.GetAssembly(typeof(ApiConnectorLandingPageViewModel))?.GetName().Version}"
        };
    }

}

/// <summary>
/// Data handed to the landing view. The SOAP file names are filled only when SOAP is the selected
/// API type and stay null otherwise.
/// </summary>
public sealed class ApiConnectorLandingPageViewModel
{
    public string Title { get; set; }
    public string Version { get; set; }

    public string SelectedApiType { get; set; }
    public string SoapJavaScriptFileName { get; set; }

    public string SoapStyleSheetFileName { get; set; }
}
