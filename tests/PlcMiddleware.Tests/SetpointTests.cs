/*
 * Tests streaming setpoints over the command hub. An Operator connects with a bearer token, takes
 * a lease on a tag with AcquireControl and sends StreamSetpoint requests that carry that lease id.
 * Each test builds its own MiddlewareFactory, so the simulator's registers start at zero and
 * per-test settings apply. Results are read straight from the simulator's holding registers, with
 * a wait wherever the write arrives later.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.SignalR.Client;
using PlcMiddleware.Api.DTOs.Requests;
using PlcMiddleware.Api.DTOs.Responses;

namespace PlcMiddleware.Tests;

public class SetpointTests
{
    /// <summary>
    /// Index of the holding register where these tests expect ValveSetpoint values to land.
    /// </summary>
    private const int ValveRegister = 10;

    [Fact]
    public async Task Streamed_setpoint_under_a_lease_reaches_the_register()
    {
        using var factory = new MiddlewareFactory();
        await using var hub = factory.CreateHubConnection("/hubs/commands", MiddlewareFactory.CreateToken("op", "Operator"));
        var leaseId = await AcquireAsync(hub, "ValveSetpoint");

        await hub.InvokeAsync("StreamSetpoint", Setpoint("ValveSetpoint", 321, leaseId));

        Assert.True(await MiddlewareFactory.WaitUntilAsync(() => Task.FromResult(factory.Modbus.HoldingRegisters[ValveRegister] == 321)));
    }

    [Fact]
    public async Task Setpoint_for_a_discrete_command_tag_is_refused()
    {
        using var factory = new MiddlewareFactory();
        await using var hub = factory.CreateHubConnection("/hubs/commands", MiddlewareFactory.CreateToken("op", "Operator"));
        var leaseId = await AcquireAsync(hub, "SpeedCommand");
        var error = new TaskCompletionSource<string>();
        // The handler is registered before the request, so the refusal message cannot arrive
        // unobserved.
        hub.On<string>("Error", message => error.TrySetResult(message));

        await hub.InvokeAsync("StreamSetpoint", Setpoint("SpeedCommand", 700, leaseId));

        Assert.Contains("ContinuousSetpoint", await error.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // Waits after the refusal to show nothing was written anyway; register 0 must still hold
        // its starting zero.
        await Task.Delay(500);
        Assert.Equal(0, factory.Modbus.HoldingRegisters[0]);
    }

    [Fact]
    public async Task Latest_of_several_quick_setpoints_wins_until_the_lease_is_released()
    {
        using var factory = new MiddlewareFactory();
        await using var hub = factory.CreateHubConnection("/hubs/commands", MiddlewareFactory.CreateToken("op", "Operator"));
        var leaseId = await AcquireAsync(hub, "ValveSetpoint");

        foreach (var value in new[] { 11, 12, 13, 14 })
        {
            await hub.InvokeAsync("StreamSetpoint", Setpoint("ValveSetpoint", value, leaseId));
        }

        // Only the last of the four values may settle in the register, and it must stay there.
        Assert.True(await MiddlewareFactory.WaitUntilAsync(() => Task.FromResult(factory.Modbus.HoldingRegisters[ValveRegister] == 14)));
        await Task.Delay(500);
        Assert.Equal(14, factory.Modbus.HoldingRegisters[ValveRegister]);

        await hub.InvokeAsync("ReleaseControl", leaseId);
        // The register is cleared after the release; if it is still zero 700 ms later, the
        // released setpoint is no longer being rewritten.
        factory.Modbus.HoldingRegisters[ValveRegister] = 0;
        await Task.Delay(700);
        Assert.Equal(0, factory.Modbus.HoldingRegisters[ValveRegister]);
    }

    [Fact]
    public async Task Setpoint_is_rewritten_within_its_rate_and_never_after_its_ttl()
    {
        using var factory = new MiddlewareFactory();
        // Write policy for tag index 3 in this test only: the setpoint expires after 2500 ms and
        // is rewritten at most once per second.
        factory.Settings["Middleware:Plcs:0:Tags:3:WritePolicy:TtlMs"] = "2500";
        factory.Settings["Middleware:Plcs:0:Tags:3:WritePolicy:MaxUpdateRateHz"] = "1";
        var registers = factory.Modbus.HoldingRegisters;
        await using var hub = factory.CreateHubConnection("/hubs/commands", MiddlewareFactory.CreateToken("op", "Operator"));
        var leaseId = await AcquireAsync(hub, "ValveSetpoint");

        await hub.InvokeAsync("StreamSetpoint", Setpoint("ValveSetpoint", 77, leaseId));
        // The clock starts after the stream call returns, so times measured from it trail the real
        // send slightly.
        var clock = Stopwatch.StartNew();
        Assert.True(await MiddlewareFactory.WaitUntilAsync(() => Task.FromResult(registers[ValveRegister] == 77)));
        var written = clock.Elapsed;
        registers[ValveRegister] = 0;

        // At 1 Hz the next write is due a second after the first; only checked when this thread
        // was not held up.
        await Task.Delay(200);
        // Example: the first write is seen at 100 ms and this check runs at 300 ms, a gap under
        // 600 ms. At 1 Hz no rewrite is due before about 1100 ms, so the register must still read
        // 0.
        if (clock.Elapsed - written < TimeSpan.FromMilliseconds(600))
        {
            Assert.Equal(0, registers[ValveRegister]);
        }

        Assert.True(await MiddlewareFactory.WaitUntilAsync(() => Task.FromResult(registers[ValveRegister] == 77)));
        // Waits until 2600 ms on the clock, past the 2500 ms TTL, then clears the register and
        // watches for 1500 ms. That is longer than one 1 Hz interval, so any write after expiry
        // would show up here.
        await Task.Delay(TimeSpan.FromMilliseconds(Math.Max(0, 2600 - clock.ElapsedMilliseconds)));
        registers[ValveRegister] = 0;
        await Task.Delay(1500);
        Assert.Equal(0, registers[ValveRegister]);
    }

    /// <summary>
    /// Starts the connection and acquires a lease, failing the test with the server's message if
    /// the lease is refused.
    /// </summary>
    private static async Task<string> AcquireAsync(HubConnection hub, string tagName)
    {
        await hub.StartAsync();
        var lease = await hub.InvokeAsync<LeaseResponse>("AcquireControl", "modbus-1", tagName);
        Assert.True(lease.Success, lease.ErrorMessage);
        return lease.LeaseId!;
    }

    private static SetpointRequest Setpoint(string tagName, int value, string leaseId) =>
        new() { PlcId = "modbus-1", TagName = tagName, Value = value, LeaseId = leaseId };
}
