/*
 * Exercises the telemetry and configuration SignalR hubs and the outbound telemetry push end to
 * end, against a hosted middleware whose Modbus simulator the tests drive by writing input
 * registers. HubClient registers a handler for each hub message and collects each kind into its
 * own concurrent queue, which the tests then poll through MiddlewareFactory.WaitUntilAsync. Tests
 * that stop the simulator, replace the configuration or change settings build their own
 * MiddlewareFactory and dispose it, so the shared class fixture stays unchanged for the others.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using PlcMiddleware.Api.Hubs;
using PlcMiddleware.Core.Enums;
using PlcMiddleware.Core.Interfaces.Services;
using PlcMiddleware.Core.Models.Telemetry;
using PlcMiddleware.Services.Telemetry;
using PlcMiddleware.Simulator;

namespace PlcMiddleware.Tests;

public class TelemetryTests : IClassFixture<MiddlewareFactory>
{
    private readonly MiddlewareFactory _factory;

    public TelemetryTests(MiddlewareFactory factory)
    {
        _factory = factory;
    }

    [Fact]
    public async Task Plc_subscriber_gets_device_values_and_tag_subscriber_only_its_tag()
    {
        await using var plc = await ConnectAsync(_factory);
        await using var tag = await ConnectAsync(_factory);
        await plc.Connection.InvokeAsync("SubscribeToPlc", "modbus-1");
        await tag.Connection.InvokeAsync("SubscribeToTag", "modbus-1", "Temperature");

        // Input register 0 is expected to feed the Temperature tag, so 321 should reach both
        // subscribers after a later read.
        _factory.Modbus.InputRegisters[0] = 321;

        // The PLC subscriber receives batches through TagValuesUpdated, while the tag subscriber
        // receives single TagUpdated messages that HubClient stores as "Temperature=321".
        Assert.True(await MiddlewareFactory.WaitUntilAsync(() => Task.FromResult(
            plc.Values.Any(v => v.GetProperty("tagName").GetString() == "Temperature" && v.GetProperty("value").GetInt32() == 321) &&
            tag.Tags.Contains("Temperature=321"))));
        Assert.Contains("Subscribed:modbus-1", plc.Acks);
        Assert.Contains("SubscribedToTag:modbus-1/Temperature", tag.Acks);
        // Every single-tag message must be for Temperature, and a client subscribed only to a tag
        // must receive no PLC batches.
        Assert.All(tag.Tags, t => Assert.StartsWith("Temperature=", t));
        Assert.Empty(tag.Values);
    }

    [Fact]
    public async Task Unsubscribing_stops_the_messages()
    {
        await using var client = await ConnectAsync(_factory);
        await client.Connection.InvokeAsync("SubscribeToPlc", "modbus-1");
        await client.Connection.InvokeAsync("SubscribeToTag", "modbus-1", "SpeedCommand");
        // Both queues must fill first, which proves both subscriptions delivered before they are
        // removed.
        Assert.True(await MiddlewareFactory.WaitUntilAsync(() => Task.FromResult(!client.Values.IsEmpty && !client.Tags.IsEmpty)));

        await client.Connection.InvokeAsync("UnsubscribeFromPlc", "modbus-1");
        await client.Connection.InvokeAsync("UnsubscribeFromTag", "modbus-1", "SpeedCommand");
        // The short delay lets messages already in flight arrive before the queues are cleared.
        // The longer wait that follows leaves time for any message that would still be sent after
        // unsubscribing.
        await Task.Delay(300);
        client.Values.Clear();
        client.Tags.Clear();
        await Task.Delay(1500);

        Assert.Empty(client.Values);
        Assert.Empty(client.Tags);
        Assert.Contains("Unsubscribed:modbus-1", client.Acks);
        Assert.Contains("UnsubscribedFromTag:modbus-1/SpeedCommand", client.Acks);
    }

    [Fact]
    public async Task Unreachable_plc_is_reported_disconnected_and_polled_again_when_back()
    {
        // A separate factory is used because this test stops and restarts the simulator, which
        // would disturb tests sharing the fixture.
        using var factory = new MiddlewareFactory();
        await using var client = await ConnectAsync(factory);
        await client.Connection.InvokeAsync("SubscribeToPlc", "modbus-1");
        factory.Modbus.InputRegisters[0] = 7;
        Assert.True(await MiddlewareFactory.WaitUntilAsync(() => Task.FromResult(
            client.Connected.Contains(true) && client.Values.Any(v => v.GetProperty("tagName").GetString() == "Temperature" && v.GetProperty("value").GetInt32() == 7))));

        await factory.Modbus.StopAsync();
        Assert.True(await MiddlewareFactory.WaitUntilAsync(() => Task.FromResult(client.Connected.Contains(false))));

        // Nothing is read while the device is away: a subscriber joining now gets the last values kept.
        await using var late = await ConnectAsync(factory);
        await late.Connection.InvokeAsync("SubscribeToPlc", "modbus-1");
        // While the device is away, the kept value may be any earlier reading, so only the
        // presence of a Temperature value is checked.
        Assert.True(await MiddlewareFactory.WaitUntilAsync(() => Task.FromResult(
            late.Values.Any(v => v.GetProperty("tagName").GetString() == "Temperature")), 2000));

        // The register is set before the restart, and the queue is cleared after it, so only a
        // value of 8 read once the device is back can satisfy the wait.
        factory.Modbus.InputRegisters[0] = 8;
        factory.Modbus.Start();
        client.Values.Clear();
        Assert.True(await MiddlewareFactory.WaitUntilAsync(() => Task.FromResult(
            client.Values.Any(v => v.GetProperty("tagName").GetString() == "Temperature" && v.GetProperty("value").GetInt32() == 8))));
    }

    [Fact]
    public async Task TelemetryPublisher_through_its_interface_reaches_the_plc_group()
    {
        await using var client = await ConnectAsync(_factory);
        await client.Connection.InvokeAsync("SubscribeToPlc", "plc-x");
        // The publisher is built directly over the host's hub context, so these messages come
        // through ITelemetryPublisher rather than from device polling.
        ITelemetryPublisher publisher = new TelemetryPublisher(NullLogger<TelemetryPublisher>.Instance,
            _factory.Services.GetRequiredService<IHubContext<TelemetryHub, ITelemetryHubClient>>());

        // One value and one disconnected status are published; the client must see them as
        // TagValuesUpdated and PlcConnectionChanged for the group it joined.
        await publisher.PublishTagValuesAsync("plc-x", [new TagValue("Level", 9, Quality.Good, DateTime.UtcNow)], default);
        await publisher.PublishConnectionStatusAsync("plc-x", false, default);

        Assert.True(await MiddlewareFactory.WaitUntilAsync(() => Task.FromResult(
            client.Values.Any(v => v.GetProperty("tagName").GetString() == "Level") && client.Connected.Contains(false))));
    }

    [Fact]
    public async Task Config_hub_reports_the_counts_and_announces_an_applied_configuration()
    {
        // A separate factory is used because the test replaces the configuration.
        using var factory = new MiddlewareFactory();
        await using var connection = factory.CreateHubConnection("/hubs/config", MiddlewareFactory.CreateToken("viewer", "Operator"));
        var changes = new ConcurrentQueue<string>();
        // Each announcement is stored as "version by user" so the single expected entry can be
        // compared as one string.
        connection.On<string, string>("ConfigurationChanged", (version, by) => changes.Enqueue($"{version} by {by}"));
        await connection.StartAsync();

        var status = await connection.InvokeAsync<JsonElement>("GetConfigurationStatus");

        Assert.Equal("1.0.0", status.GetProperty("configVersion").GetString());
        Assert.Equal(1, status.GetProperty("plcCount").GetInt32());
        Assert.Equal(4, status.GetProperty("totalTags").GetInt32());

        var admin = factory.CreateClient("admin", "Admin");
        var config = JsonNode.Parse(await admin.GetStringAsync("/api/config/current"))!;
        config["configVersion"] = "1.0.1";
        // Removing the fourth tag brings the total from four to three, which the status checked
        // after the update must show.
        config["plcs"]![0]!["tags"]!.AsArray().RemoveAt(3);
        // The invalid copy also changes the version and puts an address the server must reject
        // into the first tag. Its 400 response must produce no announcement, which the Single
        // check below confirms.
        var invalid = config.DeepClone();
        invalid["configVersion"] = "refused";
        invalid["plcs"]![0]!["tags"]![0]!["address"] = "XX:zz";
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/config/current", invalid)).StatusCode);
        (await admin.PutAsJsonAsync("/api/config/current", config)).EnsureSuccessStatusCode();

        Assert.True(await MiddlewareFactory.WaitUntilAsync(() => Task.FromResult(!changes.IsEmpty)));
        // Only the accepted update is announced, with its new version and the name from the admin
        // token.
        Assert.Equal("1.0.1 by admin", Assert.Single(changes));

        status = await connection.InvokeAsync<JsonElement>("GetConfigurationStatus");
        Assert.Equal("1.0.1", status.GetProperty("configVersion").GetString());
        Assert.Equal(3, status.GetProperty("totalTags").GetInt32());
        // lastModified must have moved to the time of the update, within the last minute.
        Assert.True(status.GetProperty("lastModified").GetDateTime() > DateTime.UtcNow.AddMinutes(-1));
    }

    [Fact]
    public async Task Telemetry_push_posts_batches_with_the_token_and_retries_a_failed_post()
    {
        // failFirst: 1 sets the receiver to fail its first post; the test later checks that this
        // post got 500 and was sent again.
        using var receiver = new TelemetryReceiver(failFirst: 1);
        receiver.Start();
        using var factory = new MiddlewareFactory();
        // Push settings are filled in before the CreateClient below, whose result is discarded and
        // which serves only to start the host with these settings.
        factory.Settings["Middleware:Api:TelemetryPush:Enabled"] = "true";
        factory.Settings["Middleware:Api:TelemetryPush:EndpointUrl"] = receiver.Url;
        factory.Settings["Middleware:Api:TelemetryPush:Auth:Token"] = "push-token";
        factory.Settings["Middleware:Api:TelemetryPush:Batching:FlushIntervalMs"] = "200";
        factory.Settings["Middleware:Api:TelemetryPush:Retry:BaseDelayMs"] = "50";
        factory.Modbus.InputRegisters[0] = 555;
        factory.CreateClient();

        // Waits for the first successful post, which must follow the failed one.
        Assert.True(await MiddlewareFactory.WaitUntilAsync(() => Task.FromResult(receiver.Requests.Any(r => r.StatusCode == 200))));
        var requests = receiver.Requests.ToList();
        // Every post, including the failed one, must carry the configured bearer token.
        Assert.All(requests, r => Assert.Equal("Bearer push-token", r.Authorization));
        var batch = JsonDocument.Parse(requests.First(r => r.StatusCode == 200).Body).RootElement;
        Assert.Contains(batch.EnumerateArray(), v =>
            v.GetProperty("plcId").GetString() == "modbus-1" && v.GetProperty("tagName").GetString() == "Temperature" && v.GetProperty("value").GetInt32() == 555);
        // The failed batch is the one sent again.
        Assert.Equal(500, requests[0].StatusCode);
        // The post right after the failure must have the same body, so the retry resends the same
        // batch rather than a new one.
        Assert.Equal(requests[0].Body, requests[1].Body);
    }

    /// <summary>
    /// Connects to the telemetry hub with an Operator token. Handlers are registered in the
    /// HubClient constructor, before the connection starts, so no early message is missed; callers
    /// dispose the returned client.
    /// </summary>
    private static async Task<HubClient> ConnectAsync(MiddlewareFactory factory)
    {
        var client = new HubClient(factory.CreateHubConnection("/hubs/telemetry", MiddlewareFactory.CreateToken("viewer", "Operator")));
        await client.Connection.StartAsync();
        return client;
    }

    /// <summary>
    /// Each handler drops the PLC id argument and keeps only what the tests compare. Concurrent
    /// queues are used because the handlers fill them while the test code reads and clears them.
    /// </summary>
    private sealed class HubClient : IAsyncDisposable
    {
        public HubClient(HubConnection connection)
        {
            Connection = connection;
            connection.On<string, List<JsonElement>>("TagValuesUpdated", (_, values) => values.ForEach(Values.Enqueue));
            // The value arrives as a JsonElement, so a value of any type formats into the stored
            // string; the last two arguments are ignored.
            connection.On<string, string, JsonElement, string, DateTime>("TagUpdated", (_, tag, value, _, _) => Tags.Enqueue($"{tag}={value}"));
            // Only the connected flag is kept; the trailing optional string is ignored.
            connection.On<string, bool, string?>("PlcConnectionChanged", (_, connected, _) => Connected.Enqueue(connected));
            connection.On<string>("Subscribed", plc => Acks.Enqueue($"Subscribed:{plc}"));
            connection.On<string>("Unsubscribed", plc => Acks.Enqueue($"Unsubscribed:{plc}"));
            connection.On<string, string>("SubscribedToTag", (plc, tag) => Acks.Enqueue($"SubscribedToTag:{plc}/{tag}"));
            connection.On<string, string>("UnsubscribedFromTag", (plc, tag) => Acks.Enqueue($"UnsubscribedFromTag:{plc}/{tag}"));
        }

        public HubConnection Connection { get; }
        public ConcurrentQueue<JsonElement> Values { get; } = new();
        public ConcurrentQueue<string> Tags { get; } = new();
        public ConcurrentQueue<bool> Connected { get; } = new();
        public ConcurrentQueue<string> Acks { get; } = new();

        public ValueTask DisposeAsync() => Connection.DisposeAsync();
    }
}
