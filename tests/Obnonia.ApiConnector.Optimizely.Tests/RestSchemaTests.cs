/*
 * Checks the REST schema endpoints. They load an OpenAPI document from a URL served by
 * host.Outside, either as JSON or as escaped text, with YAML converted to JSON. They also validate
 * schema content.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Obnonia.ApiConnector.Optimizely.Tests;

/// <summary>
/// Sharing the Host collection with the other test classes makes xUnit run them one after another
/// rather than in parallel.
/// </summary>
[Collection("Host")]
public sealed class RestSchemaTests(HostFixture host)
{
    private const string RestSchema = HostFixture.Api + "v2/RestSchema/";

    [Fact]
    public async Task LoadFromUrl_ReturnsTheSchemaAsJsonAndConvertsYaml()
    {
        using var admin = await host.LoginAsync("schema-admin");

        var json = await HostFixture.JsonAsync(await admin.PostAsJsonAsync(RestSchema + "LoadFromUrl", new { schemaUrl = host.Outside + "/schema.json" }));
        // YAML input comes back as JSON. The version stays the string "1", and x-limit becomes the
        // number 10.
        var yaml = await HostFixture.JsonAsync(await admin.PostAsJsonAsync(RestSchema + "LoadFromUrl", new { schemaUrl = host.Outside + "/schema.yaml" }));
        // A blank URL answers 400. A source that fails gives a 500 with 503 in the "error" text.
        var blank = await admin.PostAsJsonAsync(RestSchema + "LoadFromUrl", new { schemaUrl = " " });
        var failed = await admin.PostAsJsonAsync(RestSchema + "LoadFromUrl", new { schemaUrl = host.Outside + "/fail" });

        Assert.True(json.GetProperty("paths").TryGetProperty("/pets/{id}", out _));
        Assert.Equal("1", yaml.GetProperty("info").GetProperty("version").GetString());
        Assert.Equal(10, yaml.GetProperty("x-limit").GetInt32());
        Assert.Equal(HttpStatusCode.BadRequest, blank.StatusCode);
        Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
        Assert.Contains("503", (await failed.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    [Fact]
    public async Task LoadFromUrlString_ReturnsTheSchemaAsEscapedText()
    {
        using var admin = await host.LoginAsync("schema-admin");

        var response = await admin.PostAsJsonAsync(RestSchema + "LoadFromUrlString", new { schemaUrl = host.Outside + "/schema.yaml" });
        string text = await response.Content.ReadAsStringAsync();

        Assert.Equal("text/plain", response.Content.Headers.ContentType?.MediaType);
        // The body is the JSON-escaped schema without its surrounding quotes. The test adds the
        // quotes, unescapes the text as a JSON string and parses the result.
        Assert.Equal("Pets", JsonDocument.Parse(JsonSerializer.Deserialize<string>($"\"{text}\"")!).RootElement.GetProperty("info").GetProperty("title").GetString());
    }

    [Fact]
    public async Task Validate_ListsTheErrorsOfABadSchema()
    {
        using var admin = await host.LoginAsync("schema-admin");

        var good = await HostFixture.JsonAsync(await admin.PostAsJsonAsync(RestSchema + "Validate", new { schemaContent = HostFixture.Schema }));
        // The bad document has no info object and a path key without a leading slash, which
        // OpenAPI 3 does not allow. It must therefore be reported invalid, with a list of errors.
        var bad = await HostFixture.JsonAsync(await admin.PostAsJsonAsync(RestSchema + "Validate", new { schemaContent = "{\"openapi\": \"3.0.1\", \"paths\": {\"pets\": {}}}" }));

        Assert.True(good.GetProperty("isValid").GetBoolean());
        Assert.False(bad.GetProperty("isValid").GetBoolean());
        Assert.NotEmpty(bad.GetProperty("errors").EnumerateArray());
    }
}
