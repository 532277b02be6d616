/*
 * Tests the command pipeline end to end, each test on its own MiddlewareFactory. Commands are
 * submitted over REST or the SignalR hub and, when confirmation is on, confirmed with the token
 * from the submit answer. Each command is then polled until it reaches a final status. The outcome
 * is checked against the factory's Modbus registers and coils, and sometimes the audit log.
 * SubmitAsync and WaitForStatusAsync carry most of the traffic. Per-test settings are written to
 * factory.Settings before the first client or hub connection is made; they turn on confirmation,
 * ownership or a handshake for SpeedCommand, or point the PLC at a port where nothing listens.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PlcMiddleware.Api.Authentication;
using PlcMiddleware.Core.Models.Governance;
using PlcMiddleware.Data;

namespace PlcMiddleware.Tests;

public class CommandTests
{
    /// <summary>
    /// Setting key for the tag at index 1 of the first PLC, which is SpeedCommand. Setting it to
    /// "true" makes a submit stop at PendingConfirmation instead of being queued.
    /// </summary>
    private const string SpeedConfirmation = "Middleware:Plcs:0:Tags:1:WritePolicy:RequireConfirmation";

    [Fact]
    public async Task Rest_command_is_applied_to_the_device_register()
    {
        using var factory = new MiddlewareFactory();
        var client = factory.CreateClient("op", "Operator");

        // SpeedCommand writes to holding register 0 of the device, so 1234 should appear there
        // once the command is applied.
        var submitted = await SubmitAsync(client, "SpeedCommand", 1234);

        Assert.Equal("Accepted", submitted.GetProperty("status").GetString());
        // Accepted is answered before the device write happens, so the register is checked only
        // after polling until the status is Applied.
        await WaitForStatusAsync(client, submitted.GetProperty("correlationId").GetString()!, "Applied");
        Assert.Equal(1234, factory.Modbus.HoldingRegisters[0]);
    }

    [Fact]
    public async Task Confirmed_command_is_applied_with_the_token_from_the_submit_answer()
    {
        using var factory = new MiddlewareFactory();
        factory.Settings[SpeedConfirmation] = "true";
        var client = factory.CreateClient("op", "Operator");

        var submitted = await SubmitAsync(client, "SpeedCommand", 321);
        var id = submitted.GetProperty("correlationId").GetString()!;
        Assert.Equal("PendingConfirmation", submitted.GetProperty("status").GetString());
        // Nothing reaches the device while the command waits for confirmation, so register 0 still
        // holds its initial 0.
        Assert.Equal(0, factory.Modbus.HoldingRegisters[0]);

        // The confirmation token is taken from the submit answer and sent back in the body of the
        // confirm call.
        var confirmed = await client.PostAsJsonAsync($"/api/commands/{id}/confirm",
            new { confirmationToken = submitted.GetProperty("confirmationToken").GetString() });

        Assert.Equal(HttpStatusCode.OK, confirmed.StatusCode);
        await WaitForStatusAsync(client, id, "Applied");
        Assert.Equal(321, factory.Modbus.HoldingRegisters[0]);
    }

    [Fact]
    public async Task Status_query_does_not_hand_out_the_confirmation_token()
    {
        using var factory = new MiddlewareFactory();
        factory.Settings[SpeedConfirmation] = "true";
        var submitted = await SubmitAsync(factory.CreateClient("op", "Operator"), "SpeedCommand", 321);
        var token = submitted.GetProperty("confirmationToken").GetString()!;

        // A different operator queries the same command. The answer must show the pending state
        // but must not contain the token string.
        var status = await factory.CreateClient("other", "Operator").GetStringAsync($"/api/commands/{submitted.GetProperty("correlationId").GetString()}");

        Assert.Contains("PendingConfirmation", status);
        Assert.DoesNotContain(token, status);
    }

    [Fact]
    public async Task Confirmation_refused_for_ownership_can_be_retried_once_the_lease_is_held()
    {
        using var factory = new MiddlewareFactory();
        factory.Settings[SpeedConfirmation] = "true";
        factory.Settings["Middleware:Plcs:0:Tags:1:WritePolicy:OwnershipRequired"] = "true";
        var client = factory.CreateClient("op", "Operator");
        const string acquire = "/api/ownership/modbus-1/SpeedCommand/acquire";
        // Holding the lease on modbus-1/SpeedCommand lets the submit pass while ownership is
        // required.
        var lease = await (await client.PostAsync(acquire, null)).Content.ReadFromJsonAsync<JsonElement>();
        var submitted = await SubmitAsync(client, "SpeedCommand", 654);
        var id = submitted.GetProperty("correlationId").GetString()!;
        var body = new { confirmationToken = submitted.GetProperty("confirmationToken").GetString() };
        // The lease is released before confirming, so the first confirm below is refused for
        // ownership.
        await client.DeleteAsync($"/api/ownership/{lease.GetProperty("leaseId").GetString()}");

        var refused = await client.PostAsJsonAsync($"/api/commands/{id}/confirm", body);
        // The lease is taken again and the same body is sent again. Success shows that the refusal
        // left the command pending and the token usable.
        await client.PostAsync(acquire, null);
        var confirmed = await client.PostAsJsonAsync($"/api/commands/{id}/confirm", body);

        Assert.Equal("OWNERSHIP_REQUIRED", (await refused.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("errorCode").GetString());
        Assert.Equal(HttpStatusCode.OK, confirmed.StatusCode);
        await WaitForStatusAsync(client, id, "Applied");
        Assert.Equal(654, factory.Modbus.HoldingRegisters[0]);
    }

    [Fact]
    public async Task Hub_submits_confirms_and_reports_commands()
    {
        using var factory = new MiddlewareFactory();
        factory.Settings[SpeedConfirmation] = "true";
        // The hub authenticates with a token created for the operator instead of an HttpClient.
        await using var hub = factory.CreateHubConnection("/hubs/commands", MiddlewareFactory.CreateToken("op", "Operator"));
        await hub.StartAsync();

        // PumpRun has no confirmation setting, so it is Accepted at once. SpeedCommand is held for
        // confirmation, and ConfirmCommand takes the correlation id and the token as two separate
        // arguments.
        var pump = await hub.InvokeAsync<JsonElement>("SubmitCommand", new { plcId = "modbus-1", tagName = "PumpRun", value = true });
        var speed = await hub.InvokeAsync<JsonElement>("SubmitCommand", new { plcId = "modbus-1", tagName = "SpeedCommand", value = 77 });
        var speedId = speed.GetProperty("correlationId").GetString()!;
        var confirmed = await hub.InvokeAsync<JsonElement>("ConfirmCommand", speedId, speed.GetProperty("confirmationToken").GetString());

        Assert.Equal("Accepted", pump.GetProperty("status").GetString());
        Assert.Equal("Accepted", confirmed.GetProperty("status").GetString());
        // Both commands are polled through the hub's GetCommandStatus until they are Applied.
        foreach (var id in new[] { pump.GetProperty("correlationId").GetString()!, speedId })
        {
            Assert.True(await MiddlewareFactory.WaitUntilAsync(async () =>
                (await hub.InvokeAsync<JsonElement>("GetCommandStatus", id)).GetProperty("status").GetString() == "Applied"));
        }

        // PumpRun lands in coil 0 and SpeedCommand in holding register 0.
        Assert.True(factory.Modbus.Coils[0]);
        Assert.Equal(77, factory.Modbus.HoldingRegisters[0]);
    }

    [Fact]
    public async Task Read_only_tag_and_value_out_of_range_are_rejected_with_their_codes()
    {
        using var factory = new MiddlewareFactory();
        var client = factory.CreateClient("op", "Operator");

        // Temperature is read-only, so this write is refused with 403 and a detail text. 1501 is
        // outside SpeedCommand's allowed range (1234 in the first test is inside it), so the
        // second write fails validation with 400 and VALIDATION_RANGE.
        var readOnly = await client.PostAsJsonAsync("/api/commands", new { plcId = "modbus-1", tagName = "Temperature", value = 5 });
        var outOfRange = await client.PostAsJsonAsync("/api/commands", new { plcId = "modbus-1", tagName = "SpeedCommand", value = 1501 });

        Assert.Equal(HttpStatusCode.Forbidden, readOnly.StatusCode);
        Assert.Equal("Tag is ReadOnly", (await readOnly.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("detail").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, outOfRange.StatusCode);
        Assert.Equal("VALIDATION_RANGE", (await outOfRange.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("errorCode").GetString());
    }

    [Fact]
    public async Task Repeated_idempotency_key_answers_with_the_first_command()
    {
        using var factory = new MiddlewareFactory();
        var client = factory.CreateClient("op", "Operator");

        // The first command is left to finish before the repeat, so the repeat answer can be
        // compared against a settled Applied status.
        var first = await SubmitAsync(client, "SpeedCommand", 10, "key-1");
        var id = first.GetProperty("correlationId").GetString()!;
        await WaitForStatusAsync(client, id, "Applied");
        // Same idempotency key, but a different value.
        var repeat = await SubmitAsync(client, "SpeedCommand", 20, "key-1");

        // The repeat returns the first command's id and status, and register 0 keeps 10, so the
        // value 20 is never written.
        Assert.Equal(id, repeat.GetProperty("correlationId").GetString());
        Assert.Equal("Applied", repeat.GetProperty("status").GetString());
        Assert.Equal(10, factory.Modbus.HoldingRegisters[0]);
    }

    [Fact]
    public async Task Pending_command_is_cancelled_and_can_no_longer_be_confirmed()
    {
        using var factory = new MiddlewareFactory();
        factory.Settings[SpeedConfirmation] = "true";
        var client = factory.CreateClient("eng", "Engineer");
        var submitted = await SubmitAsync(client, "SpeedCommand", 5);
        var id = submitted.GetProperty("correlationId").GetString()!;

        // An Engineer cancels the pending command.
        var cancelled = await client.DeleteAsync($"/api/commands/{id}");
        var confirm = await client.PostAsJsonAsync($"/api/commands/{id}/confirm",
            new { confirmationToken = submitted.GetProperty("confirmationToken").GetString() });

        // Cancelling answers 204. Afterwards the old token is refused with 400, the status reads
        // Cancelled, and cancelling the same id again gets 404.
        Assert.Equal(HttpStatusCode.NoContent, cancelled.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, confirm.StatusCode);
        Assert.Equal("Cancelled", (await client.GetFromJsonAsync<JsonElement>($"/api/commands/{id}")).GetProperty("status").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"/api/commands/{id}")).StatusCode);
        // The factory is new for this test, so the Cancelled filter of the audit log must hold
        // exactly this one entry.
        var audit = await client.GetFromJsonAsync<JsonElement>("/api/audit?status=Cancelled");
        Assert.Equal("SpeedCommand", Assert.Single(audit.GetProperty("items").EnumerateArray()).GetProperty("tagName").GetString());
    }

    [Fact]
    public async Task Integration_client_without_write_right_or_plc_access_cannot_cancel_a_pending_command()
    {
        using var factory = new MiddlewareFactory();
        factory.Settings[SpeedConfirmation] = "true";
        var engineer = factory.CreateClient("eng", "Engineer");
        var id = (await SubmitAsync(engineer, "SpeedCommand", 5)).GetProperty("correlationId").GetString()!;

        // Two integration clients are registered: one with read right only, and one with write
        // right limited to a different PLC. Neither may cancel the Engineer's pending command on
        // modbus-1.
        foreach (var dto in new[]
        {
            new IntegrationClientDto { Id = "reader", Name = "reader", Enabled = true, CanRead = true },
            new IntegrationClientDto { Id = "elsewhere", Name = "elsewhere", Enabled = true, CanWrite = true, AllowedPlcIds = ["other-plc"] }
        })
        {
            (await engineer.PostAsJsonAsync("/api/governance/clients", dto)).EnsureSuccessStatusCode();
            // Each client gets a REST credential from the governance API. The credential is sent
            // in the integration header on a plain client from CreateClient().
            var issued = await engineer.PostAsync($"/api/governance/clients/{dto.Id}/rest-credential", null);
            var client = factory.CreateClient();
            client.DefaultRequestHeaders.Add(IntegrationClientAuthenticationDefaults.HeaderName,
                (await issued.Content.ReadFromJsonAsync<IntegrationClientCredentialDto>())!.RestCredential);
            Assert.Equal(HttpStatusCode.Forbidden, (await client.DeleteAsync($"/api/commands/{id}")).StatusCode);
        }

        // Both refusals left the command untouched and still waiting for confirmation.
        Assert.Equal("PendingConfirmation", (await engineer.GetFromJsonAsync<JsonElement>($"/api/commands/{id}")).GetProperty("status").GetString());
    }

    [Fact]
    public async Task Handshake_completes_on_the_device_ack_and_times_out_without_it()
    {
        using var factory = new MiddlewareFactory();
        // Configures a process handshake for SpeedCommand: the sequence goes to HR:100 and the
        // request bit is C:100. The device answers through HR:102 and C:101 and has 1500 ms to do
        // so.
        const string handshake = "Middleware:Plcs:0:Tags:1:Ack:";
        factory.Settings[handshake + "Mode"] = "ProcessHandshake";
        factory.Settings[handshake + "Handshake:SequenceAddress"] = "HR:100";
        factory.Settings[handshake + "Handshake:RequestBitAddress"] = "C:100";
        factory.Settings[handshake + "Handshake:AckSequenceAddress"] = "HR:102";
        factory.Settings[handshake + "Handshake:AckBitAddress"] = "C:101";
        factory.Settings[handshake + "Handshake:AckTimeoutMs"] = "1500";
        var client = factory.CreateClient("op", "Operator");
        var modbus = factory.Modbus;

        var acked = await SubmitAsync(client, "SpeedCommand", 42);
        // Waits for the middleware to raise the request bit before playing the device.
        Assert.True(await MiddlewareFactory.WaitUntilAsync(() => Task.FromResult(modbus.Coils[100])));
        // Plays the device. The sequence occupies registers 100 and 101, which are copied into the
        // ack registers 102 and 103 before the ack bit is set.
        modbus.HoldingRegisters[102] = modbus.HoldingRegisters[100];
        modbus.HoldingRegisters[103] = modbus.HoldingRegisters[101];
        modbus.Coils[101] = true;
        await WaitForStatusAsync(client, acked.GetProperty("correlationId").GetString()!, "Applied");
        // Once the ack is taken, the request bit is lowered again.
        Assert.False(modbus.Coils[100]);

        // C:101 is still set and HR:102–103 still hold the first command's sequence. Reaching
        // TimedOut therefore shows that leftover ack state does not complete a new command.
        var unacked = await SubmitAsync(client, "SpeedCommand", 43);
        var status = await WaitForStatusAsync(client, unacked.GetProperty("correlationId").GetString()!, "TimedOut");

        // A timed-out handshake reports ACK_TIMEOUT and also leaves the request bit low.
        Assert.Equal("ACK_TIMEOUT", status.GetProperty("errorCode").GetString());
        Assert.False(modbus.Coils[100]);
    }

    [Fact]
    public async Task Shutdown_during_a_handshake_clears_the_request_bit_and_keeps_the_outcome()
    {
        using var factory = new MiddlewareFactory();
        const string handshake = "Middleware:Plcs:0:Tags:1:Ack:";
        factory.Settings[handshake + "Mode"] = "ProcessHandshake";
        factory.Settings[handshake + "Handshake:SequenceAddress"] = "HR:100";
        factory.Settings[handshake + "Handshake:RequestBitAddress"] = "C:100";
        factory.Settings[handshake + "Handshake:AckSequenceAddress"] = "HR:102";
        factory.Settings[handshake + "Handshake:AckBitAddress"] = "C:101";
        // A 30-second ack timeout keeps the command waiting on the handshake when the host is
        // stopped.
        factory.Settings[handshake + "Handshake:AckTimeoutMs"] = "30000";
        var submitted = await SubmitAsync(factory.CreateClient("op", "Operator"), "SpeedCommand", 42);
        Assert.True(await MiddlewareFactory.WaitUntilAsync(() => Task.FromResult(factory.Modbus.Coils[100])));

        // The connection string is read while the host still runs. The stored row is then read
        // afterwards through a separate DbContext on the same SQLite database.
        using var scope = factory.Services.CreateScope();
        var database = scope.ServiceProvider.GetRequiredService<MiddlewareDbContext>().Database.GetConnectionString();

        // Stopping the host mid-handshake must lower the request bit and store ACK_CANCELLED as
        // the command's failure code.
        await factory.Services.GetRequiredService<IHost>().StopAsync();

        Assert.False(factory.Modbus.Coils[100]);
        await using var db = new MiddlewareDbContext(new DbContextOptionsBuilder<MiddlewareDbContext>().UseSqlite(database).Options);
        var row = await db.CommandStatus.FindAsync(submitted.GetProperty("correlationId").GetString());
        Assert.Equal("ACK_CANCELLED", row!.FailureCode);
    }

    [Fact]
    public async Task Command_to_an_unreachable_plc_ends_failed_and_is_audited()
    {
        // Binding to port 0 gets a free port from the system. Stopping the listener leaves nothing
        // listening there, so connecting to the PLC on that port fails.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var factory = new MiddlewareFactory();
        factory.Settings["Middleware:Plcs:0:Connection:Port"] = closedPort.ToString();
        var client = factory.CreateClient("eng", "Engineer");

        // PumpRun to the unreachable PLC must end Failed with PLC_NOT_CONNECTED and appear in the
        // Failed audit list.
        var submitted = await SubmitAsync(client, "PumpRun", true);
        var id = submitted.GetProperty("correlationId").GetString()!;
        var status = await WaitForStatusAsync(client, id, "Failed");

        Assert.Equal("PLC_NOT_CONNECTED", status.GetProperty("errorCode").GetString());
        var audit = await client.GetFromJsonAsync<JsonElement>("/api/audit?status=Failed");
        Assert.Contains(audit.GetProperty("items").EnumerateArray(), e => e.GetProperty("correlationId").GetString() == id);
    }

    /// <summary>
    /// Posts a command for modbus-1 and returns the parsed answer. It expects 200 both when the
    /// answer is Accepted and when it is PendingConfirmation.
    /// </summary>
    private static async Task<JsonElement> SubmitAsync(HttpClient client, string tagName, object value, string? idempotencyKey = null)
    {
        var response = await client.PostAsJsonAsync("/api/commands", new { plcId = "modbus-1", tagName, value, idempotencyKey });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Polls the command's REST status until it equals the expected one. The last answer is kept
    /// outside the lambda, so a failed wait prints it in the assertion message. It is also
    /// returned, so callers can check fields such as errorCode.
    /// </summary>
    private static async Task<JsonElement> WaitForStatusAsync(HttpClient client, string correlationId, string expected)
    {
        JsonElement status = default;
        var reached = await MiddlewareFactory.WaitUntilAsync(async () =>
        {
            status = await client.GetFromJsonAsync<JsonElement>($"/api/commands/{correlationId}");
            return status.GetProperty("status").GetString() == expected;
        });
        Assert.True(reached, status.ToString());
        return status;
    }
}
