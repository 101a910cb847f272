/*
 * Exercises connection storage through the v2 and legacy controllers and the direct test calls,
 * against the fixture's echo API. Each test logs in as its own user and creates its own
 * connection, so assertions only look at data that test made. The schema tests rely on
 * HostFixture.Schema having one path with GET and PUT, so endpoint lists and ids can be compared
 * exactly. The outbound tests read back the echoed method, body and headers to see what the add-on
 * really sent.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Obnonia.ApiConnector.Optimizely.Tests;

/// <summary>
/// Connections (v2 and legacy) with their endpoints and headers, and the direct test calls.
/// </summary>
[Collection("Host")]
public sealed class ApiConfigTests(HostFixture host)
{
    /// <summary>
    /// Prefix of the v2 controller; the legacy tests use apiconfig/ instead.
    /// </summary>
    private const string ApiConfig = HostFixture.Api + "v2/ApiConfig/";

    [Fact]
    public async Task Upsert_StoresTheConnectionWithItsSchemaEndpointsAndHeaders()
    {
        using var admin = await host.LoginAsync("connection-admin");
        Guid id = await host.CreateConnectionAsync(admin, "Pets");

        var connection = await HostFixture.JsonAsync(await admin.GetAsync(ApiConfig + $"Get/{id}"));
        var all = await HostFixture.JsonAsync(await admin.GetAsync(ApiConfig + "GetAll"));
        var endpoints = await HostFixture.JsonAsync(await admin.GetAsync(HostFixture.Api + $"v2/RestEndpoint/GetAll?apiConfigId={id}"));
        var headers = await HostFixture.JsonAsync(await admin.GetAsync(HostFixture.Api + $"v2/Header/GetAll?apiConfigId={id}"));

        Assert.Equal(host.Outside, connection.GetProperty("url").GetString());
        Assert.Contains(all.EnumerateArray(), c => c.GetProperty("id").GetGuid() == id && c.GetProperty("name").GetString() == "Pets");
        // The test schema has one path with two operations, so exactly these two endpoints are
        // stored; Order makes the check independent of the stored order.
        Assert.Equal(["GET /pets/{id}", "PUT /pets/{id}"], endpoints.EnumerateArray().Select(e => $"{e.GetProperty("method")} {e.GetProperty("path")}").Order());
        // Only the header given at creation is stored.
        Assert.Equal("X-Test=connection", string.Join(",", headers.EnumerateArray().Select(h => $"{h.GetProperty("name")}={h.GetProperty("value")}")));
    }

    [Fact]
    public async Task Upsert_ReadsYamlSchemasAndKeepsEndpointsStillInTheSchema()
    {
        using var admin = await host.LoginAsync("update-admin");
        Guid id = await host.CreateConnectionAsync(admin, "Update");
        var before = await HostFixture.JsonAsync(await admin.GetAsync(HostFixture.Api + $"v2/RestEndpoint/GetAll?apiConfigId={id}"));

        // Swapping put for post keeps GET and replaces the PUT endpoint; keptId is then read to
        // see whether GET kept its id.
        var updated = await admin.PutAsJsonAsync(ApiConfig + "Upsert", new { id, name = "Update", url = host.Outside, schemaData = HostFixture.Schema.Replace("\"put\"", "\"post\"") });
        Guid keptId = await HostFixture.EndpointIdAsync(admin, id, "GET");
        // The YAML schema has only GET /pets, so this save removes both /pets/{id} endpoints.
        var yaml = await admin.PutAsJsonAsync(ApiConfig + "Upsert", new { id, name = "Update", url = host.Outside, schemaData = HostFixture.YamlSchema });
        // A schema without paths is refused with 500, and the endpoints stay those of the YAML
        // save.
        var noPaths = await admin.PutAsJsonAsync(ApiConfig + "Upsert", new { id, name = "Update", schemaData = "openapi: 3.0.1\ninfo: { title: Empty, version: '1' }\npaths: {}" });
        var after = await HostFixture.JsonAsync(await admin.GetAsync(HostFixture.Api + $"v2/RestEndpoint/GetAll?apiConfigId={id}"));

        Assert.Equal(HttpStatusCode.OK, updated.StatusCode);
        Assert.Equal(HttpStatusCode.OK, yaml.StatusCode);
        Assert.Equal(HttpStatusCode.InternalServerError, noPaths.StatusCode);
        Assert.Equal("GET /pets", after.EnumerateArray().Select(e => $"{e.GetProperty("method")} {e.GetProperty("path")}").Single());
        // The GET id from before any update equals the one after the first update, so a matching
        // endpoint is updated in place, not recreated.
        Assert.Equal(before.EnumerateArray().Single(e => e.GetProperty("method").GetString() == "GET").GetProperty("id").GetGuid(), keptId);
    }

    [Fact]
    public async Task Delete_HidesTheConnectionAndAnswersNotFoundTheSecondTime()
    {
        using var admin = await host.LoginAsync("delete-admin");
        Guid id = await host.CreateConnectionAsync(admin, "Deleted");

        // The first delete answers 204; the second answers 404 because the connection is already
        // gone.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync(ApiConfig + $"Delete/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync(ApiConfig + $"Delete/{id}")).StatusCode);
        // Get of a deleted id answers 204 No Content instead of 404, and GetAll leaves it out, so
        // the record is hidden rather than reported missing.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.GetAsync(ApiConfig + $"Get/{id}")).StatusCode);
        var all = await HostFixture.JsonAsync(await admin.GetAsync(ApiConfig + "GetAll"));
        Assert.DoesNotContain(all.EnumerateArray(), c => c.GetProperty("id").GetGuid() == id);
    }

    [Fact]
    public async Task TestRestEndpoint_CallsTheUrlWithTheChosenAuthentication()
    {
        using var admin = await host.LoginAsync("test-admin");

        // The lower-case method must go out upper-cased, the body as given, the Bearer method as
        // an Authorization header built from the token, and the extra header alongside.
        var result = await HostFixture.JsonAsync(await admin.PostAsJsonAsync(ApiConfig + "TestRestEndpoint", new
        {
            url = host.Outside + "/items",
            method = "post",
            body = "{\"a\":1}",
            authMethod = "Bearer",
            authToken = "secret",
            headers = new Dictionary<string, string> { ["X-Extra"] = "1" }
        }));
        var echo = JsonDocument.Parse(result.GetProperty("content").GetString()!).RootElement;
        // Nothing listens on loopback port 1, so the call fails and the controller answers 500;
        // the failure body names the flag IsSuccess, unlike the camelCase success body.
        var failed = await admin.PostAsJsonAsync(ApiConfig + "TestRestEndpoint", new { url = "http://127.0.0.1:1/", method = "GET" });

        Assert.True(result.GetProperty("isSuccess").GetBoolean());
        Assert.Equal("POST", echo.GetProperty("method").GetString());
        Assert.Equal("{\"a\":1}", echo.GetProperty("body").GetString());
        Assert.Equal("Bearer secret", echo.GetProperty("headers").GetProperty("Authorization").GetString());
        Assert.Equal("1", echo.GetProperty("headers").GetProperty("X-Extra").GetString());
        // With no global settings saved, the add-on's default user agent is sent.
        Assert.Equal("Obnonia.ApiConnector.Optimizely", echo.GetProperty("headers").GetProperty("User-Agent").GetString());
        Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
        Assert.False((await failed.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("IsSuccess").GetBoolean());
    }

    /// <summary>
    /// Runs once per controller, v2 and legacy, which must behave alike.
    /// </summary>
    [Theory]
    [InlineData("v2/ApiConfig/")]
    [InlineData("apiconfig/")]
    public async Task MakeApiRequest_PostsTheSoapEnvelopeWithTheHeaders(string controller)
    {
        using var admin = await host.LoginAsync("soap-admin");
        // Endpoint and envelope travel escaped in the query string, while the JSON body carries
        // the headers.
        string url = HostFixture.Api + controller + "MakeApiRequest?endpoint=" + Uri.EscapeDataString(host.Outside + "/soap") + "&requestBody=" + Uri.EscapeDataString("<Envelope/>");

        var response = await admin.PostAsJsonAsync(url, new Dictionary<string, string> { ["SOAPAction"] = "Get" });
        var echo = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        // Replacing the escaped /soap with /fail targets the route that answers 503, which comes
        // back as 500.
        var failed = await admin.PostAsJsonAsync(url.Replace("%2Fsoap", "%2Ffail"), new Dictionary<string, string>());

        Assert.Equal("<Envelope/>", echo.GetProperty("body").GetString());
        Assert.Equal("Get", echo.GetProperty("headers").GetProperty("SOAPAction").GetString());
        // StartsWith allows parameters such as a charset after the SOAP 1.2 media type.
        Assert.StartsWith("application/soap+xml", echo.GetProperty("headers").GetProperty("Content-Type").GetString());
        Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
    }

    [Fact]
    public async Task LegacyUpsert_SavesAndUpdatesASoapConnection()
    {
        using var admin = await host.LoginAsync("legacy-admin");
        const string Legacy = HostFixture.Api + "apiconfig/";

        // Legacy Upsert answers the id as a JSON string; the second call with that id updates the
        // same record instead of inserting.
        Guid id = (await HostFixture.JsonAsync(await admin.PostAsJsonAsync(Legacy + "Upsert", new { name = "Soap", url = "http://soap" }))).GetGuid();
        await HostFixture.JsonAsync(await admin.PostAsJsonAsync(Legacy + "Upsert", new { id, name = "Soap 2", url = "http://soap", headers = new Dictionary<string, string> { ["SOAPAction"] = "A" } }));
        var stored = await HostFixture.JsonAsync(await admin.GetAsync(Legacy + $"GetByIdAsync?id={id}"));
        var all = await HostFixture.JsonAsync(await admin.GetAsync(Legacy + "GetAll"));

        Assert.Equal("Soap 2", stored.GetProperty("name").GetString());
        // Connections saved through the legacy controller are typed SOAP.
        Assert.Equal("SOAP", stored.GetProperty("apiType").GetString());
        Assert.Equal("A", stored.GetProperty("headers").GetProperty("SOAPAction").GetString());
        Assert.Contains(all.EnumerateArray(), c => c.GetProperty("id").GetGuid() == id);
    }
}
