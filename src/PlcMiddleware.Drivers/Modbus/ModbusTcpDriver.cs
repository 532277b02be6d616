/*
 * Talks Modbus TCP to PLCs, keeping one socket per PLC id in a concurrent map. ConnectAsync opens
 * the socket and stores a ConnectionState. ReadAsync and WriteAsync look that state up and take
 * its one-slot gate. They turn each tag address into a function code, offset and quantity, and
 * build request PDUs that SendReceiveAsync wraps in the 7-byte MBAP header, sends, and pairs with
 * the reply by transaction id. Reads report each tag on its own, so one failing tag yields a Bad
 * value without failing the rest. Once connected, writes return a result object instead of
 * throwing, except when cancelled while waiting for the gate.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using PlcMiddleware.Core.Enums;
using PlcMiddleware.Core.Interfaces.Drivers;
using PlcMiddleware.Core.Exceptions;
using PlcMiddleware.Core.Models.Configuration;
using PlcMiddleware.Core.Models.Telemetry;

namespace PlcMiddleware.Drivers.Modbus;

public sealed class ModbusTcpDriver : IPlcDriver
{
    private readonly ILogger<ModbusTcpDriver> _logger;
    public PlcType PlcType => PlcType.ModbusTcp;

    /// <summary>
    /// Keyed by PLC id. Each entry owns its socket, stream and gate, and is replaced whole on
    /// reconnect.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConnectionState> _connections = new();

    public ModbusTcpDriver(ILogger<ModbusTcpDriver> logger)
    {
        _logger = logger;
    }

    public async Task ConnectAsync(PlcConfiguration plc, CancellationToken ct)
    {
        var ip = plc.Connection.IpAddress;
        // Zero or negative config values fall back to port 502, the standard Modbus TCP port, and
        // to a 5000 ms timeout.
        var port = plc.Connection.Port > 0 ? plc.Connection.Port : 502;
        var timeoutMs = plc.Connection.TimeoutMs > 0 ? plc.Connection.TimeoutMs : 5000;
        var settings = ModbusTcpDriverSettings.Parse(plc.Connection.DriverSettings);

        _logger.LogInformation("Conectando a PLC ModbusTCP {PlcId} en {Ip}:{Port} (UnitId={UnitId})",
            plc.Id, ip, port, settings.UnitId);

        TcpClient? client = null;
        try
        {
            // Any earlier connection for this id is closed first, so the map never holds two
            // sockets for one PLC. A read or write still holding the old state then fails on its
            // closed stream.
            if (_connections.TryRemove(plc.Id, out var existingState))
            {
                await existingState.DisposeAsync();
            }

            client = new TcpClient
            {
                NoDelay = true
            };

            // The connect is bounded by the timeout on top of the caller token. When either fires,
            // the OperationCanceledException lands in the catch below and is wrapped like any
            // other connect failure.
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                linked.CancelAfter(timeoutMs);
                await client.ConnectAsync(ip, port, linked.Token);
            }

            // These socket timeouts govern synchronous socket calls. The async reads and writes
            // below are bounded by their own linked tokens instead.
            client.SendTimeout = timeoutMs;
            client.ReceiveTimeout = timeoutMs;

            var stream = client.GetStream();

            // TransactionId starts at a random value in 1..65534 and is incremented before each
            // request in SendReceiveAsync.
            var state = new ConnectionState
            {
                Client = client,
                Stream = stream,
                Gate = new SemaphoreSlim(1, 1),
                Settings = settings,
                TimeoutMs = timeoutMs,
                TransactionId = (ushort)Random.Shared.Next(1, ushort.MaxValue),
                LastConnectedUtc = DateTime.UtcNow,
                LastDisconnectedUtc = null,
                LastError = null
            };

            _connections[plc.Id] = state;

            _logger.LogInformation("PLC {PlcId} conectado (Modbus TCP)", plc.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error conectando PLC {PlcId} (Modbus TCP)", plc.Id);
            // The client is never stored on failure, so its socket is closed here.
            client?.Dispose();
            // Callers see every connect failure, timeout and cancellation included, as
            // PlcConnectionException, with the original as inner exception.
            throw new PlcConnectionException(
                $"Error al conectar con PLC {plc.Id}: {ex.Message}",
                ex,
                plc.Id);
        }
    }

    public async Task DisconnectAsync(string plcId, CancellationToken ct)
    {
        // Unknown ids are ignored. Close errors are logged rather than thrown, and the entry is
        // gone from the map either way.
        if (_connections.TryRemove(plcId, out var state))
        {
            try
            {
                await state.DisposeAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error desconectando PLC {PlcId} (Modbus TCP)", plcId);
            }
        }
    }

    public bool IsConnected(string plcId)
    {
        // An id counts as connected only if it has a stored state whose socket and stream still
        // report usable. An id that was never connected returns false.
        return _connections.TryGetValue(plcId, out var state) && state.IsConnected;
    }

    public async Task<ConnectionStatus> GetConnectionStatusAsync(string plcId, CancellationToken ct)
    {
        if (_connections.TryGetValue(plcId, out var state))
        {
            return await Task.FromResult(new ConnectionStatus
            (
                plcId,
                state.IsConnected,
                state.LastConnectedUtc,
                state.LastDisconnectedUtc,
                state.LastError
            ));
        }

        // With no stored state, the status reports LastConnectedUtc as DateTime.MinValue and the
        // current time as the disconnect time.
        return await Task.FromResult(new ConnectionStatus
        (
            plcId,
            IsConnected: false,
            LastConnectedUtc: DateTime.MinValue,
            LastDisconnectedUtc: DateTime.UtcNow,
            LastError: "Not connected"
        ));
    }

    public async Task<TagReadResult> ReadAsync(string plcId, IReadOnlyList<TagReadRequest> tags, CancellationToken ct)
    {
        // Unlike per-tag problems, a missing or dead connection throws instead of returning Bad
        // values.
        if (!_connections.TryGetValue(plcId, out var state) || !state.IsConnected)
        {
            throw new PlcException($"PLC {plcId} no está conectado", "PLC_NOT_CONNECTED", plcId);
        }

        var readTime = DateTime.UtcNow;
        var values = new List<TagValue>(tags.Count);

        // Only one request is in flight per connection, because replies on the shared stream are
        // paired with requests in turn, so reads and writes on the same PLC queue here. The wait
        // happens before the try, so a cancelled wait never releases a slot it did not take.
        await state.Gate.WaitAsync(ct);

        try
        {
            foreach (var tag in tags)
            {
                ModbusAddress? parsed = null;

                try
                {
                    parsed = ModbusAddressParser.Parse(tag.Address, tag.DataType, state.Settings);

                    // Bool tags use FC 1 for the Coil area and FC 2 for any other area. Other
                    // types use FC 3 for HoldingRegister and FC 4 for any other area.
                    // ReadSingleAsync picks the same codes itself; this copy only feeds the debug
                    // log.
                    var fc = tag.DataType == DataType.Bool
                        ? (parsed.Value.Area == ModbusArea.Coil ? (byte)1 : (byte)2)
                        : (parsed.Value.Area == ModbusArea.HoldingRegister ? (byte)3 : (byte)4);

                    // The level check skips building the ten-argument log call when debug logging
                    // is off.
                    if (_logger.IsEnabled(LogLevel.Debug))
                    {
                        _logger.LogDebug(
                            "PLC {PlcId} Tag {Tag} AddrStr={AddrStr} -> FC={Fc} Area={Area} Offset={Offset} Qty={Qty} DataType={DataType} UnitId={UnitId}",
                            plcId,
                            tag.TagName,
                            tag.Address,
                            fc,
                            parsed.Value.Area,
                            parsed.Value.Offset,
                            parsed.Value.Quantity,
                            tag.DataType,
                            state.Settings.UnitId);
                    }

                    var value = await ReadSingleAsync(state, parsed.Value, tag.DataType, ct, plcId, tag.TagName);

                    if (_logger.IsEnabled(LogLevel.Debug))
                    {
                        _logger.LogDebug("PLC {PlcId} Tag {Tag} -> Value={Value}", plcId, tag.TagName, value);
                    }

                    values.Add(new TagValue(tag.TagName, value, Core.Enums.Quality.Good, readTime));
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Caller cancellation aborts the whole batch. A timeout from ReadSingleAsync's
                    // own linked token leaves ct uncancelled, so it falls to the next catch and
                    // only marks this tag Bad.
                    throw;
                }
                catch (Exception ex)
                {
                    // parsed is set only once the address parsed, so address details are logged
                    // only when they exist.
                    if (parsed.HasValue)
                    {
                        _logger.LogWarning(
                            ex,
                            "Error leyendo tag {TagName} de PLC {PlcId} (AddrStr={AddrStr} Area={Area} Offset={Offset} Qty={Qty} DataType={DataType} UnitId={UnitId})",
                            tag.TagName,
                            plcId,
                            tag.Address,
                            parsed.Value.Area,
                            parsed.Value.Offset,
                            parsed.Value.Quantity,
                            tag.DataType,
                            state.Settings.UnitId);
                    }
                    else
                    {
                        _logger.LogWarning(ex, "Error leyendo tag {TagName} de PLC {PlcId}", tag.TagName, plcId);
                    }

                    // The failed tag still gets an entry, so values keeps one item per request, in
                    // request order.
                    values.Add(new TagValue(tag.TagName, GetDefaultValue(tag.DataType), Core.Enums.Quality.Bad, readTime));
                }
            }

            // Success stays true even when every tag came back Bad. Only an exception outside the
            // per-tag handler reports failure.
            return new TagReadResult(plcId, values, readTime, Success: true);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Reached only by failures outside the per-tag try. The values gathered so far are
            // returned along with the error.
            state.LastError = ex.Message;
            state.LastDisconnectedUtc = DateTime.UtcNow;
            _logger.LogError(ex, "Error general leyendo PLC {PlcId} (Modbus TCP)", plcId);
            return new TagReadResult(plcId, values, readTime, Success: false, ErrorMessage: ex.Message);
        }
        finally
        {
            state.Gate.Release();
        }
    }

    public async Task<DriverWriteResult> WriteAsync(string plcId, TagWriteRequest request, CancellationToken ct)
    {
        if (!_connections.TryGetValue(plcId, out var state) || !state.IsConnected)
        {
            throw new PlcException($"PLC {plcId} no está conectado", "PLC_NOT_CONNECTED", plcId);
        }

        await state.Gate.WaitAsync(ct);

        try
        {
            // As for reads, the request is bounded by the timeout on top of the caller token, so a
            // PLC that stops answering cannot hold the gate.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(state.TimeoutMs);

            // A malformed address throws here and becomes a failed result in the catch below.
            var parsed = ModbusAddressParser.Parse(request.Address, request.DataType, state.Settings);

            var normalized = NormalizeJsonValue(request.Value);

            // Bool writes go only to coils via FC 5. Any other area is refused without touching
            // the wire.
            if (request.DataType == DataType.Bool)
            {
                if (parsed.Area != ModbusArea.Coil)
                {
                    return new DriverWriteResult(false, "DRIVER_WRITE_FAILED", "Bool writes require Coil area (C:)", DateTime.UtcNow);
                }

                // Convert.ToBoolean takes the normalized value. JSON true/false, numbers (nonzero
                // is true) and the strings True/False all convert, and null gives false. Other
                // strings throw and end as a failed result.
                var b = Convert.ToBoolean(normalized);
                await WriteSingleCoilAsync(state, parsed.Offset, b, timeout.Token);
                return new DriverWriteResult(true, null, null, DateTime.UtcNow);
            }

            // Non-Bool writes are accepted only for holding registers, since input registers and
            // discrete inputs cannot be written in Modbus.
            if (parsed.Area != ModbusArea.HoldingRegister)
            {
                return new DriverWriteResult(false, "DRIVER_WRITE_FAILED", "Writes are only allowed to Holding Registers (HR:)", DateTime.UtcNow);
            }

            var dataBytes = ModbusDataTypeMapper.ConvertToRegisters(request.Value, request.DataType, state.Settings, parsed.Quantity);
            // dataBytes carries two bytes per register. A 4-byte value gives quantity 2 and goes
            // out as FC 16.
            var quantity = (ushort)(dataBytes.Length / 2);

            if (quantity == 1)
            {
                // A one-register value uses FC 6 with the first byte as the high byte. For
                // example, bytes 0x12, 0x34 become register 0x1234.
                ushort registerValue = (ushort)((dataBytes[0] << 8) | dataBytes[1]);
                await WriteSingleRegisterAsync(state, parsed.Offset, registerValue, timeout.Token);
            }
            else
            {
                await WriteMultipleRegistersAsync(state, parsed.Offset, quantity, dataBytes, timeout.Token);
            }

            return new DriverWriteResult(true, null, null, DateTime.UtcNow);
        }
        catch (Exception ex)
        {
            // Every failure inside the try, timeouts and caller cancellation included, becomes a
            // failed result rather than an exception.
            _logger.LogError(ex, "Error escribiendo tag {TagName} en PLC {PlcId} (Modbus TCP)", request.TagName, plcId);
            return new DriverWriteResult(false, "DRIVER_WRITE_FAILED", ex.Message, DateTime.UtcNow);
        }
        finally
        {
            state.Gate.Release();
        }
    }

    #region Funciones internas de lectura/escritura

    private async Task<object> ReadSingleAsync(
        ConnectionState state,
        ModbusAddress addr,
        DataType dataType,
        CancellationToken ct,
        string plcId,
        string tagName)
    {
        // Stops before anything is sent if the batch was already cancelled.
        ct.ThrowIfCancellationRequested();

        // Each tag gets its own timeout window linked to the caller token, so a silent PLC costs
        // at most TimeoutMs per tag.
        int timeoutMs = state.TimeoutMs > 0 ? state.TimeoutMs : 5000;
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeoutMs);
        var token = cts.Token;

        if (dataType == DataType.Bool)
        {
            byte fc = (addr.Area == ModbusArea.Coil) ? (byte)0x01 : (byte)0x02;

            // The FC 1/2 request is the function code, the big-endian start offset and the
            // big-endian count. The count is always 1 here, so Quantity plays no part for Bool.
            var requestPdu = new byte[5];
            requestPdu[0] = fc;
            WriteUInt16BE(requestPdu, 1, addr.Offset);
            WriteUInt16BE(requestPdu, 3, 1);

            var responsePdu = await SendReceiveAsync(state, requestPdu, token);
            EnsureFunctionCode(responsePdu, fc);

            if (responsePdu.Length < 3)
            {
                throw new PlcReadException("Invalid response length", plcId, tagName);
            }

            byte byteCount = responsePdu[1];
            if (responsePdu.Length < 2 + byteCount)
            {
                throw new PlcReadException("Invalid response byte count", plcId, tagName);
            }

            // The reply packs bits low bit first, so the single requested bit is bit 0 of the
            // first data byte.
            var bitByte = responsePdu[2];
            var bit = (bitByte & 0x01) != 0;
            return bit;
        }
        else
        {
            byte fc = (addr.Area == ModbusArea.HoldingRegister) ? (byte)0x03 : (byte)0x04;

            var requestPdu = new byte[5];
            requestPdu[0] = fc;
            WriteUInt16BE(requestPdu, 1, addr.Offset);
            WriteUInt16BE(requestPdu, 3, addr.Quantity);

            var responsePdu = await SendReceiveAsync(state, requestPdu, token);
            EnsureFunctionCode(responsePdu, fc);

            if (responsePdu.Length < 3)
            {
                throw new PlcReadException("Invalid response length", plcId, tagName);
            }

            byte byteCount = responsePdu[1];
            // Each register is two bytes, so a tag with Quantity 2 must be answered with byteCount
            // 4, or the reply is rejected.
            int expectedBytes = addr.Quantity * 2;

            if (byteCount != expectedBytes)
            {
                throw new PlcReadException($"Expected {expectedBytes} bytes, got {byteCount}", plcId, tagName);
            }

            if (responsePdu.Length < 2 + byteCount)
            {
                throw new PlcReadException("Invalid response byte count", plcId, tagName);
            }

            var rawRegisters = new byte[byteCount];
            Buffer.BlockCopy(responsePdu, 2, rawRegisters, 0, byteCount);

            // Only the data bytes after the function code and the byte count reach the mapper,
            // together with the connection's settings.
            return ModbusDataTypeMapper.ConvertFromRegisters(rawRegisters, dataType, state.Settings);
        }
    }

    private async Task WriteSingleCoilAsync(ConnectionState state, ushort offset, bool value, CancellationToken ct)
    {
        var requestPdu = new byte[5];
        requestPdu[0] = 0x05;
        WriteUInt16BE(requestPdu, 1, offset);

        // FC 5 encodes ON as 0xFF00 and OFF as 0x0000.
        ushort wireValue = value ? (ushort)0xFF00 : (ushort)0x0000;
        WriteUInt16BE(requestPdu, 3, wireValue);

        var responsePdu = await SendReceiveAsync(state, requestPdu, ct);
        EnsureFunctionCode(responsePdu, 0x05);

        // The device echoes the function code, address and value, five bytes in all. Only the
        // length is checked, not the content.
        if (responsePdu.Length < 5)
        {
            throw new PlcWriteException("Invalid write coil response");
        }
    }

    private async Task WriteSingleRegisterAsync(ConnectionState state, ushort offset, ushort value, CancellationToken ct)
    {
        var requestPdu = new byte[5];
        requestPdu[0] = 0x06;
        WriteUInt16BE(requestPdu, 1, offset);
        WriteUInt16BE(requestPdu, 3, value);

        var responsePdu = await SendReceiveAsync(state, requestPdu, ct);
        EnsureFunctionCode(responsePdu, 0x06);

        // The reply echoes the request, so anything shorter than five bytes is rejected.
        if (responsePdu.Length < 5)
        {
            throw new PlcWriteException("Invalid write register response");
        }
    }

    private async Task WriteMultipleRegistersAsync(ConnectionState state, ushort offset, ushort quantity, byte[] dataBytes, CancellationToken ct)
    {
        // FC 16 carries quantity registers as quantity*2 bytes, and the byte-count field below
        // depends on that match.
        if (dataBytes.Length != quantity * 2)
        {
            throw new ArgumentException("Data length does not match quantity", nameof(dataBytes));
        }

        // Layout is FC 0x10, start offset, register count, byte count, then the data. For example,
        // 2 registers give a 10-byte PDU.
        var requestPdu = new byte[6 + dataBytes.Length];
        requestPdu[0] = 0x10;
        WriteUInt16BE(requestPdu, 1, offset);
        WriteUInt16BE(requestPdu, 3, quantity);
        requestPdu[5] = (byte)dataBytes.Length;
        Buffer.BlockCopy(dataBytes, 0, requestPdu, 6, dataBytes.Length);

        var responsePdu = await SendReceiveAsync(state, requestPdu, ct);
        EnsureFunctionCode(responsePdu, 0x10);

        // The reply echoes the function code, start offset and register count, five bytes in all.
        if (responsePdu.Length < 5)
        {
            throw new PlcWriteException("Invalid write multiple registers response");
        }
    }

    /// <summary>
    /// Frames one PDU into an ADU, sends it and returns the reply PDU. Callers must hold the gate,
    /// since the transaction counter and the stream are shared per connection.
    /// </summary>
    private async Task<byte[]> SendReceiveAsync(ConnectionState state, byte[] pdu, CancellationToken ct)
    {
        // unchecked lets the counter wrap from 65535 to 0.
        var txId = unchecked(++state.TransactionId);
        ushort protocolId = 0;
        // The MBAP length counts the unit id plus the PDU. For example, a 5-byte read PDU gives
        // length 6 and a 12-byte ADU.
        ushort length = (ushort)(1 + pdu.Length);

        var adu = new byte[7 + pdu.Length];
        WriteUInt16BE(adu, 0, txId);
        WriteUInt16BE(adu, 2, protocolId);
        WriteUInt16BE(adu, 4, length);
        adu[6] = state.Settings.UnitId;
        Buffer.BlockCopy(pdu, 0, adu, 7, pdu.Length);

        await state.Stream.WriteAsync(adu, 0, adu.Length, ct);
        await state.Stream.FlushAsync(ct);

        var header = await ReadExactAsync(state.Stream, 7, ct);
        // A late reply to an earlier request that timed out is read whole and skipped, so the
        // stream stays aligned and this request's own reply is found after it.
        while (ReadUInt16BE(header, 0) != txId && ReadUInt16BE(header, 2) == 0 && ReadUInt16BE(header, 4) > 1)
        {
            // The header's length field includes the unit id already read, hence the -1. For
            // example, a stale length of 5 skips 4 more bytes.
            await ReadExactAsync(state.Stream, ReadUInt16BE(header, 4) - 1, ct);
            header = await ReadExactAsync(state.Stream, 7, ct);
        }

        ushort rxTxId = ReadUInt16BE(header, 0);
        ushort rxProtoId = ReadUInt16BE(header, 2);
        ushort rxLength = ReadUInt16BE(header, 4);
        byte rxUnitId = header[6];

        // A header still mismatched after the skip loop has a nonzero protocol id or a length of 1
        // or less, and is rejected here.
        if (rxProtoId != 0)
        {
            throw new PlcReadException($"Invalid Modbus protocol id: {rxProtoId}");
        }

        if (rxTxId != txId)
        {
            throw new PlcReadException($"TransactionId mismatch. Expected {txId}, got {rxTxId}");
        }

        int remaining = rxLength - 1;
        if (remaining <= 0)
        {
            throw new PlcReadException("Invalid Modbus length");
        }

        var responsePdu = await ReadExactAsync(state.Stream, remaining, ct);

        // A differing unit id is only logged, and the reply is still used.
        if (rxUnitId != state.Settings.UnitId)
        {
            _logger.LogDebug("Modbus UnitId mismatch. Expected {Expected}, got {Actual}", state.Settings.UnitId, rxUnitId);
        }

        // Modbus marks an exception reply by setting the high bit of the function code, for
        // example 0x83 for a failed FC 3, followed by one exception-code byte.
        if (responsePdu.Length >= 2 && (responsePdu[0] & 0x80) != 0)
        {
            byte fc = (byte)(responsePdu[0] & 0x7F);
            byte exceptionCode = responsePdu[1];
            throw new PlcException($"Modbus exception for FC {fc}: code {exceptionCode}", "PLC_READ_FAILED");
        }

        return responsePdu;
    }

    private static void EnsureFunctionCode(byte[] pdu, byte expectedFc)
    {
        // Exception replies were already thrown in SendReceiveAsync, so a mismatch here means the
        // device answered with a different function.
        if (pdu.Length == 0)
        {
            throw new PlcReadException("Empty Modbus PDU");
        }

        if (pdu[0] != expectedFc)
        {
            throw new PlcReadException($"Unexpected function code. Expected {expectedFc}, got {pdu[0]}");
        }
    }

    /// <summary>
    /// Loops because a network read may return fewer bytes than asked. A zero-byte read means the
    /// peer closed the socket.
    /// </summary>
    private static async Task<byte[]> ReadExactAsync(NetworkStream stream, int count, CancellationToken ct)
    {
        var buffer = new byte[count];
        int read = 0;
        while (read < count)
        {
            int n = await stream.ReadAsync(buffer, read, count - read, ct);
            if (n == 0)
            {
                throw new PlcReadException("Connection closed by remote host");
            }
            read += n;
        }
        return buffer;
    }

    private static ushort ReadUInt16BE(byte[] buffer, int offset)
    {
        return (ushort)((buffer[offset] << 8) | buffer[offset + 1]);
    }

    private static void WriteUInt16BE(byte[] buffer, int offset, ushort value)
    {
        buffer[offset] = (byte)(value >> 8);
        buffer[offset + 1] = (byte)(value & 0xFF);
    }

    /// <summary>
    /// This is the value paired with Quality.Bad for failed reads: false for Bool, an empty string
    /// for String, and a boxed int 0 for every other type.
    /// </summary>
    private static object GetDefaultValue(DataType dt) => dt switch
    {
        DataType.Bool => false,
        DataType.String => string.Empty,
        _ => 0
    };

    /// <summary>
    /// Turns a JsonElement into a CLR value. Integers become long when they fit, so 3 gives 3L and
    /// 3.5 gives the double 3.5. Objects and arrays stay as their JSON text, and other objects pass
    /// through unchanged.
    /// </summary>
    private static object? NormalizeJsonValue(object? value)
    {
        if (value is null)
        {
            return null;
        }

        if (value is JsonElement je)
        {
            return je.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Number => je.TryGetInt64(out var l) ? l : je.GetDouble(),
                JsonValueKind.String => je.GetString(),
                JsonValueKind.Null => null,
                JsonValueKind.Object => je.GetRawText(),
                JsonValueKind.Array => je.GetRawText(),
                _ => je.GetRawText()
            };
        }

        return value;
    }

    #endregion

    /// <summary>
    /// The stream, settings and timeout are fixed at connect, while TransactionId and the status
    /// fields change as requests run.
    /// </summary>
    private sealed class ConnectionState : IAsyncDisposable
    {
        public required TcpClient Client { get; init; }
        public required NetworkStream Stream { get; init; }
        public required SemaphoreSlim Gate { get; init; }
        public required ModbusTcpDriverSettings Settings { get; init; }
        public required int TimeoutMs { get; init; }
        public ushort TransactionId { get; set; }
        public DateTime LastConnectedUtc { get; set; }
        public DateTime? LastDisconnectedUtc { get; set; }
        public string? LastError { get; set; }

        public bool IsConnected
        {
            get
            {
                try
                {
                    // Client.Connected reflects the last socket operation, so a dropped peer may
                    // show up only after an I/O call fails. Any exception from these accessors
                    // counts as not connected.
                    return Client.Connected && Stream.CanRead && Stream.CanWrite;
                }
                catch
                {
                    return false;
                }
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Each close is guarded separately so one failure does not skip the rest. The gate is
            // left undisposed: a read or write still holding or awaiting it must be able to
            // release it, and then fails on the closed stream.
            try { Stream?.Close(); } catch { }
            try { Client?.Close(); } catch { }
            // Closing is synchronous; this line only satisfies the async signature.
            await ValueTask.CompletedTask;
        }
    }
}
