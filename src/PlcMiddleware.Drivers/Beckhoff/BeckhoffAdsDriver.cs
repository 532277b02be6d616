/*
 * Connects to Beckhoff PLCs over ADS and reads and writes their tags by symbol name, keeping one
 * connection per PLC id. ConnectAsync opens and verifies an AdsClient, and only then swaps it in
 * for any earlier connection with the same id. ReadAsync and WriteAsync take that connection's
 * one-slot semaphore, so calls on one client run one at a time. Both return failures as result
 * objects or Bad values rather than throwing, while ConnectAsync rethrows.
 */
using PlcMiddleware.Core.Enums;
using PlcMiddleware.Core.Interfaces.Drivers;
using PlcMiddleware.Core.Models.Configuration;
using PlcMiddleware.Core.Models.Telemetry;
using PlcMiddleware.Drivers.Common;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using TwinCAT;
using TwinCAT.Ads;

namespace PlcMiddleware.Drivers.Beckhoff;

/// <summary>
/// Driver para PLC Beckhoff usando ADS (Automation Device Specification).
/// Requiere route hacia la maquina AMS Net ID del PLC y un puerto ADS activo.
/// </summary>
public sealed class BeckhoffAdsDriver : IPlcDriver
{
    private readonly ILogger<BeckhoffAdsDriver> _logger;
    /// <summary>
    /// Keyed by PLC id. ConnectAsync and DisconnectAsync both take an entry out of the map before
    /// disposing its client.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConnectionState> _connections = new();

    public BeckhoffAdsDriver(ILogger<BeckhoffAdsDriver> logger)
    {
        _logger = logger;
    }

    public PlcType PlcType => PlcType.BeckhoffAds;

    public async Task ConnectAsync(PlcConfiguration plc, CancellationToken ct)
    {
        // A zero or negative TimeoutMs falls back to 5000 ms. For example, TimeoutMs = 0 gives a
        // client Timeout of 5000, while 2000 is used as is.
        var timeoutMs = plc.Connection.TimeoutMs > 0 ? plc.Connection.TimeoutMs : 5000;
        var settings = BeckhoffAdsDriverSettings.Parse(plc.Connection.DriverSettings);
        var amsPort = settings.AmsPort;

        if (amsPort is < 1 or > 65535)
        {
            throw new ArgumentException("Beckhoff ADS AmsPort debe estar entre 1 y 65535");
        }

        var client = new AdsClient
        {
            Timeout = timeoutMs
        };

        _logger.LogInformation(
            "Conectando a PLC Beckhoff ADS {PlcId} (TargetAmsNetId={TargetAmsNetId}, AmsPort={AmsPort})",
            plc.Id,
            string.IsNullOrWhiteSpace(settings.TargetAmsNetId) ? "local" : settings.TargetAmsNetId,
            settings.AmsPort);

        try
        {
            // An empty or whitespace target id uses the port-only overload, which goes through the
            // local AMS router. Otherwise the id is trimmed before being parsed.
            if (string.IsNullOrWhiteSpace(settings.TargetAmsNetId))
            {
                await client.ConnectAsync(settings.AmsPort, ct);
            }
            else
            {
                await client.ConnectAsync(new AmsNetId(settings.TargetAmsNetId.Trim()), settings.AmsPort, ct);
            }

            // Reading the ADS state forces a round trip, so an unreachable target or a closed port
            // fails here, before anything is stored.
            await client.ReadStateAsync(ct);

            // The old entry is replaced only after the new client has answered, so a failed
            // reconnect leaves the previous connection in place.
            if (_connections.TryRemove(plc.Id, out var existing))
            {
                existing.Dispose();
            }

            // Each connection gets a fresh one-slot gate, so calls are serialised per PLC and
            // different PLCs do not wait on each other.
            _connections[plc.Id] = new ConnectionState
            {
                Client = client,
                Settings = settings,
                Gate = new SemaphoreSlim(1, 1),
                LastConnectedUtc = DateTime.UtcNow
            };

            _logger.LogInformation("PLC Beckhoff ADS {PlcId} conectado", plc.Id);
        }
        catch (Exception ex)
        {
            // The new client was never stored, so it is disposed here and the exception is
            // rethrown to the caller.
            client.Dispose();
            _logger.LogError(ex, "Error conectando a PLC Beckhoff ADS {PlcId}", plc.Id);
            throw;
        }
    }

    public Task DisconnectAsync(string plcId, CancellationToken ct)
    {
        if (_connections.TryRemove(plcId, out var state))
        {
            state.LastDisconnectedUtc = DateTime.UtcNow;
            state.Dispose();
            _logger.LogInformation("PLC Beckhoff ADS {PlcId} desconectado", plcId);
        }

        return Task.CompletedTask;
    }

    public async Task<TagReadResult> ReadAsync(string plcId, IReadOnlyList<TagReadRequest> tags, CancellationToken ct)
    {
        // One timestamp is taken before waiting on the gate and is shared by every value and by
        // the result.
        var readTime = DateTime.UtcNow;

        // A missing entry and an entry whose client has dropped both return a failed result with
        // no values.
        if (!_connections.TryGetValue(plcId, out var state) || !state.IsConnected)
        {
            return new TagReadResult(plcId, Array.Empty<TagValue>(), readTime, false, "PLC Beckhoff ADS no conectado");
        }

        var values = new List<TagValue>(tags.Count);

        // The wait happens outside the try, so a cancellation while waiting throws without
        // releasing a slot that was never taken.
        await state.Gate.WaitAsync(ct);
        try
        {
            foreach (var tag in tags)
            {
                try
                {
                    var value = ReadSingle(state.Client, tag);
                    values.Add(new TagValue(tag.TagName, value, Quality.Good, readTime));
                }
                catch (Exception ex)
                {
                    // A failing tag does not abort the batch. It records LastError and adds a Bad
                    // value, so every requested tag gets exactly one entry, in request order.
                    state.LastError = ex.Message;
                    _logger.LogWarning(ex, "Error leyendo tag Beckhoff ADS {TagName} de PLC {PlcId}", tag.TagName, plcId);
                    values.Add(new TagValue(tag.TagName, GetDefaultValue(tag.DataType), Quality.Bad, readTime));
                }
            }
        }
        finally
        {
            state.Gate.Release();
        }

        // The result reports success even when every tag came back Bad, so callers must check each
        // value's quality.
        return new TagReadResult(plcId, values, readTime, true);
    }

    public async Task<DriverWriteResult> WriteAsync(string plcId, TagWriteRequest request, CancellationToken ct)
    {
        if (!_connections.TryGetValue(plcId, out var state) || !state.IsConnected)
        {
            return new DriverWriteResult(
                false,
                "NOT_CONNECTED",
                "PLC Beckhoff ADS no conectado",
                DateTime.UtcNow);
        }

        await state.Gate.WaitAsync(ct);
        try
        {
            WriteSingle(state.Client, request);
            return new DriverWriteResult(true, null, null, DateTime.UtcNow);
        }
        catch (Exception ex)
        {
            // Any failure, including an unconvertible value or an unsupported type, becomes
            // WRITE_FAILED with the exception message.
            state.LastError = ex.Message;
            _logger.LogError(ex, "Error escribiendo tag Beckhoff ADS {TagName} de PLC {PlcId}", request.TagName, plcId);
            return new DriverWriteResult(
                false,
                "WRITE_FAILED",
                ex.Message,
                DateTime.UtcNow);
        }
        finally
        {
            state.Gate.Release();
        }
    }

    public bool IsConnected(string plcId)
    {
        return _connections.TryGetValue(plcId, out var state) && state.IsConnected;
    }

    public Task<ConnectionStatus> GetConnectionStatusAsync(string plcId, CancellationToken ct)
    {
        if (_connections.TryGetValue(plcId, out var state))
        {
            return Task.FromResult(new ConnectionStatus(
                plcId,
                state.IsConnected,
                state.LastConnectedUtc,
                state.LastDisconnectedUtc,
                state.LastError));
        }

        // Ids with no entry, including ones removed by DisconnectAsync, report DateTime.MinValue
        // as the last connect time.
        return Task.FromResult(new ConnectionStatus(plcId, false, DateTime.MinValue, null, "No conectado"));
    }

    private static object ReadSingle(AdsClient client, TagReadRequest request)
    {
        // A handle is created and deleted for each single access, so nothing is cached between
        // calls.
        var handle = client.CreateVariableHandle(request.Address.Trim());
        try
        {
            // The generic type decides how many bytes are read, so DataType must match the PLC
            // variable. String throws and becomes a Bad value.
            return request.DataType switch
            {
                DataType.Bool => client.ReadAny<bool>(handle),
                DataType.Int16 => client.ReadAny<short>(handle),
                DataType.UInt16 => client.ReadAny<ushort>(handle),
                DataType.Int32 => client.ReadAny<int>(handle),
                DataType.UInt32 => client.ReadAny<uint>(handle),
                DataType.Real => client.ReadAny<float>(handle),
                DataType.Double => client.ReadAny<double>(handle),
                DataType.String => throw new NotSupportedException("Beckhoff ADS String no esta soportado todavia"),
                _ => throw new NotSupportedException($"DataType no soportado: {request.DataType}")
            };
        }
        finally
        {
            // This runs even when the read throws, so a failed read leaves no handle open on the
            // PLC.
            client.DeleteVariableHandle(handle);
        }
    }

    private static void WriteSingle(AdsClient client, TagWriteRequest request)
    {
        var handle = client.CreateVariableHandle(request.Address.Trim());
        try
        {
            // The value is normalised and then converted to the exact CLR type. Out-of-range input
            // throws; for example, 70000 for Int16 raises OverflowException, which WriteAsync
            // reports as WRITE_FAILED.
            var normalized = JsonValueNormalizer.Normalize(request.Value);
            object value = request.DataType switch
            {
                DataType.Bool => Convert.ToBoolean(normalized),
                DataType.Int16 => Convert.ToInt16(normalized),
                DataType.UInt16 => Convert.ToUInt16(normalized),
                DataType.Int32 => Convert.ToInt32(normalized),
                DataType.UInt32 => Convert.ToUInt32(normalized),
                DataType.Real => Convert.ToSingle(normalized),
                DataType.Double => Convert.ToDouble(normalized),
                DataType.String => throw new NotSupportedException("Beckhoff ADS String no esta soportado todavia"),
                _ => throw new NotSupportedException($"DataType no soportado: {request.DataType}")
            };

            client.WriteAny(handle, value);
        }
        finally
        {
            client.DeleteVariableHandle(handle);
        }
    }

    private static object GetDefaultValue(DataType dataType)
    {
        // This is the placeholder for Bad reads: false for Bool, an empty string for String, and
        // boxed int 0 for every other type.
        return dataType switch
        {
            DataType.Bool => false,
            DataType.String => string.Empty,
            _ => 0
        };
    }

    private sealed class ConnectionState : IDisposable
    {
        public required AdsClient Client { get; init; }
        public required BeckhoffAdsDriverSettings Settings { get; init; }
        public required SemaphoreSlim Gate { get; init; }
        public DateTime LastConnectedUtc { get; set; }
        public DateTime? LastDisconnectedUtc { get; set; }
        public string? LastError { get; set; }
        /// <summary>
        /// The status is read live from the client, so a connection that drops after connecting
        /// reports false without the driver being told.
        /// </summary>
        public bool IsConnected => Client.IsConnected;

        public void Dispose()
        {
            // The gate is not disposed: a read or write still holding or awaiting it must be able to
            // release it, and then fails on the disposed client.
            Client.Dispose();
        }
    }
}
