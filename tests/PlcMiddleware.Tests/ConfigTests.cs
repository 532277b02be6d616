/*
 * Tests the configuration API: the current configuration is read as JSON, changed and put back,
 * validated, and traced in the history. The tests then check that polling picks up the new
 * settings through the live telemetry snapshot store. The two tests that use the class fixture
 * share one factory, so what one applies is seen by the other. The remaining tests build their own
 * factory because they change startup settings or the database.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PlcMiddleware.Api.Telemetry;
using PlcMiddleware.Data;

namespace PlcMiddleware.Tests;

public class ConfigTests : IClassFixture<MiddlewareFactory>
{
    private readonly MiddlewareFactory _factory;

    public ConfigTests(MiddlewareFactory factory)
    {
        _factory = factory;
    }

    [Fact]
    public async Task Applied_configuration_is_recorded_and_polled()
    {
        var admin = _factory.CreateClient("ana", "Admin");
        var config = await admin.GetFromJsonAsync<JsonNode>("/api/config/current");
        // Moves tag 0, Temperature, to input register 5 and puts 4321 there. A poll of the new
        // address can then be told apart from the old one.
        config!["configVersion"] = "2.0.0";
        config["plcs"]![0]!["tags"]![0]!["address"] = "IR:5";
        _factory.Modbus.InputRegisters[5] = 4321;

        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync("/api/config/current", config)).StatusCode);

        var current = await admin.GetFromJsonAsync<JsonElement>("/api/config/current");
        Assert.Equal("2.0.0", current.GetProperty("configVersion").GetString());
        var history = await admin.GetFromJsonAsync<JsonElement>("/api/config/history");
        // Single holds only because the other test on this shared fixture is refused and writes no
        // history.
        Assert.Equal("ana", Assert.Single(history.EnumerateArray()).GetProperty("appliedBy").GetString());
        var snapshots = _factory.Services.GetRequiredService<ILiveTelemetrySnapshotStore>();
        // Polling runs in the background, so the snapshot store is checked repeatedly until
        // Temperature carries 4321.
        Assert.True(await MiddlewareFactory.WaitUntilAsync(() => Task.FromResult(
            snapshots.GetValues("modbus-1").Any(v => v.TagName == "Temperature" && Convert.ToInt32(v.Value) == 4321))));
    }

    [Fact]
    public async Task Configuration_applied_after_one_with_nothing_to_poll_is_polled()
    {
        using var factory = new MiddlewareFactory();
        // All four tags of the default PLC are put in a group named none, so the configuration the
        // host starts with has nothing to poll.
        for (var i = 0; i < 4; i++)
        {
            factory.Settings[$"Middleware:Plcs:0:Tags:{i}:PollGroupId"] = "none";
        }

        var admin = factory.CreateClient("ana", "Admin");
        var config = await admin.GetFromJsonAsync<JsonNode>("/api/config/current");
        // The applied configuration moves every tag into the fast group. Input register 0, which
        // Temperature reads, gets 2468 so the new polling can be seen.
        foreach (var tag in config!["plcs"]![0]!["tags"]!.AsArray())
        {
            tag!["pollGroupId"] = "fast";
        }

        factory.Modbus.InputRegisters[0] = 2468;
        // Lets the worker get through the snapshot that has nothing to poll first.
        await Task.Delay(500);
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync("/api/config/current", config)).StatusCode);

        var snapshots = factory.Services.GetRequiredService<ILiveTelemetrySnapshotStore>();
        Assert.True(await MiddlewareFactory.WaitUntilAsync(() => Task.FromResult(
            snapshots.GetValues("modbus-1").Any(v => v.TagName == "Temperature" && Convert.ToInt32(v.Value) == 2468))));
    }

    [Fact]
    public async Task Invalid_configuration_is_refused_with_the_errors_and_not_written()
    {
        var admin = _factory.CreateClient("ana", "Admin");
        var config = await admin.GetFromJsonAsync<JsonNode>("/api/config/current");
        // configVersion is set to bad so its absence from history and from the current
        // configuration can be checked. The broken address on tag 1 is what produces an error
        // naming SpeedCommand.
        config!["configVersion"] = "bad";
        config["plcs"]![0]!["tags"]![1]!["address"] = "XX:zz";

        // An Engineer can call validate, which reports the errors without applying anything.
        var validated = await (await _factory.CreateClient("eng", "Engineer").PostAsJsonAsync("/api/config/validate", config))
            .Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(validated.GetProperty("isValid").GetBoolean());
        Assert.Contains("SpeedCommand", validated.GetProperty("errors")[0].GetString());

        // Applying the same configuration is refused with 400, and the body names the faulty tag.
        var refused = await admin.PutAsJsonAsync("/api/config/current", config);
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("SpeedCommand", await refused.Content.ReadAsStringAsync());
        // Neither the history nor the current configuration may show the refused version.
        var history = await admin.GetFromJsonAsync<JsonElement>("/api/config/history");
        Assert.DoesNotContain(history.EnumerateArray(), h => h.GetProperty("configVersion").GetString() == "bad");
        Assert.NotEqual("bad", (await admin.GetFromJsonAsync<JsonElement>("/api/config/current")).GetProperty("configVersion").GetString());
    }

    [Fact]
    public async Task Failed_save_answers_500_without_the_exception_details()
    {
        using var factory = new MiddlewareFactory();
        var admin = factory.CreateClient("ana", "Admin");
        using (var scope = factory.Services.CreateScope())
        {
            // A SQLite trigger aborts every insert into config_history with a message, so saving a
            // configuration fails inside the database.
            await scope.ServiceProvider.GetRequiredService<MiddlewareDbContext>().Database.ExecuteSqlRawAsync(
                "CREATE TRIGGER refuse BEFORE INSERT ON config_history BEGIN SELECT RAISE(ABORT, 'disk full'); END");
        }

        var config = await admin.GetFromJsonAsync<JsonNode>("/api/config/current");
        var failed = await admin.PutAsJsonAsync("/api/config/current", config);

        // The failure surfaces as 500, and the body carries neither the trigger's message nor a
        // stack trace.
        Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
        var body = await failed.Content.ReadAsStringAsync();
        Assert.DoesNotContain("disk full", body);
        Assert.DoesNotContain("stackTrace", body);
    }
}
