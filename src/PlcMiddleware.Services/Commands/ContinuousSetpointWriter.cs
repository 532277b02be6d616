/*
 * Pushes buffered continuous setpoints to the PLCs on each call. It opens a fresh database scope,
 * reads every row still within its TTL whose control lease is unrevoked and unexpired, and writes
 * each one through the driver for its PLC type. A per-tag timestamp kept in this instance
 * throttles writes across calls. The rows come from CommandPipeline.SetSetpointAsync, which keeps
 * one per PLC and tag.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PlcMiddleware.Configuration.Services;
using PlcMiddleware.Core.Interfaces.Commands;
using PlcMiddleware.Core.Interfaces.Drivers;
using PlcMiddleware.Core.Models.Telemetry;
using PlcMiddleware.Data;

namespace PlcMiddleware.Services.Commands;

public class ContinuousSetpointWriter : IContinuousSetpointWriter
{
    private readonly ILogger<ContinuousSetpointWriter> _logger;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IPlcConfigurationManager _configManager;
    private readonly IPlcDriverFactory _driverFactory;
    /// <summary>
    /// Holds the last write time per PLC and tag for this instance's lifetime; entries are never
    /// removed.
    /// </summary>
    private readonly Dictionary<(string PlcId, string TagName), DateTime> _lastWriteUtc = new();

    public ContinuousSetpointWriter(
        ILogger<ContinuousSetpointWriter> logger,
        IServiceScopeFactory scopeFactory,
        IPlcConfigurationManager configManager,
        IPlcDriverFactory driverFactory)
    {
        _logger = logger;
        _scopeFactory = scopeFactory;
        _configManager = configManager;
        _driverFactory = driverFactory;
    }

    /// <summary>
    /// Writes each buffered setpoint that has not expired and whose lease is active, at most
    /// MaxUpdateRateHz times a second per tag; a tag without a rate is written once.
    /// </summary>
    public async Task WriteSetpointsAsync(CancellationToken ct)
    {
        // A new scope per call gives a DbContext that lives only for this pass.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MiddlewareDbContext>();
        var now = DateTime.UtcNow;
        // The lease condition runs as a database subquery; rows that fail it are skipped, not
        // deleted.
        var setpoints = await db.SetpointBuffer
            .Where(s => s.ExpiresAtUtc > now &&
                db.ControlLeases.Any(l => l.LeaseId == s.LeaseId && !l.IsRevoked && l.ExpiresAtUtc > now))
            .ToListAsync(ct);

        foreach (var setpoint in setpoints)
        {
            var key = (setpoint.PlcId, setpoint.TagName);
            var plc = await _configManager.GetPlcConfigurationAsync(setpoint.PlcId, ct);
            var tag = await _configManager.GetTagConfigurationAsync(setpoint.PlcId, setpoint.TagName, ct);
            // A write is skipped while the time since the last write multiplied by the rate is
            // below 1. At 5 Hz, 0.1 s gives 0.5 and is skipped, while 0.25 s gives 1.25 and is
            // written. A null rate counts as 0, so after the first write the product stays 0 and
            // the tag is not written again.
            if (plc is null || tag is null ||
                (_lastWriteUtc.TryGetValue(key, out var last) && (now - last).TotalSeconds * tag.WritePolicy.MaxUpdateRateHz.GetValueOrDefault() < 1))
            {
                continue;
            }

            // The time is recorded before the write, using the pass's start time, so a failed
            // write still waits out the interval.
            _lastWriteUtc[key] = now;
            var result = await _driverFactory.GetDriver(plc.Type).WriteAsync(plc.Id, new TagWriteRequest(
                tag.Name, tag.Address, tag.DataType, JsonSerializer.Deserialize<JsonElement>(setpoint.ValueJson),
                tag.WritePolicy.BacnetPriority), ct);
            // A failure is only logged. The row stays and is retried on a later pass.
            if (!result.Success)
            {
                _logger.LogWarning("Error escribiendo setpoint {PlcId}/{TagName}: {Reason}",
                    plc.Id, tag.Name, result.FailureReason);
            }
        }
    }
}
