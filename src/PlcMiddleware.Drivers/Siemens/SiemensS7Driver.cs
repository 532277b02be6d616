/*
 * Reads and writes Siemens S7 PLCs through S7.Net, keeping one Plc connection per PLC id.
 * ConnectAsync must run first: it builds the connection from the PLC's driver settings, opens it,
 * and records the connection, configuration and connect time under the id. ReadAsync and
 * WriteAsync look the connection up by id and throw if it is absent. Each tag address is split by
 * S7AddressParser, bytes are moved with S7.Net's blocking calls on the thread pool, and
 * SiemensDataTypeMapper converts them. DisconnectAsync closes the connection and clears all three
 * entries.
 */
using Microsoft.Extensions.Logging;
using PlcMiddleware.Core.Enums;
using PlcMiddleware.Core.Exceptions;
using PlcMiddleware.Core.Interfaces.Drivers;
using PlcMiddleware.Core.Models.Configuration;
using PlcMiddleware.Core.Models.Telemetry;
using PlcMiddleware.Drivers.Common;
using S7.Net;
using System.Collections.Concurrent;
using System.Text.Json;

namespace PlcMiddleware.Drivers.Siemens;

/// <summary>
/// Driver nativo para PLCs Siemens S7 usando el protocolo S7
/// </summary>
public class SiemensS7Driver : IPlcDriver
{
    private readonly ILogger<SiemensS7Driver> _logger;
    /// <summary>
    /// Open S7.Net connections keyed by PLC id. An entry exists only after a successful open.
    /// </summary>
    private readonly ConcurrentDictionary<string, Plc> _connections;
    /// <summary>
    /// Configuration of each connected PLC, stored alongside its connection.
    /// </summary>
    private readonly ConcurrentDictionary<string, PlcConfiguration> _configurations;
    /// <summary>
    /// Time of the last successful connect. It is set only after the open succeeds, despite the
    /// field's name.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _lastConnectAttempt;

    public PlcType PlcType => PlcType.SiemensS7;

    public SiemensS7Driver(ILogger<SiemensS7Driver> logger)
    {
        _logger = logger;
        _connections = new ConcurrentDictionary<string, Plc>();
        _configurations = new ConcurrentDictionary<string, PlcConfiguration>();
        _lastConnectAttempt = new ConcurrentDictionary<string, DateTime>();
    }

    public async Task ConnectAsync(PlcConfiguration plc, CancellationToken ct)
    {
        try
        {
            _logger.LogInformation("Conectando a PLC Siemens {PlcId} en {IpAddress}:{Port}", 
                plc.Id, plc.Connection.IpAddress, plc.Connection.Port);

            // Parsear configuración del driver desde DriverSettings
            var settings = ParseDriverSettings(plc.Connection.DriverSettings);

            var cpuType = MapCpuType(settings.CpuType);
            // Rack and slot are narrowed to short. With no settings, the defaults are rack 0, slot
            // 1 and an S7-1500 CPU.
            var s7Plc = new Plc(cpuType, plc.Connection.IpAddress, (short)settings.Rack, (short)settings.Slot);
            
            // Configurar timeout
            s7Plc.ReadTimeout = plc.Connection.TimeoutMs;
            s7Plc.WriteTimeout = plc.Connection.TimeoutMs;

            // Open blocks, so it runs on the thread pool. The token only prevents the start, not
            // an open already in progress.
            await Task.Run(() => s7Plc.Open(), ct);

            // Open can return without an established connection, so the state is checked
            // explicitly.
            if (!s7Plc.IsConnected)
            {
                throw new PlcConnectionException(
                    $"No se pudo conectar al PLC {plc.Id}",
                    plc.Id);
            }

            // Reconnecting an id that is already present closes the previous connection and
            // replaces it.
            _connections.AddOrUpdate(plc.Id, s7Plc, (_, old) =>
            {
                old?.Close();
                return s7Plc;
            });

            _configurations.AddOrUpdate(plc.Id, plc, (_, _) => plc);
            _lastConnectAttempt[plc.Id] = DateTime.UtcNow;

            _logger.LogInformation("PLC {PlcId} conectado exitosamente", plc.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error conectando a PLC {PlcId}", plc.Id);
            // Every failure is rewrapped as a new PlcConnectionException, including the one thrown
            // above and a cancellation.
            throw new PlcConnectionException(
                $"Error al conectar con PLC {plc.Id}: {ex.Message}", 
                ex, 
                plc.Id);
        }
    }

    public async Task DisconnectAsync(string plcId, CancellationToken ct)
    {
        try
        {
            if (_connections.TryRemove(plcId, out var plc))
            {
                // Not bound to the token: a cancelled one (as at shutdown) would skip the close and
                // the removals below.
                await Task.Run(() => plc.Close());
                _logger.LogInformation("PLC {PlcId} desconectado", plcId);
            }

            // The configuration and connect time are removed even when no connection existed for
            // the id.
            _configurations.TryRemove(plcId, out _);
            _lastConnectAttempt.TryRemove(plcId, out _);
        }
        catch (Exception ex)
        {
            // Errors are only logged, so a disconnect never throws to the caller.
            _logger.LogError(ex, "Error desconectando PLC {PlcId}", plcId);
        }
    }

    public async Task<TagReadResult> ReadAsync(
        string plcId, 
        IReadOnlyList<TagReadRequest> tags, 
        CancellationToken ct)
    {
        // A missing connection throws a PlcException with code PLC_NOT_CONNECTED rather than
        // returning a failed result.
        if (!_connections.TryGetValue(plcId, out var plc))
        {
            throw new PlcException(
                $"PLC {plcId} no está conectado", 
                "PLC_NOT_CONNECTED", 
                plcId);
        }

        var values = new List<TagValue>();
        // One timestamp is shared by every value in the batch.
        var readTime = DateTime.UtcNow;

        try
        {
            // Tags are read one at a time in request order, with one PLC round trip per tag.
            foreach (var tag in tags)
            {
                try
                {
                    var value = await ReadTagAsync(plc, tag, ct);
                    values.Add(new TagValue(
                        tag.TagName,
                        value,
                        Quality.Good,
                        readTime));
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only cancellation of this call's own token escapes. Any other
                    // OperationCanceledException falls through and marks the tag Bad.
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, 
                        "Error leyendo tag {TagName} de PLC {PlcId}", 
                        tag.TagName, plcId);
                    
                    // A failed tag gets the value 0 with Quality.Bad, and the remaining tags are
                    // still read.
                    values.Add(new TagValue(
                        tag.TagName,
                        0, // Valor por defecto en caso de error
                        Quality.Bad,
                        readTime));
                }
            }

            // Success is true even when every tag came back Bad. Callers must check each tag's
            // quality.
            return new TagReadResult(plcId, values, readTime, true);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error general leyendo del PLC {PlcId}", plcId);
            // Returns whatever values were collected before the failure.
            return new TagReadResult(plcId, values, readTime, false, ex.Message);
        }
    }

    public async Task<DriverWriteResult> WriteAsync(
        string plcId, 
        TagWriteRequest request, 
        CancellationToken ct)
    {
        if (!_connections.TryGetValue(plcId, out var plc))
        {
            throw new PlcException(
                $"PLC {plcId} no está conectado", 
                "PLC_NOT_CONNECTED", 
                plcId);
        }

        try
        {
            _logger.LogDebug("Escribiendo tag {TagName} = {Value} en PLC {PlcId}", 
                request.TagName, request.Value, plcId);

            await WriteTagAsync(plc, request, ct);

            _logger.LogInformation("Tag {TagName} escrito exitosamente en PLC {PlcId}", 
                request.TagName, plcId);

            return new DriverWriteResult(true, null, null, DateTime.UtcNow);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error escribiendo tag {TagName} en PLC {PlcId}", 
                request.TagName, plcId);

            // Every write failure, including cancellation, is returned as DRIVER_WRITE_FAILED.
            // Only a missing connection throws.
            return new DriverWriteResult(false, "DRIVER_WRITE_FAILED", ex.Message, DateTime.UtcNow);
        }
    }

    public bool IsConnected(string plcId)
    {
        // Gives false for an unknown id, and also when the stored connection has dropped.
        return _connections.TryGetValue(plcId, out var plc) && plc.IsConnected;
    }

    public async Task<ConnectionStatus> GetConnectionStatusAsync(string plcId, CancellationToken ct)
    {
        var isConnected = IsConnected(plcId);
        // A PLC that never connected gets default(DateTime).
        var lastAttempt = _lastConnectAttempt.GetValueOrDefault(plcId);

        // When disconnected, the current time and "Disconnected" fill the last two fields. When
        // connected, both are null.
        return await Task.FromResult(new ConnectionStatus(
            plcId,
            isConnected,
            lastAttempt,
            isConnected ? null : DateTime.UtcNow,
            isConnected ? null : "Disconnected"));
    }

    private async Task<object> ReadTagAsync(Plc plc, TagReadRequest tag, CancellationToken ct)
    {
        // Parsear la dirección (ej: "DB1.DBW0", "DB1.DBX0", "M0.0")
        var (area, dbNumber, offset, bitOffset, length) = S7AddressParser.Parse(tag.Address, tag.DataType);

        byte[] data;

        if (area == "DB")
        {
            // Leer del Data Block
            data = await Task.Run(() => 
                plc.ReadBytes(S7.Net.DataType.DataBlock, dbNumber, offset, length), ct);
        }
        else
        {
            // Leer de memoria (M, I, Q)
            var dataType = MapMemoryArea(area);
            data = await Task.Run(() => 
                plc.ReadBytes(dataType, 0, offset, length), ct);
        }

        // The buffer starts at the tag's first byte, so startByte is 0. bitOffset picks the bit
        // for Bool tags.
        return SiemensDataTypeMapper.ConvertFromPlc(data, tag.DataType, 0, bitOffset);
    }

    private async Task WriteTagAsync(Plc plc, TagWriteRequest tag, CancellationToken ct)
    {
        var (area, dbNumber, offset, bitOffset, _) = S7AddressParser.Parse(tag.Address, tag.DataType);
        // The value is normalized first so the Convert calls below receive a plain .NET value.
        var value = JsonValueNormalizer.Normalize(tag.Value);

        // Convertir el valor al tipo de dato correcto
        if (tag.DataType == PlcMiddleware.Core.Enums.DataType.Bool)
        {
            // Bools go through WriteBit so the other bits of the same byte stay untouched. For
            // example, DB1.DBX4.3 changes only bit 3 of byte 4.
            await WriteBitAsync(plc, area, dbNumber, offset, bitOffset, Convert.ToBoolean(value), ct);
        }
        else
        {
            var data = SiemensDataTypeMapper.ConvertToPlc(value!, tag.DataType);
            
            if (area == "DB")
            {
                await Task.Run(() => 
                    plc.WriteBytes(S7.Net.DataType.DataBlock, dbNumber, offset, data), ct);
            }
            else
            {
                // Non-DB areas are mapped to S7.Net's memory types and written with block 0.
                var dataType = MapMemoryArea(area);
                await Task.Run(() => 
                    plc.WriteBytes(dataType, 0, offset, data), ct);
            }
        }
    }

    private async Task WriteBitAsync(Plc plc, string area, int dbNumber, int offset, int bitOffset, bool value, CancellationToken ct)
    {
        if (area == "DB")
        {
            await Task.Run(() => 
                plc.WriteBit(S7.Net.DataType.DataBlock, dbNumber, offset, bitOffset, value), ct);
        }
        else
        {
            var dataType = MapMemoryArea(area);
            await Task.Run(() => 
                plc.WriteBit(dataType, 0, offset, bitOffset, value), ct);
        }
    }

    private SiemensDriverSettings ParseDriverSettings(object? driverSettings)
    {
        if (driverSettings == null)
        {
            return new SiemensDriverSettings();
        }

        if (driverSettings is System.Text.Json.JsonElement jsonElement)
        {
            // Default JsonSerializer options apply, so property names must match exactly and
            // CpuType must be given as a number.
            return JsonSerializer.Deserialize<SiemensDriverSettings>(jsonElement.GetRawText()) 
                ?? new SiemensDriverSettings();
        }

        if (driverSettings is SiemensDriverSettings settings)
        {
            // An already typed settings object is returned as the same instance.
            return settings;
        }

        // Intentar deserializar de nuevo por si es un Dictionary
        try
        {
            // Any other shape, such as a dictionary, is bound by name from each value's text. If that
            // fails, defaults are used: rack 0, slot 1, S7-1500.
            return DriverSettingsBinder.Bind<SiemensDriverSettings>(driverSettings);
        }
        catch
        {
            // Defaults are used when binding fails: rack 0, slot 1 and an S7-1500 CPU.
            _logger.LogWarning("No se pudo parsear DriverSettings, usando valores por defecto");
            return new SiemensDriverSettings();
        }
    }

    private S7.Net.CpuType MapCpuType(S7CpuType cpuType)
    {
        // Any unlisted value falls back to S7-1500.
        return cpuType switch
        {
            S7CpuType.S7200 => S7.Net.CpuType.S7200,
            S7CpuType.S7300 => S7.Net.CpuType.S7300,
            S7CpuType.S7400 => S7.Net.CpuType.S7400,
            S7CpuType.S71200 => S7.Net.CpuType.S71200,
            S7CpuType.S71500 => S7.Net.CpuType.S71500,
            _ => S7.Net.CpuType.S71500 // Default
        };
    }

    private S7.Net.DataType MapMemoryArea(string area)
    {
        // DB is not handled here. Callers branch on "DB" before calling, and any other area
        // throws.
        return area switch
        {
            "M" => S7.Net.DataType.Memory,
            "I" => S7.Net.DataType.Input,
            "Q" => S7.Net.DataType.Output,
            _ => throw new ArgumentException($"Área de memoria no soportada: {area}")
        };
    }
}
