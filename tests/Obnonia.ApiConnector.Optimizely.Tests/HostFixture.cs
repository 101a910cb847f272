/*
 * Every class in the Host collection shares one instance, so all their tests run against one
 * server and one database, and xUnit does not run them in parallel within the collection. The
 * constructor picks a free port, passes the connection string and licence URL through environment
 * variables, drops the test database and starts the host on a real socket. A startup filter adds
 * an outside API at the same address, which the add-on's outbound calls reach over real HTTP. The
 * helpers log in with cookies, create connections and request configs, and unwrap JSON answers
 * while failing on error statuses.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Obnonia.ApiConnector.Optimizely.Core.Data;

namespace Obnonia.ApiConnector.Optimizely.Tests;

/// <summary>
/// Binds the collection name "Host", used by the test classes, to one shared HostFixture.
/// </summary>
[CollectionDefinition("Host")]
public sealed class HostCollection : ICollectionFixture<HostFixture>;

/// <summary>
/// Starts the example host on Kestrel against a new PostgreSQL database. An outside API under
/// /outside serves the test schemas and echoes every other request, for the add-on's outbound calls.
/// </summary>
public sealed class HostFixture : IDisposable
{
    /// <summary>
    /// Base of the add-on's API routes; tests append controller paths to it.
    /// </summary>
    public const string Api = "/obnonia.apiconnector.optimizely/api/";

    /// <summary>
    /// One path with a path-level id parameter, a GET with query and header parameters, and a PUT
    /// whose body refers to a Pet schema with a read-only id; the endpoint and property tests
    /// depend on these exact operations.
    /// </summary>
    public const string Schema = """
        {
          "openapi": "3.0.1",
          "info": { "title": "Pets", "version": "1" },
          "paths": {
            "/pets/{id}": {
              "parameters": [ { "name": "id", "in": "path", "required": true, "schema": { "type": "integer" } } ],
              "get": {
                "summary": "Get a pet",
                "parameters": [
                  { "name": "verbose", "in": "query", "schema": { "type": "boolean" } },
                  { "name": "X-Trace", "in": "header", "schema": { "type": "string" } }
                ],
                "responses": { "200": { "description": "ok" } }
              },
              "put": {
                "requestBody": { "content": { "application/json": { "schema": { "$ref": "#/components/schemas/Pet" } } } },
                "responses": { "200": { "description": "ok" } }
              }
            }
          },
          "components": {
            "schemas": {
              "Pet": {
                "type": "object",
                "properties": { "id": { "type": "integer", "readOnly": true }, "name": { "type": "string" }, "age": { "type": "integer" } }
              }
            }
          }
        }
        """;

    /// <summary>
    /// Has only GET /pets, so saving it over a connection made from Schema replaces all its
    /// endpoints.
    /// </summary>
    public const string YamlSchema = """
        openapi: 3.0.1
        info:
          title: Pets
          version: '1'
        x-limit: 10
        paths:
          /pets:
            get:
              responses:
                '200':
                  description: ok
        """;

    /// <summary>
    /// The constructor drops this database before the host starts.
    /// </summary>
    private const string ConnectionString = "Host=localhost;Username=postgres;Password=postgres;Database=apiconnector_tests";

    private readonly WebApplicationFactory<Program> _factory;

    public HostFixture()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the operating system choose a free port, which is read and then released so
        // Kestrel can bind it.
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The add-on and the outside API share this address, so outbound calls leave and re-enter
        // the same host.
        BaseAddress = $"http://127.0.0.1:{port}";

        // These are set before the factory builds the host, which reads its configuration then; a
        // double underscore stands for the ':' section separator.
        Environment.SetEnvironmentVariable("ConnectionStrings__ApiConnector", ConnectionString);
        // The licence URL points at a route on this host; the licence test expects a refusal from
        // it.
        Environment.SetEnvironmentVariable("ApiConnector__LicenseServerUrl", BaseAddress + "/license-server");
        using (var context = new ApiConnectorDataContext(new DbContextOptionsBuilder<ApiConnectorDataContext>().UseNpgsql(ConnectionString).Options))
        {
            // Dropping the database makes each run start without rows left by earlier runs.
            context.Database.EnsureDeleted();
        }

        _factory = new HostFactory();
        // UseKestrel with a port makes the factory listen on a real socket instead of the
        // in-memory test server, so the add-on's HttpClient can reach /outside.
        _factory.UseKestrel(port);
        _factory.StartServer();
    }

    public string BaseAddress { get; }

    public string Outside => BaseAddress + "/outside";

    public async Task<HttpClient> LoginAsync(string user, string role = "CmsAdmins")
    {
        // Each client gets its own cookie container, so its login cookie stays with it, and
        // redirects are not followed.
        var handler = new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false };
        var client = new HttpClient(handler) { BaseAddress = new Uri(BaseAddress) };
        // The host's login route signs the client in with the given name and role; the answer is
        // not checked.
        await client.GetAsync($"/login?user={user}&role={role}");
        return client;
    }

    /// <summary>
    /// Saves a REST connection to the outside API with the test schema, and returns its id.
    /// </summary>
    public async Task<Guid> CreateConnectionAsync(HttpClient client, string name)
    {
        // PUT to Upsert without an id creates the connection.
        var response = await client.PutAsJsonAsync(Api + "v2/ApiConfig/Upsert", new
        {
            name,
            url = Outside,
            schemaData = Schema,
            headers = new Dictionary<string, string> { ["X-Test"] = "connection" }
        });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // Guid.Parse reads the body as bare GUID text, not a JSON string.
        return Guid.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Saves a connection and builds a request config from its endpoint with the given method.
    /// </summary>
    public async Task<(Guid ApiConfigId, Guid RequestConfigId)> CreateRequestConfigAsync(HttpClient client, string method)
    {
        Guid apiConfigId = await CreateConnectionAsync(client, method + " connection");
        Guid restEndpointId = await EndpointIdAsync(client, apiConfigId, method);
        var created = await client.PostAsJsonAsync(Api + "v2/RequestConfig/Create", new { apiConfigId, restEndpointId });
        // Create answers the new request config id as a JSON string.
        return (apiConfigId, (await JsonAsync(created)).GetGuid());
    }

    public static async Task<Guid> EndpointIdAsync(HttpClient client, Guid apiConfigId, string method)
    {
        var endpoints = await JsonAsync(await client.GetAsync(Api + $"v2/RestEndpoint/GetAll?apiConfigId={apiConfigId}"));
        // Single fails the test when no endpoint or more than one has that method.
        return endpoints.EnumerateArray().Single(e => e.GetProperty("method").GetString() == method).GetProperty("id").GetGuid();
    }

    public static async Task<JsonElement> JsonAsync(HttpResponseMessage response)
    {
        // The response body is the assertion message, so a failing call shows the server's error
        // text.
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    public void Dispose()
    {
        _factory.Dispose();
    }

    private sealed class HostFactory : WebApplicationFactory<Program>
    {
        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // Only the outside API is added; everything else comes from the example host's
            // Program.
            builder.ConfigureServices(services => services.AddTransient<IStartupFilter, OutsideApi>());
        }
    }

    private sealed class OutsideApi : IStartupFilter
    {
        /// <summary>
        /// The /outside branch is mapped before next(app), so its requests never pass through the
        /// host's own middleware or endpoints.
        /// </summary>
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Map("/outside", outside => outside.Run(async context =>
            {
                var request = context.Request;
                // Schema files are served by path under /outside, for loading schemas from a URL.
                if (request.Path == "/schema.json" || request.Path == "/schema.yaml")
                {
                    await context.Response.WriteAsync(request.Path == "/schema.json" ? Schema : YamlSchema);
                    return;
                }

                if (request.Path == "/fail")
                {
                    // The failure tests get a 503 with an empty body.
                    context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                    return;
                }

                string body = await new StreamReader(request.Body).ReadToEndAsync();
                var headers = request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString());
                // Echoes everything the add-on sent; a header with several values is joined into
                // one string by ToString.
                await context.Response.WriteAsJsonAsync(new { request.Method, Path = request.Path.Value, Query = request.QueryString.Value, Body = body, Headers = headers });
            }));
            next(app);
        };
    }
}
