/*
 * Tracks whether Allen-Bradley controllers are reachable and reads or writes single tags through
 * libplctag. ConnectAsync only probes the TCP port with a short-lived socket and stores a
 * ConnectionState per PLC id; no socket is kept open. ReadAsync and WriteAsync look that state up,
 * then ReadSingleAsync or WriteSingleAsync map the core data type to a libplctag tag class.
 * CreateTag builds a fresh tag from the stored address, timeout and settings for every single
 * operation, and the tag is disposed afterwards. ConnectAsync must succeed before reads or writes,
 * which otherwise return a not-connected result.
 */
using libplctag;
using libplctag.DataTypes;
using libplctag.DataTypes.Simple;
using Microsoft.Extensions.Logging;
using PlcMiddleware.Core.Enums;
using PlcMiddleware.Core.Interfaces.Drivers;
using PlcMiddleware.Core.Models.Configuration;
using PlcMiddleware.Core.Models.Telemetry;
using PlcMiddleware.Drivers.Common;
using System.Collections.Concurrent;
using System.Net.Sockets;
using CoreDataType = PlcMiddleware.Core.Enums.DataType;
using CorePlcType = PlcMiddleware.Core.Enums.PlcType;

namespace PlcMiddleware.Drivers.AllenBradley;

/// <summary>
/// Driver de Allen-Bradley / Rockwell sobre EtherNet/IP.
/// Implementado sobre libplctag.NET.
/// </summary>
public sealed class AllenBradleyEtherNetIpDriver : IPlcDriver
{
    private readonly ILogger<AllenBradleyEtherNetIpDriver> _logger;
    /// <summary>
    /// One entry per PLC id: ConnectAsync replaces it, DisconnectAsync removes it, and reads and
    /// writes change its status fields in place.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConnectionState> _connections = new();

    public AllenBradleyEtherNetIpDriver(ILogger<AllenBradleyEtherNetIpDriver> logger)
    {
        _logger = logger;
    }

    public CorePlcType PlcType => CorePlcType.AllenBradley;

    public async Task ConnectAsync(PlcConfiguration plc, CancellationToken ct)
    {
        var ip = plc.Connection.IpAddress;
        // Zero or negative values fall back to the EtherNet/IP port 44818 and a 5000 ms timeout.
        var port = plc.Connection.Port > 0 ? plc.Connection.Port : 44818;
        var timeoutMs = plc.Connection.TimeoutMs > 0 ? plc.Connection.TimeoutMs : 5000;
        var settings = AllenBradleyDriverSettings.Parse(plc.Connection.DriverSettings);
        // The kind is checked before the try block, so an unknown kind throws without probing and
        // without creating or replacing any entry in _connections.
        if (!TryParsePlcKind(settings.PlcKind, out _))
            throw new ArgumentException($"Allen-Bradley PlcKind no soportado: {settings.PlcKind}");

        _logger.LogInformation(
            "Conectando a PLC Allen-Bradley {PlcId} en {Ip}:{Port} (Path={Path}, PlcKind={PlcKind})",
            plc.Id,
            ip,
            port,
            settings.Path,
            settings.PlcKind);

        try
        {
            // The client is disposed at the end of the block, so this only proves that the
            // endpoint accepts TCP; the port is not passed on to the tags later.
            using var client = new TcpClient();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source cancels on either the caller's token or the timeout; for example,
            // TimeoutMs 0 gives the connect a 5000 ms limit.
            cts.CancelAfter(timeoutMs);

            await client.ConnectAsync(ip, port, cts.Token);

            var state = new ConnectionState
            {
                IpAddress = ip,
                Port = port,
                TimeoutMs = timeoutMs,
                Settings = settings,
                LastConnectedUtc = DateTime.UtcNow,
                LastDisconnectedUtc = null,
                LastError = null,
                IsConnected = true
            };

            // Reconnecting overwrites any earlier state, which clears a previous LastError and
            // LastDisconnectedUtc.
            _connections.AddOrUpdate(plc.Id, state, (_, _) => state);
            _logger.LogInformation("PLC Allen-Bradley {PlcId} alcanzable en {Ip}:{Port}", plc.Id, ip, port);
        }
        catch (Exception ex)
        {
            // A failed probe still records a disconnected entry with the error so that status
            // queries can report it, then rethrows; LastConnectedUtc is reset to DateTime.MinValue
            // rather than kept from an earlier success.
            var state = new ConnectionState
            {
                IpAddress = ip,
                Port = port,
                TimeoutMs = timeoutMs,
                Settings = settings,
                LastConnectedUtc = DateTime.MinValue,
                LastDisconnectedUtc = DateTime.UtcNow,
                LastError = ex.Message,
                IsConnected = false
            };

            _connections.AddOrUpdate(plc.Id, state, (_, _) => state);
            _logger.LogError(ex, "Error conectando a PLC Allen-Bradley {PlcId} en {Ip}:{Port}", plc.Id, ip, port);
            throw;
        }
    }

    public Task DisconnectAsync(string plcId, CancellationToken ct)
    {
        // Because the entry is removed, later status queries fall to the generic "No conectado"
        // result instead of reporting this disconnect time.
        if (_connections.TryRemove(plcId, out var state))
        {
            state.IsConnected = false;
            state.LastDisconnectedUtc = DateTime.UtcNow;
            _logger.LogInformation("PLC Allen-Bradley {PlcId} desconectado", plcId);
        }

        return Task.CompletedTask;
    }

    public async Task<TagReadResult> ReadAsync(
        string plcId,
        IReadOnlyList<TagReadRequest> tags,
        CancellationToken ct)
    {
        var readTime = DateTime.UtcNow;

        // Only a missing or disconnected entry fails the whole batch, and this check does not
        // contact the PLC.
        if (!_connections.TryGetValue(plcId, out var state) || !state.IsConnected)
        {
            return new TagReadResult(
                PlcId: plcId,
                Values: [],
                ReadTimestamp: readTime,
                Success: false,
                ErrorMessage: "PLC Allen-Bradley no conectado");
        }

        // Tags are read one after another in request order, each through its own tag object, so
        // the values keep the order of the request.
        var values = new List<TagValue>(tags.Count);

        foreach (var tag in tags)
        {
            try
            {
                var value = await ReadSingleAsync(state, tag, ct);
                values.Add(new TagValue(tag.TagName, value, Quality.Good, readTime));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                state.LastError = ex.Message;
                _logger.LogWarning(ex, "Error leyendo tag Allen-Bradley {TagName} de PLC {PlcId}", tag.TagName, plcId);
                // A failed tag gets Bad quality and a type default while the batch goes on, so
                // Success stays true even if every tag fails.
                values.Add(new TagValue(tag.TagName, GetDefaultValue(tag.DataType), Quality.Bad, readTime));
            }
        }

        return new TagReadResult(
            PlcId: plcId,
            Values: values,
            ReadTimestamp: readTime,
            Success: true,
            ErrorMessage: null);
    }

    public async Task<DriverWriteResult> WriteAsync(
        string plcId,
        TagWriteRequest request,
        CancellationToken ct)
    {
        if (!_connections.TryGetValue(plcId, out var state) || !state.IsConnected)
        {
            return new DriverWriteResult(
                Success: false,
                FailureCode: "NOT_CONNECTED",
                FailureReason: "PLC Allen-Bradley no conectado",
                WriteTimestamp: DateTime.UtcNow);
        }

        // Unlike reads, every exception here, cancellation included, becomes a WRITE_FAILED result
        // instead of being thrown.
        try
        {
            await WriteSingleAsync(state, request, ct);
            return new DriverWriteResult(Success: true, FailureCode: null, FailureReason: null, WriteTimestamp: DateTime.UtcNow);
        }
        catch (Exception ex)
        {
            state.LastError = ex.Message;
            _logger.LogError(ex, "Error escribiendo tag Allen-Bradley {TagName} de PLC {PlcId}", request.TagName, plcId);
            return new DriverWriteResult(
                Success: false,
                FailureCode: "WRITE_FAILED",
                FailureReason: ex.Message,
                WriteTimestamp: DateTime.UtcNow);
        }
    }

    public bool IsConnected(string plcId)
        => _connections.TryGetValue(plcId, out var s) && s.IsConnected;

    public Task<ConnectionStatus> GetConnectionStatusAsync(string plcId, CancellationToken ct)
    {
        if (_connections.TryGetValue(plcId, out var state))
        {
            return Task.FromResult(new ConnectionStatus(
                PlcId: plcId,
                IsConnected: state.IsConnected,
                LastConnectedUtc: state.LastConnectedUtc,
                LastDisconnectedUtc: state.LastDisconnectedUtc,
                LastError: state.LastError));
        }

        return Task.FromResult(new ConnectionStatus(
            PlcId: plcId,
            IsConnected: false,
            LastConnectedUtc: DateTime.MinValue,
            LastDisconnectedUtc: null,
            LastError: "No conectado"));
    }

    private static async Task<object> ReadSingleAsync(
        ConnectionState state,
        TagReadRequest request,
        CancellationToken ct)
    {
        // Unsigned types are carried in the signed tag of the same width and reinterpreted bit for
        // bit: a raw INT of -1 reads as UInt16 65535, and a DINT of -1 reads as UInt32 4294967295.
        return request.DataType switch
        {
            CoreDataType.Bool => await ReadTagAsync<TagBool, bool>(state, request.Address, ct),
            CoreDataType.Int16 => await ReadTagAsync<TagInt, short>(state, request.Address, ct),
            CoreDataType.UInt16 => unchecked((ushort)await ReadTagAsync<TagInt, short>(state, request.Address, ct)),
            CoreDataType.Int32 => await ReadTagAsync<TagDint, int>(state, request.Address, ct),
            CoreDataType.UInt32 => unchecked((uint)await ReadTagAsync<TagDint, int>(state, request.Address, ct)),
            CoreDataType.Real => await ReadTagAsync<TagReal, float>(state, request.Address, ct),
            CoreDataType.Double => await ReadTagAsync<TagLreal, double>(state, request.Address, ct),
            CoreDataType.String => throw new NotSupportedException("Allen-Bradley String no esta soportado todavia"),
            _ => throw new NotSupportedException($"DataType no soportado: {request.DataType}")
        };
    }

    private static async Task WriteSingleAsync(
        ConnectionState state,
        TagWriteRequest request,
        CancellationToken ct)
    {
        // The value is normalized before conversion, and the Convert calls throw on input they
        // cannot convert or that is out of range; for example, UInt16 70000 raises
        // OverflowException, which WriteAsync reports as WRITE_FAILED.
        var value = JsonValueNormalizer.Normalize(request.Value);
        switch (request.DataType)
        {
            case CoreDataType.Bool:
                await WriteTagAsync<TagBool, bool>(state, request.Address, Convert.ToBoolean(value), ct);
                break;
            case CoreDataType.Int16:
                await WriteTagAsync<TagInt, short>(state, request.Address, Convert.ToInt16(value), ct);
                break;
            case CoreDataType.UInt16:
                // Convert checks the range first and the value is then reinterpreted, so 65535 is
                // written as INT -1, which the read path turns back into 65535.
                await WriteTagAsync<TagInt, short>(state, request.Address, unchecked((short)Convert.ToUInt16(value)), ct);
                break;
            case CoreDataType.Int32:
                await WriteTagAsync<TagDint, int>(state, request.Address, Convert.ToInt32(value), ct);
                break;
            case CoreDataType.UInt32:
                await WriteTagAsync<TagDint, int>(state, request.Address, unchecked((int)Convert.ToUInt32(value)), ct);
                break;
            case CoreDataType.Real:
                await WriteTagAsync<TagReal, float>(state, request.Address, Convert.ToSingle(value), ct);
                break;
            case CoreDataType.Double:
                await WriteTagAsync<TagLreal, double>(state, request.Address, Convert.ToDouble(value), ct);
                break;
            case CoreDataType.String:
                throw new NotSupportedException("Allen-Bradley String no esta soportado todavia");
            default:
                throw new NotSupportedException($"DataType no soportado: {request.DataType}");
        }
    }

    private static async Task<TValue> ReadTagAsync<TTag, TValue>(
        ConnectionState state,
        string tagName,
        CancellationToken ct)
        where TTag : ITag, IDisposable, new()
    {
        using var tag = CreateTag<TTag, TValue>(state, tagName);
        // The tag lives only for this call, and the result is cast to TValue, so each TValue must
        // be the value type of the TTag it is paired with above.
        return (TValue)await tag.ReadAsync(ct);
    }

    private static async Task WriteTagAsync<TTag, TValue>(
        ConnectionState state,
        string tagName,
        TValue value,
        CancellationToken ct)
        where TTag : ITag, IDisposable, new()
    {
        using var tag = CreateTag<TTag, TValue>(state, tagName);
        // The value goes onto a fresh tag and is sent by WriteAsync; nothing is cached between
        // writes.
        tag.Value = value;
        await tag.WriteAsync(ct);
    }

    private static TTag CreateTag<TTag, TValue>(ConnectionState state, string tagName)
        where TTag : ITag, IDisposable, new()
    {
        // State keeps only the raw string, so the kind is parsed again for every tag, even though
        // ConnectAsync has already run the same check.
        if (!TryParsePlcKind(state.Settings.PlcKind, out var plcType))
            throw new ArgumentException($"Allen-Bradley PlcKind no soportado: {state.Settings.PlcKind}");

        var tag = new TTag
        {
            Name = tagName.Trim(),
            Gateway = state.IpAddress,
            PlcType = plcType,
            Protocol = Protocol.ab_eip,
            Timeout = TimeSpan.FromMilliseconds(state.TimeoutMs),
            UseConnectedMessaging = state.Settings.UseConnectedMessaging,
            AllowPacking = state.Settings.AllowPacking
        };

        // Micro800 tags are created without a path; for other kinds a blank Path leaves the tag
        // path unset, and otherwise the path is sent trimmed, e.g. the default "1,0".
        if (plcType != libplctag.PlcType.Micro800 && !string.IsNullOrWhiteSpace(state.Settings.Path))
        {
            tag.Path = state.Settings.Path.Trim();
        }

        return tag;
    }

    private static bool TryParsePlcKind(string? raw, out libplctag.PlcType plcType)
    {
        // Hyphens and spaces are removed and case is ignored, so "Control-Logix" or "micro 800"
        // match ControlLogix and Micro800; a null kind becomes empty and fails to parse.
        var normalized = (raw ?? string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty);
        return Enum.TryParse<libplctag.PlcType>(normalized, ignoreCase: true, out plcType);
    }

    /// <summary>
    /// This is the placeholder for Bad readings; every numeric type gets a boxed int 0, so a failed
    /// Real or Double value is an int rather than a float or double.
    /// </summary>
    private static object GetDefaultValue(CoreDataType dt) => dt switch
    {
        CoreDataType.Bool => false,
        CoreDataType.String => string.Empty,
        _ => 0
    };

    /// <summary>
    /// The connection parameters are fixed at connect time, while the four mutable fields carry the
    /// status that GetConnectionStatusAsync reports.
    /// </summary>
    private sealed class ConnectionState
    {
        public required string IpAddress { get; init; }
        public required int Port { get; init; }
        public required int TimeoutMs { get; init; }
        public required AllenBradleyDriverSettings Settings { get; init; }
        public DateTime LastConnectedUtc { get; set; }
        public DateTime? LastDisconnectedUtc { get; set; }
        public string? LastError { get; set; }
        public bool IsConnected { get; set; }
    }
}
