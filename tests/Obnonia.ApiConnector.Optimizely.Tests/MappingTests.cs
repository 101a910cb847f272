/*
 * Covers the mapping side of the API: saving request schemas, building a request-config block with
 * its mapping's properties, filling a placeholder body from property values, and the transform
 * lifecycle per mapping. Each test signs in, drives the endpoints in sequence and reads the
 * replies with HostFixture.JsonAsync. Later calls use ids returned by earlier ones, so the order
 * of calls matters.
 */
using System.Net;
using System.Net.Http.Json;

namespace Obnonia.ApiConnector.Optimizely.Tests;

/// <summary>
/// Request schemas, model mapping and transforms.
/// </summary>
[Collection("Host")]
public sealed class MappingTests(HostFixture host)
{
    [Fact]
    public async Task RequestSchemaUpsert_SavesANewSchemaAndUpdatesItById()
    {
        using var admin = await host.LoginAsync("request-schema-admin");

        var created = await HostFixture.JsonAsync(await admin.PostAsJsonAsync(HostFixture.Api + "RequestSchema/Upsert", new { name = "Order", content = "<xs:schema/>" }));
        Guid id = created.GetProperty("id").GetGuid();
        // Sending the returned id turns the upsert into an update. Content is left out, and only
        // the id and new name are checked afterwards.
        var updated = await HostFixture.JsonAsync(await admin.PostAsJsonAsync(HostFixture.Api + "RequestSchema/Upsert", new { id, name = "Order 2" }));

        Assert.Equal("<xs:schema/>", created.GetProperty("content").GetString());
        Assert.Equal($"{id} Order 2", $"{updated.GetProperty("id")} {updated.GetProperty("name")}");
    }

    [Fact]
    public async Task SeedRequestConfigBlock_ReturnsTheStoredConfigWithItsMappingProperties()
    {
        using var admin = await host.LoginAsync("seed-admin");
        var (apiConfigId, id) = await host.CreateRequestConfigAsync(admin, "PUT");
        var properties = await HostFixture.JsonAsync(await admin.GetAsync(HostFixture.Api + $"v2/Property/GetAll?requestConfigId={id}"));
        // The PUT config's mapping id is taken from its first property. It is then used for that
        // config's own block and for the GET config's block.
        Guid mappingId = properties[0].GetProperty("requestConfigRequestSchemaMappingId").GetGuid();

        var block = await HostFixture.JsonAsync(await admin.PostAsJsonAsync(HostFixture.Api + "ModelMapping/SeedRequestConfigBlockForApiService",
            new { requestConfigId = id, requestMappingId = mappingId, requestMessageParentModelName = "Pet" }));
        // An unknown requestConfigId answers 404.
        var missing = await admin.PostAsJsonAsync(HostFixture.Api + "ModelMapping/SeedRequestConfigBlockForApiService", new { requestConfigId = Guid.NewGuid() });
        var (_, other) = await host.CreateRequestConfigAsync(admin, "GET");
        // Pairing the GET config with the PUT config's mapping id yields a block with no
        // properties. The PUT config's own block lists its three: id, name and age.
        var otherBlock = await HostFixture.JsonAsync(await admin.PostAsJsonAsync(HostFixture.Api + "ModelMapping/SeedRequestConfigBlockForApiService",
            new { requestConfigId = other, requestMappingId = mappingId }));

        Assert.Equal(apiConfigId, block.GetProperty("apiConfigId").GetGuid());
        Assert.Equal("PUT /pets/{id} Pet", $"{block.GetProperty("method")} {block.GetProperty("path")} {block.GetProperty("requestMessageParentModelName")}");
        Assert.Equal(3, block.GetProperty("properties").GetArrayLength());
        Assert.Equal(0, otherBlock.GetProperty("properties").GetArrayLength());
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }

    [Fact]
    public async Task MapRestProperties_FillsThePlaceholderBodyWithBodyPropertiesOnly()
    {
        using var admin = await host.LoginAsync("map-admin");

        var response = await admin.PostAsJsonAsync(HostFixture.Api + "ModelMapping/MapRestProperties", new
        {
            placeholderBody = "{\"name\":\"{{name}}\",\"note\":\"{{note}}\",\"id\":\"{{id}}\"}",
            properties = new object[] { new { placeholder = "name", value = "Say \"hi\"", parameterLocation = "body" }, new { placeholder = "note", parameterLocation = "body" }, new { placeholder = "id", value = "7", parameterLocation = "path" } }
        });

        Assert.Equal("{\"name\":\"Say \\u0022hi\\u0022\",\"note\":null,\"id\":\"{{id}}\"}", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Transforms_AreListedSavedPerMappingAppliedAndDeleted()
    {
        using var admin = await host.LoginAsync("transform-admin");
        const string Transform = HostFixture.Api + "Transform/";
        Guid mappingId = Guid.NewGuid();
        // The XML is sent in the query string, so it is escaped before being appended.
        string xml = Uri.EscapeDataString("<a><b> x </b><c>y</c></a>");

        var names = await HostFixture.JsonAsync(await admin.GetAsync(Transform + "GetTransformsList"));
        // Saves two transforms on the same node for a fresh mapping id. The first one saved,
        // uppercase, is deleted later.
        var saved = await HostFixture.JsonAsync(await admin.PostAsJsonAsync(Transform + $"Upsert?RequestConfigRequestSchemaMappingId={mappingId}",
            new { transforms = new[] { new { transformerId = "uppercase", nodePath = "/a/b" }, new { transformerId = "trim", nodePath = "/a/b" } } }));
        // Applying uppercase to /a/b replaces that node's text with the uppercased inputData "
        // shout ", keeping its spaces. So b becomes " SHOUT " and c is left as y.
        var applied = await HostFixture.JsonAsync(await admin.PostAsync(Transform + $"Transform?transformerId=uppercase&xmlDoc={xml}&inputData=%20shout%20&nodePath=/a/b", null));
        // An unknown transformerId answers 404.
        var unknown = await admin.PostAsync(Transform + $"Transform?transformerId=reverse&xmlDoc={xml}&inputData=x&nodePath=/a/b", null);
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync(Transform + $"DeleteTransform/{saved[0].GetProperty("id")}")).StatusCode);
        // After the uppercase entry is deleted, only trim remains for the mapping. Deleting the
        // same id a second time answers 404.
        var left = await HostFixture.JsonAsync(await admin.GetAsync(Transform + $"GetAllByMappingId?RequestConfigRequestSchemaMappingId={mappingId}"));

        Assert.Contains("uppercase", names.EnumerateArray().Select(n => n.GetString()));
        Assert.Equal("<a><b> SHOUT </b><c>y</c></a>", applied.GetString());
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        Assert.Equal("trim", left.EnumerateArray().Single().GetProperty("transformerId").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync(Transform + $"DeleteTransform/{saved[0].GetProperty("id")}")).StatusCode);
    }
}
