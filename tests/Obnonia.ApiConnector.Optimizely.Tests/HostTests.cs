/*
 * Exercises the add-on as hosted by HostFixture over real HTTP: the admin menu link, role checks
 * on the API, the landing page, embedded static files, the app route fallback, security headers
 * and error responses. Tests sign in through the fixture, sometimes with a role, and compare
 * status codes, headers and page text. The static-file and header tests use a bare HttpClient with
 * no sign-in.
 */
using System.Net;
using System.Net.Http.Json;

namespace Obnonia.ApiConnector.Optimizely.Tests;

/// <summary>
/// The host's part: menu, sign-in and policy, landing page, embedded files and middleware.
/// </summary>
[Collection("Host")]
public sealed class HostTests(HostFixture host)
{
    /// <summary>
    /// Root of the add-on's administration UI. Static and app paths are appended straight to it, so
    /// it must keep its trailing slash.
    /// </summary>
    private const string Administration = "/obnonia.apiconnector.optimizely/administration/";

    [Fact]
    public async Task Menu_ShowsTheAddOnToCmsAdminsOnly()
    {
        // The admin login passes no role argument, while the editor gets "CmsEditors". Only the
        // first is expected to see the exact menu link to Administration.
        using var admin = await host.LoginAsync("menu-admin");
        using var editor = await host.LoginAsync("menu-editor", "CmsEditors");

        Assert.Contains($"<a href=\"{Administration}\">Obnonia Connect</a>", await admin.GetStringAsync("/"));
        Assert.DoesNotContain("Obnonia Connect", await editor.GetStringAsync("/"));
    }

    [Fact]
    public async Task AddOnApi_RefusesOtherRolesAndAnonymousUsers()
    {
        using var editor = await host.LoginAsync("api-editor", "CmsEditors");
        // Redirects are turned off so that an unauthenticated call reports its own status instead
        // of following a redirect elsewhere.
        using var anonymous = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(host.BaseAddress) };

        // Signing in without the needed role gives 403, while making the call with no sign-in at
        // all gives 401.
        Assert.Equal(HttpStatusCode.Forbidden, (await editor.GetAsync(HostFixture.Api + "v2/ApiConfig/GetAll")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync(HostFixture.Api + "v2/ApiConfig/GetAll")).StatusCode);
    }

    [Fact]
    public async Task LandingPage_LoadsTheRestAppOrTheSoapAssets()
    {
        using var admin = await host.LoginAsync("landing-admin");

        string rest = await admin.GetStringAsync(Administration);
        // The SelectedApiType=soap query switches the page from referencing the REST app under
        // administration/app to loading the two SOAP bundles.
        string soap = await admin.GetStringAsync(Administration + "?SelectedApiType=soap");

        Assert.Contains("Obnonia Connect", rest);
        Assert.Contains("administration/app\"", rest);
        Assert.DoesNotContain("static/soap/", rest);
        Assert.Contains("static/soap/index-app.js", soap);
        Assert.Contains("static/soap/index-app.css", soap);
    }

    [Fact]
    public async Task StaticFiles_AreServedFromTheEmbeddedResources()
    {
        // There is no login here, because embedded files are expected to be reachable anonymously.
        using var client = new HttpClient { BaseAddress = new Uri(host.BaseAddress) };

        var script = await client.GetAsync(Administration + "static/soap/index-app.js");
        var style = await client.GetAsync(Administration + "static/index-app.css");
        var missing = await client.GetAsync(Administration + "static/rest/missing.js");

        Assert.Equal("application/javascript", script.Content.Headers.ContentType?.MediaType);
        // Scripts are cached for a year: 31557600 seconds is 365.25 days of 86400 seconds.
        Assert.Equal("public, max-age=31557600", script.Headers.CacheControl?.ToString());
        Assert.Equal("text/css", style.Content.Headers.ContentType?.MediaType);
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }

    [Fact]
    public async Task AppRoutes_ServePagesAndAssetsWithTheIndexFallback()
    {
        using var client = new HttpClient { BaseAddress = new Uri(host.BaseAddress) };
        // The index file is fetched first as the reference that client-side routes must match
        // exactly.
        string index = await client.GetStringAsync(Administration + "static/rest/index.html");

        var page = await client.GetAsync(Administration + "app/settings");
        var asset = await client.GetAsync(Administration + "app/main.js");
        // A missing .js file under app/ answers 404 instead of the index. By contrast,
        // app/settings and app itself get the index content.
        var missingAsset = await client.GetAsync(Administration + "app/missing.js");

        Assert.Equal(index, await page.Content.ReadAsStringAsync());
        Assert.Equal(index, await client.GetStringAsync(Administration + "app"));
        // The index fallback is marked no-store, unlike the cached static scripts.
        Assert.True(page.Headers.CacheControl?.NoStore);
        Assert.Equal("application/javascript", asset.Content.Headers.ContentType?.MediaType);
        Assert.Equal(HttpStatusCode.NotFound, missingAsset.StatusCode);
    }

    [Fact]
    public async Task SecurityHeaders_AreAddedToTheAddOnsResponsesOnly()
    {
        using var client = new HttpClient { BaseAddress = new Uri(host.BaseAddress) };

        var addOn = await client.GetAsync(Administration + "static/index-app.css");
        var hostPage = await client.GetAsync("/");

        Assert.Equal("nosniff", addOn.Headers.GetValues("X-Content-Type-Options").Single());
        Assert.Equal("SAMEORIGIN", addOn.Headers.GetValues("X-Frame-Options").Single());
        // The host's own page at "/" must not get the add-on's frame header.
        Assert.False(hostPage.Headers.Contains("X-Frame-Options"));
    }

    [Fact]
    public async Task ExceptionHandling_AnswersNotFoundOr500WithTheMessage()
    {
        using var admin = await host.LoginAsync("errors-admin");
        Guid apiConfigId = await host.CreateConnectionAsync(admin, "Errors");

        // A random restEndpointId that the connection does not contain takes the 404 path. Its
        // JSON body holds the text under the "message" key.
        var notFound = await admin.PostAsJsonAsync(HostFixture.Api + "v2/RequestConfig/Create", new { apiConfigId, restEndpointId = Guid.NewGuid() });
        // Upserting a connection with only a name and no schema gives a 500 whose body contains
        // "no schema".
        var failed = await admin.PutAsJsonAsync(HostFixture.Api + "v2/ApiConfig/Upsert", new { name = "No schema" });

        Assert.Equal(HttpStatusCode.NotFound, notFound.StatusCode);
        Assert.Contains("no longer exists", (await notFound.Content.ReadFromJsonAsync<Dictionary<string, string>>())!["message"]);
        Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
        Assert.Contains("no schema", await failed.Content.ReadAsStringAsync());
    }
}
