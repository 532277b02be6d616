/*
 * Tests the PLC drivers obtained from PlcDriverFactory against local servers, and once through the
 * full host. Plc builds a PlcConfiguration whose driver settings come from JSON text, and Json
 * turns literals into the JsonElement values that writes carry. The tests check that each data
 * type reads back as written and that unreachable PLCs fail to connect. They also cover BACnet
 * discovery and priority handling, and that writes end with a failure instead of hanging when a
 * connection is dropped or a device answers late.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using PlcMiddleware.Core.Enums;
using PlcMiddleware.Core.Interfaces.Drivers;
using PlcMiddleware.Core.Models.Configuration;
using PlcMiddleware.Core.Models.Telemetry;
using PlcMiddleware.Drivers;
using PlcMiddleware.Drivers.Bacnet;
using PlcMiddleware.Drivers.Siemens;
using PlcMiddleware.Simulator;

namespace PlcMiddleware.Tests;

public class DriverTests
{
    /// <summary>
    /// Each call builds a new PlcDriverFactory with null loggers and asks it for the driver of the
    /// given type.
    /// </summary>
    private static IPlcDriver Driver(PlcType type) =>
        new PlcDriverFactory(NullLogger<PlcDriverFactory>.Instance, NullLoggerFactory.Instance).GetDriver(type);

    // Driver settings are given as text, the way the configuration binder hands appsettings.json over.
    private static PlcConfiguration Plc(string id, PlcType type, string ip, int port, string settings) => new()
    {
        Id = id,
        Type = type,
        Connection = new PlcConnectionOptions
        {
            IpAddress = ip,
            Port = port,
            TimeoutMs = 1000,
            DriverSettings = JsonSerializer.Deserialize<Dictionary<string, string>>(settings)!
                .ToDictionary(pair => pair.Key, pair => (object?)pair.Value)
        }
    };

    /// <summary>
    /// Parses a JSON literal into the JsonElement form in which write values are passed.
    /// </summary>
    private static JsonElement Json(string json) => JsonSerializer.Deserialize<JsonElement>(json);

    [Theory]
    [InlineData(PlcType.ModbusTcp, """{"UnitId":"7","SwapWords":"true"}""", null, null, "HR:x",
        "Bool C:5 true; Int16 HR:20 -1234; UInt16 HR:21 65000; Int32 HR:22 -70000; UInt32 HR:24 4000000000; Real HR:26 1.5; Double HR:28 -2.25; String HR:40:4 \"Pump\"")]
    [InlineData(PlcType.SiemensS7, """{"Rack":"0","Slot":"1","CpuType":"40"}""", "192.0.2.1", null, "DB7.DBW70000",
        "Bool DB7.DBX0.3 true; Int16 DB7.DBW2 -1234; UInt16 DB7.DBW4 65000; Int32 DB7.DBD6 -70000; UInt32 DB7.DBD10 4000000000; Real DB7.DBD14 1.5; Double DB7.DBD18 -2.25")]
    [InlineData(PlcType.AllenBradley, """{"PlcKind":"ControlLogix","Path":"1,0","UseConnectedMessaging":"false"}""", null, null, "Tank.Missing",
        "Bool Pump.Run true; Int16 Pump.Int -1234; UInt16 Pump.UInt 65000; Int32 Pump.Dint -70000; UInt32 Pump.UDint 4000000000; Real Pump.Real 1.5; Double Pump.Lreal -2.25")]
    [InlineData(PlcType.BeckhoffAds, """{"AmsPort":"801"}""", null, """{"AmsPort":"852"}""", "MAIN.nMissing",
        "Bool MAIN.bRun true; Int16 MAIN.iInt -1234; UInt16 MAIN.uInt 65000; Int32 MAIN.diInt -70000; UInt32 MAIN.udInt 4000000000; Real MAIN.rReal 1.5; Double MAIN.lrReal -2.25")]
    [InlineData(PlcType.BacnetIp, """{"DeviceInstance":"1002"}""", null, """{"DeviceInstance":"4242"}""", "AV:99",
        "Real AV:2 42.5; Bool BV:1 true; UInt16 MV:1 3")]
    public async Task Driver_writes_each_type_reads_it_back_and_reports_an_unreachable_plc(
        PlcType type, string settings, string? unreachableIp, string? unreachableSettings, string badAddress, string writes)
    {
        var ct = CancellationToken.None;
        await using var modbus = new ModbusTcpServer();
        await using var eip = new EtherNetIpListener(0);
        await using var nothing = new EtherNetIpListener(0);
        modbus.Start();
        eip.Start();
        nothing.Start();
        // The third listener only reserves a free port; once it is stopped nothing answers there,
        // and the unreachable PLC is given that port.
        var deadPort = nothing.Port;
        await nothing.StopAsync();
        // Modbus and Allen-Bradley use the ports of their local servers; every other type is
        // pointed at 47809.
        var port = type switch { PlcType.ModbusTcp => modbus.Port, PlcType.AllenBradley => eip.Port, _ => 47809 };
        // Splits each write into data type, address and JSON literal. None of the values contains
        // a space, so a plain split works, e.g. "String HR:40:4 \"Pump\"" gives String, HR:40:4
        // and the JSON string "Pump".
        var tags = writes.Split("; ").Select(w => w.Split(' ')).Select(p => (Type: Enum.Parse<DataType>(p[0]), Address: p[1], Json: p[2])).ToList();
        var driver = Driver(type);
        var plc = Plc($"drv-{type}", type, "127.0.0.1", port, settings);

        await driver.ConnectAsync(plc, ct);
        foreach (var tag in tags)
        {
            // The tag name is the address itself, so read results can be matched to their writes.
            var written = await driver.WriteAsync(plc.Id, new TagWriteRequest(tag.Address, tag.Address, tag.Type, Json(tag.Json)), ct);
            Assert.True(written.Success, $"{tag.Address}: {written.FailureReason}");
        }

        // All written tags are read back in one request, with the bad address appended last.
        var read = await driver.ReadAsync(plc.Id,
            [.. tags.Select(t => new TagReadRequest(t.Address, t.Address, t.Type)), new TagReadRequest("bad", badAddress, DataType.Int16)], ct);
        // In request order, each value must read back as the same JSON with Good quality, and the
        // bad address as 0 with Bad quality.
        Assert.Equal(tags.Select(t => $"{t.Address}={t.Json} Good").Append("bad=0 Bad"),
            read.Values.Select(v => $"{v.TagName}={JsonSerializer.Serialize(v.Value)} {v.Quality}"));
        Assert.True((await driver.GetConnectionStatusAsync(plc.Id, ct)).IsConnected);

        // The unreachable PLC gets its own id, so its failed connection cannot disturb the
        // connected one.
        var down = Plc($"down-{type}", type, unreachableIp ?? "127.0.0.1", deadPort, unreachableSettings ?? settings);
        // Connecting must throw, and afterwards the driver must report the PLC as not connected
        // both ways.
        await Assert.ThrowsAnyAsync<Exception>(() => driver.ConnectAsync(down, ct));
        Assert.False(driver.IsConnected(down.Id));
        Assert.False((await driver.GetConnectionStatusAsync(down.Id, ct)).IsConnected);
    }

    [Fact]
    public async Task Bacnet_discovers_inspects_and_diagnoses_the_stand_in_devices()
    {
        var ct = CancellationToken.None;
        // The cast gives access to the discovery and diagnostics calls that only the BACnet driver
        // has.
        var driver = (BacnetIpDriver)Driver(PlcType.BacnetIp);

        // Discovery must find exactly two devices, in this order, each with its instance, address
        // and object name.
        var discovery = await driver.DiscoverDevicesAsync(47900, 1000, ct);
        Assert.Equal(["1001 127.0.0.1:47808 Sim AHU-1", "1002 127.0.0.1:47809 Sim Boiler-1"],
            discovery.Devices.Select(d => $"{d.DeviceInstance} {d.Address} {d.ObjectName}"));

        // Inspecting device 1002 reports 9 objects with per-type counts joined in this order.
        var inspection = await driver.InspectDeviceAsync("127.0.0.1:47809", 1002, 47900, 1000, ct);
        Assert.Equal(9, inspection.ObjectCount);
        Assert.Equal("OBJECT_ANALOG_INPUT=1 OBJECT_ANALOG_OUTPUT=1 OBJECT_ANALOG_VALUE=2 OBJECT_BINARY_INPUT=1 OBJECT_BINARY_OUTPUT=1 OBJECT_BINARY_VALUE=1 OBJECT_MULTI_STATE_VALUE=1",
            string.Join(' ', inspection.ObjectTypes.Select(t => $"{t.ObjectType}={t.Count}")));

        var plc = Plc("diag-bacnet", PlcType.BacnetIp, "127.0.0.1", 47808, """{"DeviceInstance":"1001"}""");
        var tag = new TagReadRequest("Valve", "AO:1", DataType.Real);
        await driver.ConnectAsync(plc, ct);
        // Writes 37.5 at priority 5, the last argument. Diagnostics then show priority 5 active, a
        // relinquish default of 0, and only slot 5 filled.
        Assert.True((await driver.WriteAsync(plc.Id, new TagWriteRequest("Valve", "AO:1", DataType.Real, Json("37.5"), 5), ct)).Success);
        var held = await driver.ReadDiagnosticsAsync(plc.Id, tag, ct);
        Assert.Equal(("5", "0", "5=37.5"), (held.ActivePriority, held.RelinquishDefault,
            string.Join(' ', held.PriorityArray.Where(s => !s.IsNull).Select(s => $"{s.Priority}={s.Value}"))));

        // Writing JSON null at the same priority releases that slot. No priority is then active,
        // all 16 slots are empty, and Present_Value falls back to the relinquish default 0.
        Assert.True((await driver.WriteAsync(plc.Id, new TagWriteRequest("Valve", "AO:1", DataType.Real, Json("null"), 5), ct)).Success);
        var released = await driver.ReadDiagnosticsAsync(plc.Id, tag, ct);
        Assert.Null(released.ActivePriority);
        Assert.Equal(16, released.PriorityArray.Count(s => s.IsNull));
        Assert.Equal("0", released.Properties.Single(p => p.PropertyName == "Present_Value").Value);
    }

    [Fact]
    public async Task Host_polls_one_plc_of_each_kind_and_a_rest_write_lands_in_each()
    {
        await using var eip = new EtherNetIpListener(0);
        eip.Start();
        using var factory = new MiddlewareFactory();
        var admin = factory.CreateClient("admin", "Admin");
        var config = (await admin.GetFromJsonAsync<JsonNode>("/api/config/current"))!;
        var template = config["plcs"]![0]!;
        // One PLC of each kind, with its port, its driver settings and the address of its single
        // Run tag.
        var plcs = new (string Id, PlcType Type, int Port, string Settings, string Address)[]
        {
            ("mb", PlcType.ModbusTcp, factory.Modbus.Port, """{"UnitId":1}""", "C:7"),
            ("s7", PlcType.SiemensS7, 102, """{"Rack":0,"Slot":1,"CpuType":40}""", "DB9.DBX0.1"),
            ("ab", PlcType.AllenBradley, eip.Port, """{"PlcKind":"ControlLogix","Path":"1,0"}""", "Host.Run"),
            ("ads", PlcType.BeckhoffAds, 48898, """{"AmsPort":851}""", "MAIN.bHostRun"),
            ("bac", PlcType.BacnetIp, 47809, """{"DeviceInstance":1002}""", "BO:1")
        };
        var list = new JsonArray();
        foreach (var p in plcs)
        {
            // Each PLC is cloned from the first PLC in the current configuration, so only the
            // listed fields differ.
            var node = template.DeepClone();
            node["id"] = p.Id;
            // The type is written as its numeric enum value.
            node["type"] = (int)p.Type;
            node["connection"]!["port"] = p.Port;
            node["connection"]!["driverSettings"] = JsonNode.Parse(p.Settings);
            // The tag list is replaced by one copy of tag 2, renamed Run and moved to the PLC's
            // address.
            var tag = node["tags"]![2]!.DeepClone();
            tag["name"] = "Run";
            tag["address"] = p.Address;
            node["tags"] = new JsonArray(tag);
            list.Add(node);
        }

        config["plcs"] = list;
        Assert.True((await admin.PutAsJsonAsync("/api/config/current", config)).IsSuccessStatusCode);
        // Readiness reports how many PLCs are connected. Waiting for 5/5 makes sure every driver
        // is up before any command is sent.
        var polled = await MiddlewareFactory.WaitUntilAsync(async () =>
            (await admin.GetFromJsonAsync<JsonNode>("/api/health/ready"))!["checks"]!["PLCs"]!["message"]!.GetValue<string>() == "5/5 connected");
        Assert.True(polled);

        var operatorClient = factory.CreateClient("op", "Operator");
        var drivers = factory.Services.GetRequiredService<IPlcDriverFactory>();
        foreach (var p in plcs)
        {
            var response = await operatorClient.PostAsJsonAsync("/api/commands", new { plcId = p.Id, tagName = "Run", value = true });
            Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
            // Reads through the host's IPlcDriverFactory by PLC id until exactly one value comes
            // back Good and true.
            var landed = await MiddlewareFactory.WaitUntilAsync(async () =>
                (await drivers.GetDriver(p.Type).ReadAsync(p.Id, [new TagReadRequest("Run", p.Address, DataType.Bool)], CancellationToken.None))
                .Values is [{ Quality: Quality.Good, Value: true }]);
            Assert.True(landed, p.Id);
        }
    }

    // A value whose conversion waits until the test lets it go, which holds a write inside the driver's gate.
    public class HeldValue : DispatchProxy
    {
        /// <summary>
        /// Released each time the proxy is called, so the test knows the write has reached the
        /// value's conversion.
        /// </summary>
        public readonly SemaphoreSlim Entered = new(0);
        /// <summary>
        /// Set by the test to let the blocked conversion go on.
        /// </summary>
        public readonly ManualResetEventSlim Go = new();

        /// <summary>
        /// Every IConvertible call on the proxy lands here. After Go it throws, so the held write
        /// must end as a failure.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            Entered.Release();
            Go.Wait();
            throw new InvalidCastException();
        }
    }

    [Theory]
    [InlineData(PlcType.ModbusTcp, """{"UnitId":"1"}""", "C:3")]
    [InlineData(PlcType.BeckhoffAds, """{"AmsPort":"851"}""", "MAIN.bHeld")]
    [InlineData(PlcType.BacnetIp, """{"DeviceInstance":"1002"}""", "BV:1")]
    public async Task Disconnect_during_a_write_lets_it_and_the_write_waiting_behind_it_fail_cleanly(PlcType type, string settings, string address)
    {
        var ct = CancellationToken.None;
        await using var modbus = new ModbusTcpServer();
        modbus.Start();
        var driver = Driver(type);
        // Only Modbus uses the local server's port; the ADS and BACnet rows use 47809.
        var plc = Plc($"held-{type}", type, "127.0.0.1", type == PlcType.ModbusTcp ? modbus.Port : 47809, settings);
        await driver.ConnectAsync(plc, ct);
        // The proxy implements IConvertible and is cast back to HeldValue to reach its signals.
        var value = DispatchProxy.Create<IConvertible, HeldValue>();
        var hold = (HeldValue)(object)value;

        // Runs on a pool thread because the proxy blocks synchronously inside the write.
        var held = Task.Run(() => driver.WriteAsync(plc.Id, new TagWriteRequest("Held", address, DataType.Bool, value), ct));
        await hold.Entered.WaitAsync();
        // Queued behind the held write while that write is still blocked.
        var waiting = driver.WriteAsync(plc.Id, new TagWriteRequest("Next", address, DataType.Bool, Json("true")), ct);
        // Disconnects while one write is held and another waits; only then is the held conversion
        // let go.
        await driver.DisconnectAsync(plc.Id, ct);
        hold.Go.Set();

        Assert.False((await held).Success);
        // The 5-second limit turns a write left waiting forever after the disconnect into a test
        // failure.
        Assert.False((await waiting.WaitAsync(TimeSpan.FromSeconds(5))).Success);
    }

    [Fact]
    public async Task Modbus_write_to_a_silent_plc_times_out_and_its_late_reply_leaves_the_next_read_intact()
    {
        var ct = CancellationToken.None;
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The device answers the write only once the next request (a read) has come in, then the read.
        var device = Task.Run(async () =>
        {
            using var peer = await listener.AcceptTcpClientAsync();
            var stream = peer.GetStream();
            // The device reads the write request and then the read request before it answers
            // either.
            byte[] write = new byte[12], read = new byte[12];
            await stream.ReadExactlyAsync(write);
            await stream.ReadExactlyAsync(read);
            // The write's reply is sent only now, after the driver's write has timed out and the
            // read is already waiting.
            await stream.WriteAsync(write);
            // The read's reply reuses its transaction id (bytes 0 and 1) and unit id (byte 6) and
            // carries one register holding 42.
            await stream.WriteAsync(new byte[] { read[0], read[1], 0, 0, 0, 5, read[6], 3, 2, 0, 42 });
        });
        var driver = Driver(PlcType.ModbusTcp);
        var plc = Plc("late-mb", PlcType.ModbusTcp, "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, """{"UnitId":"1"}""");
        // 300 ms runs out while the device still holds the write reply back, so the write fails.
        plc.Connection.TimeoutMs = 300;
        await driver.ConnectAsync(plc, ct);

        var written = await driver.WriteAsync(plc.Id, new TagWriteRequest("W", "HR:5", DataType.Int16, Json("7")), ct)
            .WaitAsync(TimeSpan.FromSeconds(5));
        Assert.False(written.Success);
        // The read must get 42 with Good quality, so the late write reply is not taken as the
        // read's answer.
        var read = await driver.ReadAsync(plc.Id, [new TagReadRequest("R", "HR:9", DataType.Int16)], ct);
        Assert.Equal("R=42 Good", string.Join(' ', read.Values.Select(v => $"{v.TagName}={v.Value} {v.Quality}")));
        await device;
    }

    [Theory]
    [InlineData("MW10", DataType.Int16, "M 10 0 2")]
    [InlineData("MD4", DataType.Real, "M 4 0 4")]
    [InlineData("IW2", DataType.UInt16, "I 2 0 2")]
    [InlineData("ID6", DataType.Int32, "I 6 0 4")]
    [InlineData("QW0", DataType.Int16, "Q 0 0 2")]
    [InlineData("QD8", DataType.UInt32, "Q 8 0 4")]
    public void S7_merker_input_and_output_word_and_dword_addresses_parse(string address, DataType type, string expected)
    {
        // The second element of the tuple is not checked. The expected text is area, byte offset,
        // bit and length, where W gives 2 bytes and D gives 4, e.g. MD4 as Real gives M 4 0 4.
        var (area, _, offset, bit, length) = S7AddressParser.Parse(address, type);
        Assert.Equal(expected, $"{area} {offset} {bit} {length}");
    }

    [Fact]
    public async Task Siemens_disconnect_with_a_cancelled_token_still_forgets_the_plc()
    {
        var driver = Driver(PlcType.SiemensS7);
        var plc = Plc("s7-stop", PlcType.SiemensS7, "127.0.0.1", 102, """{"Rack":"0","Slot":"1","CpuType":"40"}""");
        await driver.ConnectAsync(plc, CancellationToken.None);
        // Disconnecting with an already cancelled token must still drop the PLC, which shows as
        // LastConnectedUtc reading DateTime.MinValue.
        await driver.DisconnectAsync(plc.Id, new CancellationToken(canceled: true));
        Assert.Equal(DateTime.MinValue, (await driver.GetConnectionStatusAsync(plc.Id, CancellationToken.None)).LastConnectedUtc);
    }
}
