/*
 * Tests sign-in and authorization on a shared factory. Bearer tokens carrying the Admin, Engineer
 * or Operator role are sent against role-guarded endpoints. An integration client calls with its
 * REST credential, once in a header and once in the hub query. The second test also checks that
 * the client's write right, PLC list, enabled flag and write rate limit apply to its calls, and
 * that an older or altered credential is refused.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using PlcMiddleware.Api.Authentication;
using PlcMiddleware.Core.Models.Governance;

namespace PlcMiddleware.Tests;

public class SignInTests : IClassFixture<MiddlewareFactory>
{
    private readonly MiddlewareFactory _factory;

    public SignInTests(MiddlewareFactory factory)
    {
        _factory = factory;
    }

    [Fact]
    public async Task Roles_meet_the_policies_and_me_shows_the_claims()
    {
        var me = await _factory.CreateClient("ana", "Admin").GetFromJsonAsync<JsonElement>("/api/auth-debug/me");
        Assert.Equal("ana", me.GetProperty("name").GetString());
        Assert.True(me.GetProperty("isAdmin").GetBoolean());

        // Each tuple holds a role, the expected status for reading the audit log, and the expected
        // status for saving the current config back unchanged. Every role must be able to read the
        // config and acquire a lease.
        foreach (var (role, audit, config) in new[] { ("Admin", 200, 200), ("Engineer", 200, 403), ("Operator", 403, 403) })
        {
            var client = _factory.CreateClient("u-" + role, role);
            Assert.Equal((HttpStatusCode)audit, (await client.GetAsync("/api/audit")).StatusCode);
            var current = await client.GetFromJsonAsync<JsonElement>("/api/config/current");
            Assert.Equal((HttpStatusCode)config, (await client.PutAsJsonAsync("/api/config/current", current)).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/ownership/modbus-1/ValveSetpoint/acquire", null)).StatusCode);
        }

        // A signed-in user with no role claim is refused the lease.
        Assert.Equal(HttpStatusCode.Forbidden, (await _factory.CreateClient("nobody").PostAsync("/api/ownership/modbus-1/ValveSetpoint/acquire", null)).StatusCode);
    }

    [Fact]
    public async Task Integration_client_calls_with_its_credential_and_rights()
    {
        var admin = _factory.CreateClient("eng", "Engineer");
        var dto = new IntegrationClientDto { Name = "scada", Enabled = true, CanRead = true, CanWrite = true, AllowedPlcIds = ["modbus-1"], MaxWriteRateHz = 1 };
        dto = await (await admin.PostAsJsonAsync("/api/governance/clients", dto)).Content.ReadFromJsonAsync<IntegrationClientDto>();
        // Issuing twice replaces the first credential, which is later expected to get 401.
        var old = await IssueAsync(admin, dto!.Id);
        var credential = await IssueAsync(admin, dto.Id);

        // Two writes are sent together under a MaxWriteRateHz of 1: exactly one passes, and the
        // other carries the rate-limit code.
        var writes = await Task.WhenAll(WriteAsync(credential), WriteAsync(credential));
        Assert.Single(writes, w => w.StatusCode == HttpStatusCode.OK);
        var limited = writes.Single(w => w.StatusCode != HttpStatusCode.OK);
        Assert.Contains("INTEGRATION_CLIENT_WRITE_RATE_LIMIT", await limited.Content.ReadAsStringAsync());
        // Using the credential records LastSeenAtUtc. Single holds because no other test in this
        // class creates clients.
        Assert.NotNull(Assert.Single(await admin.GetFromJsonAsync<List<IntegrationClientDto>>("/api/governance/clients") ?? []).LastSeenAtUtc);

        var subscribed = new TaskCompletionSource<string>();
        await using (var hub = _factory.CreateHubConnection("/hubs/telemetry", null, credential))
        {
            hub.On<string>("Subscribed", plcId => subscribed.TrySetResult(plcId));
            await hub.StartAsync();
            await hub.InvokeAsync("SubscribeToPlc", "modbus-1");
            Assert.Equal("modbus-1", await subscribed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }

        Assert.Equal(HttpStatusCode.Unauthorized, (await WriteAsync(old)).StatusCode);
        // Replacing the last four characters must make the credential fail authentication.
        Assert.Equal(HttpStatusCode.Unauthorized, (await WriteAsync(credential[..^4] + "0000")).StatusCode);
        // Each change starts from the original dto, so only one field differs per pass. Rights
        // problems give 403, while a disabled client fails authentication with 401.
        foreach (var (change, expected) in new[]
        {
            (dto with { CanWrite = false }, HttpStatusCode.Forbidden),
            (dto with { AllowedPlcIds = ["other"] }, HttpStatusCode.Forbidden),
            (dto with { Enabled = false }, HttpStatusCode.Unauthorized)
        })
        {
            // Posting a dto with an existing Id is expected to update that client.
            await admin.PostAsJsonAsync("/api/governance/clients", change);
            Assert.Equal(expected, (await WriteAsync(credential)).StatusCode);
        }
    }

    private static async Task<string> IssueAsync(HttpClient admin, string id) =>
        (await (await admin.PostAsync($"/api/governance/clients/{id}/rest-credential", null))
            .Content.ReadFromJsonAsync<IntegrationClientCredentialDto>())!.RestCredential;

    private Task<HttpResponseMessage> WriteAsync(string credential)
    {
        // A fresh client with no bearer token, so only the credential header can sign the call in.
        var client = _factory.CreateClient();
        client.DefaultRequestHeaders.Add(IntegrationClientAuthenticationDefaults.HeaderName, credential);
        return client.PostAsJsonAsync("/api/commands", new { plcId = "modbus-1", tagName = "PumpRun", value = true });
    }
}
