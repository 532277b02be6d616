/*
 * Drives the governance REST endpoints as an Engineer on a host shared by both tests, then checks
 * the effect on the command endpoint. The first test round-trips templates, integration clients
 * with their REST credential, and ownership settings. It deletes what it creates, so the later
 * empty-list checks hold. The second test saves and publishes PumpRun policies for modbus-1 and
 * reads how each one changes a REST write of true to that tag.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using PlcMiddleware.Core.Models.Governance;

namespace PlcMiddleware.Tests;

public class GovernanceTests : IClassFixture<MiddlewareFactory>
{
    private readonly MiddlewareFactory _factory;

    public GovernanceTests(MiddlewareFactory factory)
    {
        _factory = factory;
    }

    [Fact]
    public async Task Templates_clients_and_ownership_settings_are_kept()
    {
        var client = _factory.CreateClient("eng", "Engineer");

        var template = await (await client.PostAsJsonAsync("/api/governance/templates", new PolicyTemplateDto { Name = "Safe" }))
            .Content.ReadFromJsonAsync<PolicyTemplateDto>();
        // The created template must show up before it is deleted, so the later empty list proves
        // the delete and not a failed create.
        Assert.Contains(await client.GetFromJsonAsync<List<PolicyTemplateDto>>("/api/governance/templates"), t => t.Id == template!.Id);
        await client.DeleteAsync($"/api/governance/templates/{template!.Id}");
        Assert.Empty(await client.GetFromJsonAsync<List<PolicyTemplateDto>>("/api/governance/templates") ?? []);

        var saved = await (await client.PostAsJsonAsync("/api/governance/clients", new IntegrationClientDto { Name = "scada", Enabled = true }))
            .Content.ReadFromJsonAsync<IntegrationClientDto>();
        // Issuing a credential makes the listed client report HasRestCredential; the issue
        // response itself is checked only for its status.
        var issued = await client.PostAsync($"/api/governance/clients/{saved!.Id}/rest-credential", null);
        var listed = Assert.Single(await client.GetFromJsonAsync<List<IntegrationClientDto>>("/api/governance/clients") ?? []);
        Assert.Equal(HttpStatusCode.OK, issued.StatusCode);
        Assert.True(listed.HasRestCredential);
        await client.DeleteAsync($"/api/governance/clients/{saved.Id}");
        Assert.Empty(await client.GetFromJsonAsync<List<IntegrationClientDto>>("/api/governance/clients") ?? []);
        // Once the client is deleted, issuing a credential for its id must give 404 rather than
        // bring it back.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync($"/api/governance/clients/{saved.Id}/rest-credential", null)).StatusCode);

        var settings = new OwnershipSettingsDto { Enabled = true, DefaultLeaseMs = 8000, RenewalMs = 3000 };
        await client.PutAsJsonAsync("/api/governance/ownership", settings);
        // The settings read back must equal the ones written, so Enabled, DefaultLeaseMs and
        // RenewalMs each have to survive storage.
        Assert.Equal(settings, await client.GetFromJsonAsync<OwnershipSettingsDto>("/api/governance/ownership"));
    }

    [Fact]
    public async Task Published_policy_narrows_writes_and_a_draft_does_not()
    {
        var client = _factory.CreateClient("eng", "Engineer");
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/governance/plc-policies/modbus-1")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("/api/governance/plc-policies/nope/publish", null)).StatusCode);

        await SavePolicyAsync(client, new TagPolicyOverrideDto { AccessMode = GovernanceAccessMode.ReadOnly });
        Assert.Equal(PolicyStatus.Draft, (await client.GetFromJsonAsync<PlcPolicyDto>("/api/governance/plc-policies/modbus-1"))!.Status);
        // A saved but unpublished ReadOnly override leaves the write allowed.
        Assert.Equal(HttpStatusCode.OK, (await WriteAsync(client)).StatusCode);

        var published = await client.PostAsync("/api/governance/plc-policies/modbus-1/publish", null);
        Assert.Equal(PolicyStatus.Published, (await published.Content.ReadFromJsonAsync<PlcPolicyDto>())!.Status);
        Assert.Equal(PolicyStatus.Published, Assert.Single(await client.GetFromJsonAsync<List<PlcPolicySummaryDto>>("/api/governance/plc-policies") ?? []).Status);
        // Publishing that same override turns the write into 403, and the summary list holds
        // exactly this one policy.
        Assert.Equal(HttpStatusCode.Forbidden, (await WriteAsync(client)).StatusCode);

        // Each pass publishes an ingress rule that shuts out this REST call: first an allow-list
        // of SignalR only, then a selected ingress of RemotePortal. Both must refuse the write.
        foreach (var narrowing in new[]
        {
            new WritePolicyOverrideDto { AllowedIngress = [IngressSource.SignalR] },
            new WritePolicyOverrideDto { SelectedIngress = IngressSource.RemotePortal }
        })
        {
            await SavePolicyAsync(client, new TagPolicyOverrideDto { WritePolicy = narrowing }, publish: true);
            Assert.Equal(HttpStatusCode.Forbidden, (await WriteAsync(client)).StatusCode);
        }

        // With LocalUi allowed and confirmation required, the write is not refused but answered
        // with status PendingConfirmation.
        await SavePolicyAsync(client, new TagPolicyOverrideDto { WritePolicy = new() { AllowedIngress = [IngressSource.LocalUi], RequireConfirmation = true } }, publish: true);
        var pending = await (await WriteAsync(client)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("PendingConfirmation", pending.GetProperty("status").GetString());

        // OwnershipRequired alone refuses a caller holding no lease, and the reason comes back in
        // the errorCode field.
        await SavePolicyAsync(client, new TagPolicyOverrideDto { WritePolicy = new() { OwnershipRequired = true } }, publish: true);
        var refused = await (await WriteAsync(client)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("OWNERSHIP_REQUIRED", refused.GetProperty("errorCode").GetString());
    }

    /// <summary>
    /// Puts a whole policy for modbus-1 holding only the given PumpRun override and publishes it
    /// when asked. A non-success status on either call throws and fails the test.
    /// </summary>
    private static async Task SavePolicyAsync(HttpClient client, TagPolicyOverrideDto pumpRun, bool publish = false)
    {
        var policy = new PlcPolicyDto { PlcId = "modbus-1", TagPolicies = { ["PumpRun"] = pumpRun } };
        (await client.PutAsJsonAsync("/api/governance/plc-policies/modbus-1", policy)).EnsureSuccessStatusCode();
        if (publish)
        {
            (await client.PostAsync("/api/governance/plc-policies/modbus-1/publish", null)).EnsureSuccessStatusCode();
        }
    }

    /// <summary>
    /// Posts a command setting PumpRun on modbus-1 to true under the client's bearer token; callers
    /// read either the status or the JSON body.
    /// </summary>
    private static Task<HttpResponseMessage> WriteAsync(HttpClient client) =>
        client.PostAsJsonAsync("/api/commands", new { plcId = "modbus-1", tagName = "PumpRun", value = true });
}
