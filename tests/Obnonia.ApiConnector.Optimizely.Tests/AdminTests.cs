/*
 * Drives the running host over HTTP as logged-in clients, checking audit filters, settings that
 * reach outbound calls, the refused licence and the tool endpoints. Each test logs in under its
 * own user name, so audit filters on ActionedBy see only that test's own actions. Outbound calls
 * go to the fixture's echo API, whose reply shows exactly which headers and method the add-on
 * sent.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Obnonia.ApiConnector.Optimizely.Tests;

/// <summary>
/// Audit log, global settings, licence status and the Opal tools.
/// </summary>
[Collection("Host")]
public sealed class AdminTests(HostFixture host)
{
    [Fact]
    public async Task Audit_ListsEverySaveAndDeleteByUserWithTheFilters()
    {
        // Two users let the users list be checked with ExcludedApiType: audit-rest writes REST
        // records, and audit-soap writes one SOAP record through the legacy controller.
        using var rest = await host.LoginAsync("audit-rest");
        using var soap = await host.LoginAsync("audit-soap");
        Guid id = await host.CreateConnectionAsync(rest, "Audited");
        await rest.DeleteAsync(HostFixture.Api + $"v2/ApiConfig/Delete/{id}");
        await HostFixture.JsonAsync(await soap.PostAsJsonAsync(HostFixture.Api + "apiconfig/Upsert", new { name = "Audited soap" }));

        // Each entry is flattened to "operation record" and joined with commas, so an empty result
        // compares as "".
        async Task<string> ListAsync(string query) => string.Join(",", (await HostFixture.JsonAsync(await rest.GetAsync(HostFixture.Api + "Audit/List?" + query)))
            .EnumerateArray().Select(a => $"{a.GetProperty("operationType")} {a.GetProperty("recordType")}"));
        string yesterday = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");

        // Newest first: the delete is listed before the create.
        Assert.Equal("Delete ApiConfig,Create ApiConfig", await ListAsync("ActionedBy=audit-rest"));
        Assert.Equal("Delete ApiConfig", await ListAsync("ActionedBy=audit-rest&OperationType=Delete&RecordType=ApiConfig"));
        // From skips one entry and Take keeps one, which leaves the older create.
        Assert.Equal("Create ApiConfig", await ListAsync("ActionedBy=audit-rest&From=1&Take=1"));
        // Excluding REST removes both of audit-rest's records.
        Assert.Equal("", await ListAsync("ActionedBy=audit-rest&ExcludedApiType=REST"));
        // A range of only yesterday excludes today's records, so explicit dates replace the today
        // default.
        Assert.Equal("", await ListAsync($"ActionedBy=audit-rest&DateFrom={yesterday}&DateTo={yesterday}"));
        // With SOAP excluded, a user whose only record is SOAP is left out.
        var users = (await HostFixture.JsonAsync(await rest.GetAsync(HostFixture.Api + "Audit/Users?ExcludedApiType=SOAP"))).EnumerateArray().Select(u => u.GetString()).ToList();
        Assert.Contains("audit-rest", users);
        Assert.DoesNotContain("audit-soap", users);
    }

    [Fact]
    public async Task GlobalSettings_AreSavedAndSentWithEveryCall()
    {
        using var admin = await host.LoginAsync("settings-admin");
        var (_, id) = await host.CreateRequestConfigAsync(admin, "GET");

        // Settings are saved before the test call, so the echo shows the stored user agent.
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync(HostFixture.Api + "GlobalSettings/Save", new { userAgent = "Tests/1.0", timeoutSeconds = 20 })).StatusCode);
        var settings = await HostFixture.JsonAsync(await admin.GetAsync(HostFixture.Api + "GlobalSettings/Get"));
        var echo = JsonDocument.Parse(await admin.GetStringAsync(HostFixture.Api + $"v2/RequestConfig/TestApiRequest/{id}")).RootElement;
        // Saving an empty object puts the settings back before the asserts; the default User-Agent
        // check in ApiConfigTests depends on it because the host is shared.
        await admin.PostAsJsonAsync(HostFixture.Api + "GlobalSettings/Save", new { });

        Assert.Equal(20, settings.GetProperty("timeoutSeconds").GetInt32());
        Assert.Equal("Tests/1.0", echo.GetProperty("headers").GetProperty("User-Agent").GetString());
    }

    [Fact]
    public async Task LicenseStatus_IsUnlicensedWhenTheServerRefuses()
    {
        using var admin = await host.LoginAsync("license-admin");

        // The fixture points the licence URL at a route on this host that refuses, so the status
        // must be unlicensed and carry a message.
        var status = await HostFixture.JsonAsync(await admin.GetAsync(HostFixture.Api + "v2/License/Status"));

        Assert.False(status.GetProperty("isLicensed").GetBoolean());
        Assert.False(string.IsNullOrEmpty(status.GetProperty("message").GetString()));
    }

    [Fact]
    public async Task OpalTools_AreDiscoveredAndCallTheAddOn()
    {
        using var admin = await host.LoginAsync("opal-admin");
        // A client without a login cookie shows that discovery needs no sign-in.
        using var anonymous = new HttpClient { BaseAddress = new Uri(host.BaseAddress) };
        var (apiConfigId, id) = await host.CreateRequestConfigAsync(admin, "GET");

        var discovery = await HostFixture.JsonAsync(await anonymous.GetAsync("/obnonia.apiconnector.optimizely/opal/discovery"));
        // Endpoint paths come from discovery instead of being hard-coded, so the listing is
        // checked against real routes.
        var endpoints = discovery.GetProperty("functions").EnumerateArray().ToDictionary(f => f.GetProperty("name").GetString()!, f => f.GetProperty("endpoint").GetString()!);
        var connections = await HostFixture.JsonAsync(await admin.PostAsJsonAsync(endpoints["list_api_connections"], new { parameters = new { } }));
        var called = await admin.PostAsJsonAsync(endpoints["call_request_config"], new { parameters = new { requestConfigId = id } });
        // A random GUID matches no request config, which the handler answers with 404.
        var missing = await admin.PostAsJsonAsync(endpoints["call_request_config"], new { parameters = new { requestConfigId = Guid.NewGuid() } });

        Assert.Contains(connections.EnumerateArray(), c => c.GetProperty("id").GetGuid() == apiConfigId);
        // The echo API returns the method it received, so "GET" shows the call used the stored
        // endpoint's method.
        Assert.Equal("GET", JsonDocument.Parse(await called.Content.ReadAsStringAsync()).RootElement.GetProperty("method").GetString());
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }
}
