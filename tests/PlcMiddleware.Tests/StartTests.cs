/*
 * Checks that the hosted middleware starts correctly, using the shared MiddlewareFactory fixture:
 * readiness of its database and PLC checks, the PLC and tag counts on the info endpoint, and that
 * the configuration endpoint refuses requests without a token.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace PlcMiddleware.Tests;

public class StartTests : IClassFixture<MiddlewareFactory>
{
    private readonly MiddlewareFactory _factory;

    public StartTests(MiddlewareFactory factory)
    {
        _factory = factory;
    }

    [Fact]
    public async Task Ready_reports_database_and_connected_plc()
    {
        var client = _factory.CreateClient();
        JsonElement plcs = default;
        // The readiness endpoint is polled until its PLC check reports healthy. plcs keeps the
        // last PLC check seen, so a failed assertion prints it.
        var connected = await MiddlewareFactory.WaitUntilAsync(async () =>
        {
            var body = await client.GetFromJsonAsync<JsonElement>("/api/health/ready");
            plcs = body.GetProperty("checks").GetProperty("PLCs");
            return plcs.GetProperty("healthy").GetBoolean();
        });

        Assert.True(connected, plcs.ToString());
        var response = await client.GetAsync("/api/health/ready");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var checks = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("checks");
        Assert.True(checks.GetProperty("Database").GetProperty("healthy").GetBoolean());
    }

    [Fact]
    public async Task Info_counts_configured_plcs_and_tags()
    {
        var info = await _factory.CreateClient().GetFromJsonAsync<JsonElement>("/api/health/info");

        // The fixture's configuration is expected to hold one PLC with four tags in total.
        Assert.Equal(1, info.GetProperty("plcCount").GetInt32());
        Assert.Equal(4, info.GetProperty("totalTags").GetInt32());
    }

    [Fact]
    public async Task Current_configuration_needs_a_token()
    {
        var anonymous = await _factory.CreateClient().GetAsync("/api/config/current");
        // Only the client created with a name and role is expected to carry a token; the plain
        // client sends none and must get 401.
        var engineer = await _factory.CreateClient("eng", "Engineer").GetAsync("/api/config/current");

        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        Assert.Equal(HttpStatusCode.OK, engineer.StatusCode);
        Assert.Contains("modbus-1", await engineer.Content.ReadAsStringAsync());
    }
}
