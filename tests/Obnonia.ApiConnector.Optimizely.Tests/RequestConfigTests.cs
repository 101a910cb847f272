/*
 * Checks request configs end to end. The v2 endpoints build a config from a REST schema endpoint
 * and then edit, list, rebuild and delete it. The property endpoints store values per config. The
 * legacy routes save configs, mappings and properties in separate calls. Configs come from
 * HostFixture.CreateRequestConfigAsync, whose PUT case yields placeholders id, name and age, and
 * whose GET case yields id, verbose and X-Trace. Calls to the described API are checked through an
 * echo of method, path, query, headers and body, after SetValuesAsync has stored the values.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Obnonia.ApiConnector.Optimizely.Tests;

/// <summary>
/// Request configs (v2 and legacy) with their properties, and the calls they describe.
/// </summary>
[Collection("Host")]
public sealed class RequestConfigTests(HostFixture host)
{
    private const string RequestConfig = HostFixture.Api + "v2/RequestConfig/";
    private const string Legacy = HostFixture.Api + "requestconfig/";

    [Fact]
    public async Task Create_BuildsTheConfigWithPropertiesAndPlaceholderBodyFromTheSchema()
    {
        using var admin = await host.LoginAsync("create-admin");
        var (_, id) = await host.CreateRequestConfigAsync(admin, "PUT");

        var config = await HostFixture.JsonAsync(await admin.GetAsync(RequestConfig + $"Get/{id}"));
        var properties = await HostFixture.JsonAsync(await admin.GetAsync(HostFixture.Api + $"v2/Property/GetAll?requestConfigId={id}"));

        // The config's name defaults to the method followed by the path.
        Assert.Equal("PUT /pets/{id}", config.GetProperty("name").GetString());
        // The body is built from the schema's request body, with a quoted {{field}} placeholder
        // for each field: here name and age.
        Assert.Equal("{\"name\":\"{{name}}\",\"age\":\"{{age}}\"}", config.GetProperty("placeholderBody").GetString());
        // Properties come back with the path parameter first, then the body fields.
        Assert.Equal(["id path", "name body", "age body"], properties.EnumerateArray().Select(p => $"{p.GetProperty("placeholder")} {p.GetProperty("parameterLocation")}"));
    }

    [Fact]
    public async Task TestApiRequest_CallsTheApiWithTheSavedPropertyValues()
    {
        using var admin = await host.LoginAsync("call-admin");
        var (_, put) = await host.CreateRequestConfigAsync(admin, "PUT");
        var (_, get) = await host.CreateRequestConfigAsync(admin, "GET");
        // Age is saved with a value but excluded, so its placeholder stays untouched in the echoed
        // body.
        await SetValuesAsync(admin, put, new() { ["id"] = "7", ["name"] = "Rex", ["age"] = "3" }, excluded: "age");
        // The value "a b" checks that a path value containing a space reaches the API. Verbose and
        // X-Trace become the GET endpoint's query parameter and header.
        await SetValuesAsync(admin, get, new() { ["id"] = "a b", ["verbose"] = "true", ["X-Trace"] = "t1" });

        // TestApiRequest returns the called API's reply, which here echoes the request back as
        // JSON.
        var putEcho = JsonDocument.Parse(await (await admin.GetAsync(RequestConfig + $"TestApiRequest/{put}")).Content.ReadAsStringAsync()).RootElement;
        var getEcho = JsonDocument.Parse(await (await admin.GetAsync(RequestConfig + $"TestApiRequest/{get}")).Content.ReadAsStringAsync()).RootElement;

        Assert.Equal("PUT /pets/7", $"{putEcho.GetProperty("method")} {putEcho.GetProperty("path")}");
        Assert.Equal("{\"name\":\"Rex\",\"age\":\"{{age}}\"}", putEcho.GetProperty("body").GetString());
        // X-Test is not among the values set in this test, yet the echo shows it with the value
        // "connection".
        Assert.Equal("connection", putEcho.GetProperty("headers").GetProperty("X-Test").GetString());
        // The echoed query already starts with "?", so path and query are joined with nothing
        // between them.
        Assert.Equal("/pets/a b?verbose=true", $"{getEcho.GetProperty("path")}{getEcho.GetProperty("query")}");
        Assert.Equal("t1", getEcho.GetProperty("headers").GetProperty("X-Trace").GetString());
    }

    [Fact]
    public async Task UpdateAndLists_ShowTheNewNameUntilTheConfigIsDeleted()
    {
        using var admin = await host.LoginAsync("update-admin");
        var (apiConfigId, id) = await host.CreateRequestConfigAsync(admin, "GET");

        // Renames the config. Both list endpoints below must then show the new name.
        await HostFixture.JsonAsync(await admin.PutAsJsonAsync(RequestConfig + "Update", new { id, name = "Find pet" }));
        var all = await HostFixture.JsonAsync(await admin.GetAsync(RequestConfig + $"GetAll?apiConfigId={apiConfigId}"));
        var basic = await HostFixture.JsonAsync(await admin.GetAsync(RequestConfig + $"GetAllBasic?apiConfigId={apiConfigId}"));

        Assert.Equal("Find pet", all.EnumerateArray().Single().GetProperty("name").GetString());
        Assert.Equal($"{id} Find pet", basic.EnumerateArray().Select(c => $"{c.GetProperty("id")} {c.GetProperty("name")}").Single());
        // GetAll without apiConfigId answers 400 rather than returning an empty list.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync(RequestConfig + "GetAll")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync(RequestConfig + $"Delete/{id}")).StatusCode);
        // A second delete of the same id answers 404 after the first gave 204. Get on the deleted
        // id also answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync(RequestConfig + $"Delete/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync(RequestConfig + $"Get/{id}")).StatusCode);
        // TestApiRequest on a deleted id answers 500, not 404.
        Assert.Equal(HttpStatusCode.InternalServerError, (await admin.GetAsync(RequestConfig + $"TestApiRequest/{id}")).StatusCode);
        Assert.Empty((await HostFixture.JsonAsync(await admin.GetAsync(RequestConfig + $"GetAllBasic?apiConfigId={apiConfigId}"))).EnumerateArray());
    }

    [Fact]
    public async Task Create_WithAnExistingIdRebuildsItKeepingItsName()
    {
        using var admin = await host.LoginAsync("rebuild-admin");
        var (apiConfigId, id) = await host.CreateRequestConfigAsync(admin, "PUT");
        await admin.PutAsJsonAsync(RequestConfig + "Update", new { id, name = "Save pet" });
        Guid get = await HostFixture.EndpointIdAsync(admin, apiConfigId, "GET");

        // Create with an existing requestConfigId rebuilds that config in place against the GET
        // endpoint. It returns the same id.
        var rebuilt = await HostFixture.JsonAsync(await admin.PostAsJsonAsync(RequestConfig + "Create", new { requestConfigId = id, apiConfigId, restEndpointId = get }));
        var config = await HostFixture.JsonAsync(await admin.GetAsync(RequestConfig + $"Get/{id}"));
        var properties = await HostFixture.JsonAsync(await admin.GetAsync(HostFixture.Api + $"v2/Property/GetAll?requestConfigId={id}"));

        Assert.Equal(id, rebuilt.GetGuid());
        // The name set by Update survives the rebuild, while the method follows the new endpoint.
        // The PUT placeholders are replaced by the GET ones.
        Assert.Equal("Save pet GET", $"{config.GetProperty("name")} {config.GetProperty("method")}");
        Assert.Equal(["id", "verbose", "X-Trace"], properties.EnumerateArray().Select(p => p.GetProperty("placeholder").GetString()));
    }

    [Fact]
    public async Task Create_WithALegacyConfigIdGivesItItsOwnMappingAndKeepsOtherConfigsProperties()
    {
        using var admin = await host.LoginAsync("legacy-rebuild-admin");
        Guid apiConfigId = await host.CreateConnectionAsync(admin, "Legacy rebuild");
        // "Other" is a config made through the legacy route, with no mapping of its own.
        Guid other = (await HostFixture.JsonAsync(await admin.PostAsJsonAsync(Legacy + "Upsert", new { apiConfigId, name = "Other" }))).GetGuid();
        // This property is saved without a mapping id. Its placeholder is Other's id, so it can be
        // picked out of the unmapped list later.
        await admin.PostAsJsonAsync(HostFixture.Api + "property/Upsert", new { properties = new[] { new { placeholder = other.ToString() } } });
        Guid id = (await HostFixture.JsonAsync(await admin.PostAsJsonAsync(Legacy + "Upsert", new { apiConfigId, name = "Ping" }))).GetGuid();

        // Rebuilding the legacy "Ping" config through v2 Create must give it the GET endpoint's
        // three properties.
        await HostFixture.JsonAsync(await admin.PostAsJsonAsync(RequestConfig + "Create", new { requestConfigId = id, apiConfigId, restEndpointId = await HostFixture.EndpointIdAsync(admin, apiConfigId, "GET") }));
        var properties = await HostFixture.JsonAsync(await admin.GetAsync(HostFixture.Api + $"v2/Property/GetAll?requestConfigId={id}"));
        // Properties saved without a mapping are listed under the empty mapping id. The marker
        // property must still be there after the rebuild.
        var unmapped = await HostFixture.JsonAsync(await admin.GetAsync(HostFixture.Api + $"property/GetAllByMappingId?RequestConfigRequestSchemaMappingId={Guid.Empty}"));

        Assert.Equal(["id", "verbose", "X-Trace"], properties.EnumerateArray().Select(p => p.GetProperty("placeholder").GetString()));
        Assert.Contains(unmapped.EnumerateArray(), p => p.GetProperty("placeholder").GetString() == other.ToString());
    }

    [Fact]
    public async Task PropertyUpsert_AnswersNotFoundForAConfigWithoutMapping()
    {
        using var admin = await host.LoginAsync("property-admin");

        // A random config id has no mapping, so the upsert answers 404 even with an empty array.
        var response = await admin.PutAsJsonAsync(HostFixture.Api + $"v2/Property/Upsert/{Guid.NewGuid()}", Array.Empty<object>());

        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        // GetAll without requestConfigId answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync(HostFixture.Api + "v2/Property/GetAll")).StatusCode);
    }

    [Fact]
    public async Task Legacy_SavesConfigMappingAndPropertiesAndCallsTheApi()
    {
        using var admin = await host.LoginAsync("legacy-admin");
        Guid apiConfigId = await host.CreateConnectionAsync(admin, "Legacy");

        // Legacy Upsert takes the method, path and placeholder body directly and returns the new
        // id.
        Guid id = (await HostFixture.JsonAsync(await admin.PostAsJsonAsync(Legacy + "Upsert", new { apiConfigId, name = "Ping", method = "POST", path = "/ping", placeholderBody = "{\"n\":\"{{n}}\"}" }))).GetGuid();
        // Creates the config's mapping. The property below is stored under this mapping's id.
        Guid mappingId = (await HostFixture.JsonAsync(await admin.PostAsJsonAsync(Legacy + "UpsertMapping", new { requestConfigId = id }))).GetGuid();
        var saved = await admin.PostAsJsonAsync(HostFixture.Api + $"property/Upsert?RequestConfigRequestSchemaMappingId={mappingId}", new { properties = new[] { new { placeholder = "n", value = "one", parameterLocation = "body", isIncluded = true } } });
        var properties = await HostFixture.JsonAsync(await admin.GetAsync(HostFixture.Api + $"property/GetAllByMappingId?RequestConfigRequestSchemaMappingId={mappingId}"));
        // Looks the config up again from one of its property ids.
        var byProperty = await HostFixture.JsonAsync(await admin.GetAsync(Legacy + $"getRequestConfigByPropertyId/{properties[0].GetProperty("id")}"));
        // MakeApiRequest returns the echo as a JSON string, so the reply is read once as a string
        // and then parsed again as the echoed request. The url value "unused" does not change the
        // echoed path /ping.
        var called = JsonDocument.Parse((await HostFixture.JsonAsync(await admin.GetAsync(Legacy + $"MakeApiRequest?requestConfigId={id}&url=unused"))).GetString()!).RootElement;
        var byId = await HostFixture.JsonAsync(await admin.GetAsync(Legacy + $"GetByIdAsync?id={id}"));
        var byApiConfig = await HostFixture.JsonAsync(await admin.GetAsync(Legacy + $"getAllRequestConfigs?id={apiConfigId}"));
        // GetAll is not filtered by connection, so configs from other tests may appear. For that
        // reason only presence is checked.
        var all = await HostFixture.JsonAsync(await admin.GetAsync(Legacy + "GetAll"));

        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        Assert.Equal(id, byProperty.GetProperty("id").GetGuid());
        Assert.Equal("POST /ping {\"n\":\"one\"}", string.Join(" ", new[] { "method", "path", "body" }.Select(p => called.GetProperty(p).GetString())));
        Assert.Equal("Ping", byId.GetProperty("name").GetString());
        Assert.Equal(id, byApiConfig.EnumerateArray().Single().GetProperty("id").GetGuid());
        Assert.Contains(all.EnumerateArray(), c => c.GetProperty("id").GetGuid() == id);
    }

    /// <summary>
    /// Stores values for the named placeholders of one config and asserts a 200 reply. Only
    /// properties whose placeholder is a key in values are sent, each with its id and new value.
    /// IsIncluded is false just for the excluded placeholder. Properties not named in values are
    /// left out of the upsert.
    /// </summary>
    private static async Task SetValuesAsync(HttpClient admin, Guid requestConfigId, Dictionary<string, string> values, string? excluded = null)
    {
        var properties = await HostFixture.JsonAsync(await admin.GetAsync(HostFixture.Api + $"v2/Property/GetAll?requestConfigId={requestConfigId}"));
        var updates = properties.EnumerateArray()
            .Where(p => values.ContainsKey(p.GetProperty("placeholder").GetString()!))
            .Select(p => new { id = p.GetProperty("id").GetGuid(), placeholder = p.GetProperty("placeholder").GetString(), value = values[p.GetProperty("placeholder").GetString()!], isIncluded = p.GetProperty("placeholder").GetString() != excluded });
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync(HostFixture.Api + $"v2/Property/Upsert/{requestConfigId}", updates)).StatusCode);
    }
}
