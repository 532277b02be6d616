/*
 * Tests control leases on PLC tags over REST and the command hub, with each caller signed in as an
 * integration client that the test creates through the governance API. Most tests share one
 * factory, whose constructor marks one configured tag as needing ownership for writes. The last
 * test builds its own factory with a short default lease so that expiry can be observed. A lease
 * is acquired by PLC and tag, then renewed, released or refused by lease id. Writes to an
 * ownership tag are checked against who holds the lease.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using PlcMiddleware.Api.Authentication;
using PlcMiddleware.Api.DTOs.Responses;
using PlcMiddleware.Core.Models.Governance;

namespace PlcMiddleware.Tests;

public class OwnershipTests : IClassFixture<MiddlewareFactory>
{
    private readonly MiddlewareFactory _factory;

    public OwnershipTests(MiddlewareFactory factory)
    {
        _factory = factory;
        // Runs before every test, but it only takes effect if the shared host has not been built
        // yet, since Settings are read once when the first client is created.
        _factory.Settings["Middleware:Plcs:0:Tags:2:WritePolicy:OwnershipRequired"] = "true";
    }

    [Fact]
    public async Task Lease_is_acquired_renewed_and_released_over_rest()
    {
        var (client, _) = await CreateIntegrationClientAsync(_factory);

        var acquired = await ReadLeaseAsync(await client.PostAsync("/api/ownership/modbus-1/SpeedCommand/acquire", null), HttpStatusCode.OK);
        // The short pause makes the renewed expiry strictly later than the acquired one, which the
        // assertion below depends on.
        await Task.Delay(20);
        var renewed = await ReadLeaseAsync(await client.PostAsync($"/api/ownership/{acquired.LeaseId}/renew", null), HttpStatusCode.OK);
        var released = await client.DeleteAsync($"/api/ownership/{acquired.LeaseId}");
        // Renewing a released lease id must fail with 403 rather than bring the lease back.
        var renewAfterRelease = await client.PostAsync($"/api/ownership/{acquired.LeaseId}/renew", null);

        Assert.True(acquired.Success);
        Assert.Equal(acquired.LeaseId, renewed.LeaseId);
        Assert.True(renewed.ExpiresAtUtc > acquired.ExpiresAtUtc);
        Assert.Equal(HttpStatusCode.NoContent, released.StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, renewAfterRelease.StatusCode);
    }

    [Fact]
    public async Task AcquireControl_over_the_hub_grants_one_client_the_lease()
    {
        var (_, first) = await CreateIntegrationClientAsync(_factory);
        var (_, second) = await CreateIntegrationClientAsync(_factory);
        await using var holder = _factory.CreateHubConnection("/hubs/commands", null, first);
        await using var other = _factory.CreateHubConnection("/hubs/commands", null, second);
        await holder.StartAsync();
        await other.StartAsync();

        // Both connections ask for ValveSetpoint. Only the holder gets a lease, and that stays
        // true until it releases.
        var lease = await holder.InvokeAsync<LeaseResponse>("AcquireControl", "modbus-1", "ValveSetpoint");
        var refused = await other.InvokeAsync<LeaseResponse>("AcquireControl", "modbus-1", "ValveSetpoint");
        var renewed = await holder.InvokeAsync<LeaseResponse>("RenewControl", lease.LeaseId);
        await holder.InvokeAsync("ReleaseControl", lease.LeaseId);
        // After the release the other client gets a fresh lease with a different id.
        var afterRelease = await other.InvokeAsync<LeaseResponse>("AcquireControl", "modbus-1", "ValveSetpoint");

        Assert.True(lease.Success, lease.ErrorMessage);
        Assert.False(refused.Success);
        Assert.True(renewed.Success, renewed.ErrorMessage);
        Assert.True(afterRelease.Success, afterRelease.ErrorMessage);
        Assert.NotEqual(lease.LeaseId, afterRelease.LeaseId);
    }

    [Fact]
    public async Task Write_to_an_ownership_tag_passes_only_for_the_lease_holder()
    {
        var (holder, _) = await CreateIntegrationClientAsync(_factory);
        var (other, _) = await CreateIntegrationClientAsync(_factory);
        var write = new { PlcId = "modbus-1", TagName = "PumpRun", Value = true };

        // Three cases in order: with no lease at all, the write gives OWNERSHIP_REQUIRED. Once
        // holder has the lease, other gets OWNERSHIP_HELD_BY_OTHER_CLIENT, and holder's own write
        // succeeds.
        var withoutLease = await other.PostAsJsonAsync("/api/commands", write);
        await ReadLeaseAsync(await holder.PostAsync("/api/ownership/modbus-1/PumpRun/acquire", null), HttpStatusCode.OK);
        var underOtherLease = await other.PostAsJsonAsync("/api/commands", write);
        var byHolder = await holder.PostAsJsonAsync("/api/commands", write);

        Assert.Equal("OWNERSHIP_REQUIRED", await ReadErrorCodeAsync(withoutLease));
        Assert.Equal("OWNERSHIP_HELD_BY_OTHER_CLIENT", await ReadErrorCodeAsync(underOtherLease));
        Assert.Equal(HttpStatusCode.OK, byHolder.StatusCode);
        // The accepted write reaches the simulator later, so the test waits for coil 0 to turn on
        // instead of reading it at once.
        Assert.True(await MiddlewareFactory.WaitUntilAsync(() => Task.FromResult(_factory.Modbus.Coils[0])));
    }

    [Fact]
    public async Task Another_client_cannot_take_renew_or_release_an_active_lease()
    {
        // A separate factory keeps the 3000 ms default lease to this test, leaving the shared
        // host's settings untouched.
        using var factory = new MiddlewareFactory();
        factory.Settings["Middleware:SignalR:ControlOwnership:DefaultLeaseMs"] = "3000";
        var (first, _) = await CreateIntegrationClientAsync(factory);
        var (second, _) = await CreateIntegrationClientAsync(factory);
        const string acquire = "/api/ownership/modbus-1/SpeedCommand/acquire";

        var lease = await ReadLeaseAsync(await first.PostAsync(acquire, null), HttpStatusCode.OK);
        var refused = await ReadLeaseAsync(await second.PostAsync(acquire, null), HttpStatusCode.Conflict);
        var foreignRenew = await second.PostAsync($"/api/ownership/{lease.LeaseId}/renew", null);
        var foreignRelease = await second.DeleteAsync($"/api/ownership/{lease.LeaseId}");
        // When the holder asks again for the tag it already holds, it gets its existing lease id
        // back instead of a refusal.
        var stillHeld = await first.PostAsync(acquire, null);
        await first.DeleteAsync($"/api/ownership/{lease.LeaseId}");
        // second takes a new lease and never releases it. first can acquire again only once that
        // lease expires, about 3000 ms later, which is inside WaitUntilAsync's 10000 ms limit.
        var afterRelease = await ReadLeaseAsync(await second.PostAsync(acquire, null), HttpStatusCode.OK);
        var afterExpiry = await MiddlewareFactory.WaitUntilAsync(async () =>
            (await first.PostAsync(acquire, null)).StatusCode == HttpStatusCode.OK);

        Assert.False(refused.Success);
        Assert.Equal(HttpStatusCode.Forbidden, foreignRenew.StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, foreignRelease.StatusCode);
        Assert.Equal(lease.LeaseId, (await ReadLeaseAsync(stillHeld, HttpStatusCode.OK)).LeaseId);
        Assert.NotEqual(lease.LeaseId, afterRelease.LeaseId);
        Assert.True(afterExpiry);
    }

    /// <summary>
    /// Registers an enabled Service client with read and write rights under a random id, so clients
    /// never collide in a shared database. It then issues the client's REST credential. It returns
    /// an HTTP client that sends the credential in the integration header, plus the raw credential
    /// for hub query strings.
    /// </summary>
    private static async Task<(HttpClient Client, string Credential)> CreateIntegrationClientAsync(MiddlewareFactory factory)
    {
        var engineer = factory.CreateClient("eng", "Engineer");
        var id = "lease-" + Guid.NewGuid().ToString("N");
        var upsert = await engineer.PostAsJsonAsync("/api/governance/clients", new IntegrationClientDto
        {
            Id = id, Name = id, Type = ClientType.Service, Enabled = true, CanRead = true, CanWrite = true
        });
        upsert.EnsureSuccessStatusCode();
        var issued = await engineer.PostAsync($"/api/governance/clients/{id}/rest-credential", null);
        var credential = (await issued.Content.ReadFromJsonAsync<IntegrationClientCredentialDto>())!.RestCredential;
        var client = factory.CreateClient();
        client.DefaultRequestHeaders.Add(IntegrationClientAuthenticationDefaults.HeaderName, credential);
        return (client, credential);
    }

    private static async Task<LeaseResponse> ReadLeaseAsync(HttpResponseMessage response, HttpStatusCode expected)
    {
        // The status is asserted first, so a wrong status fails with that status rather than with
        // a JSON error.
        Assert.Equal(expected, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<LeaseResponse>())!;
    }

    private static async Task<string?> ReadErrorCodeAsync(HttpResponseMessage response)
    {
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        // Falls back to the whole body when errorCode is missing, so a failed comparison shows
        // what actually came back.
        return body.TryGetProperty("errorCode", out var code) ? code.GetString() : body.ToString();
    }
}
