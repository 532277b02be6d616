/*
 * Connects to BACnet/IP devices and reads and writes their Present_Value properties, and also
 * offers per-point diagnostics, network discovery and device inspection. ConnectAsync starts a UDP
 * client, finds the device's address through WhoIs/IAm and stores a per-PLC ConnectionState.
 * ReadAsync, WriteAsync and ReadDiagnosticsAsync look up that state and run their requests one at
 * a time through its single-slot gate. Until ConnectAsync has succeeded, they report or throw "not
 * connected". Discovery and inspection do not use any stored connection; they build a short-lived
 * client of their own on a caller-given local port. Static helpers convert BACnet values to
 * configured data types, and JSON write values to BACnet application-tagged values.
 */
using Microsoft.Extensions.Logging;
using PlcMiddleware.Core.Enums;
using PlcMiddleware.Core.Interfaces.Drivers;
using PlcMiddleware.Core.Models.Configuration;
using System.Collections.Concurrent;
using System.IO.BACnet;
using System.Net.Sockets;
using System.Text.Json;
using System.Text;
using PlcMiddleware.Core.Models.Telemetry;

namespace PlcMiddleware.Drivers.Bacnet;

public sealed partial class BacnetIpDriver : IPlcDriver, IBacnetDiagnosticsDriver, IBacnetDiscoveryDriver
{
    private readonly Microsoft.Extensions.Logging.ILogger<BacnetIpDriver> _logger;
    /// <summary>
    /// Live connections keyed by PLC id. ConnectAsync replaces an entry and DisconnectAsync removes
    /// it, disposing the old state in both cases.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConnectionState> _connections = new();
    /// <summary>
    /// Holds the message of the last failed ConnectAsync for each PLC. GetConnectionStatusAsync
    /// reports it when no live connection exists, and a later successful connect clears it.
    /// </summary>
    private readonly ConcurrentDictionary<string, string?> _connectionErrors = new();

    public BacnetIpDriver(Microsoft.Extensions.Logging.ILogger<BacnetIpDriver> logger)
    {
        _logger = logger;
    }

    public PlcType PlcType => PlcType.BacnetIp;

    public async Task ConnectAsync(PlcConfiguration plc, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // Settings are parsed before the old connection is dropped, so invalid driver settings
        // throw and leave any existing connection in place.
        var settings = BacnetIpDriverSettings.Parse(plc.Connection.DriverSettings);
        // The new transport below binds the same UDP port number that is configured for the
        // device. The previous client is disposed first so it lets go of that port.
        if (_connections.TryRemove(plc.Id, out var oldState))
        {
            oldState.Dispose();
        }

        // A zero or negative configured timeout falls back to 1000 ms for the client.
        // DiscoverDeviceAsync also enforces a minimum wait of 1000 ms.
        var timeoutMs = plc.Connection.TimeoutMs > 0 ? plc.Connection.TimeoutMs : 1000;
        var transport = new BacnetIpUdpProtocolTransport(
            plc.Connection.Port,
            false,
            false,
            1472);
        var client = new BacnetClient(transport, timeoutMs);

        try
        {
            client.Start();
            var configuredAddress = new BacnetAddress(
                BacnetAddressTypes.IP,
                $"{plc.Connection.IpAddress}:{plc.Connection.Port}");
            // The stored address is the one the device announced in its IAm, not the configured
            // endpoint. The configured endpoint is used only for logging and error text.
            var address = await DiscoverDeviceAsync(client, configuredAddress, settings.DeviceInstance, timeoutMs, ct);
            // Each connection gets its own gate with one slot. Every request on the shared
            // BacnetClient is serialized through it.
            _connections[plc.Id] = new ConnectionState
            {
                Client = client,
                Address = address,
                Settings = settings,
                Gate = new SemaphoreSlim(1, 1),
                LastConnectedUtc = DateTime.UtcNow
            };
            _connectionErrors.TryRemove(plc.Id, out _);

            _logger.LogInformation(
                "BACnet/IP read-only habilitado para {PlcId} ({Address}, DeviceInstance={DeviceInstance})",
                plc.Id,
                address,
                settings.DeviceInstance);
            _logger.LogDebug(
                "BACnet/IP {PlcId} anuncio IAm desde {AnnouncedAddress}; endpoint configurado {ConfiguredAddress}",
                plc.Id,
                address,
                configuredAddress);
        }
        catch (Exception ex)
        {
            // At this point the old state has already been removed. The PLC therefore has no
            // entry, and its status shows this message until a later connect succeeds.
            _connectionErrors[plc.Id] = ex.Message;
            client.Dispose();
            throw;
        }
    }

    public Task DisconnectAsync(string plcId, CancellationToken ct)
    {
        if (_connections.TryRemove(plcId, out var state))
        {
            // The timestamp is set on an object that is about to be removed.
            // GetConnectionStatusAsync cannot see the state afterwards, so it falls back to the
            // not-connected branch.
            state.LastDisconnectedUtc = DateTime.UtcNow;
            state.Dispose();
            _logger.LogInformation("BACnet/IP {PlcId} desconectado", plcId);
        }

        return Task.CompletedTask;
    }

    public async Task<TagReadResult> ReadAsync(
        string plcId,
        IReadOnlyList<TagReadRequest> tags,
        CancellationToken ct)
    {
        // One timestamp is taken before the gate is awaited. Every tag value in this read shares
        // it, whether the tag succeeds or fails.
        var readTime = DateTime.UtcNow;
        if (!_connections.TryGetValue(plcId, out var state) || !state.IsConnected)
        {
            // When the PLC is not connected, the result has an empty value list and a failed flag
            // instead of an exception.
            return new TagReadResult(plcId, [], readTime, false, "BACnet/IP no conectado");
        }

        var values = new List<TagValue>(tags.Count);
        await state.Gate.WaitAsync(ct);
        try
        {
            // Tags are read one ReadProperty request at a time, in order. A failure in one tag
            // does not stop the tags that follow.
            foreach (var tag in tags)
            {
                try
                {
                    var address = BacnetTagAddress.Parse(tag.Address);
                    if (!state.Client.ReadPropertyRequest(
                            state.Address,
                            address.ObjectId,
                            BacnetPropertyIds.PROP_PRESENT_VALUE,
                            out var response))
                    {
                        throw new IOException(
                            $"El dispositivo BACnet/IP no respondio a Present_Value ({tag.Address}) en {state.Address}");
                    }

                    if (response.Count == 0 || response[0].Value is null)
                    {
                        throw new IOException("Present_Value no devolvio un valor");
                    }

                    values.Add(new TagValue(
                        tag.TagName,
                        ConvertValue(response[0].Value!, tag.DataType),
                        Quality.Good,
                        readTime));
                }
                catch (Exception ex)
                {
                    // LastError is shared by all tags of the connection, so it keeps only the most
                    // recent tag failure.
                    state.LastError = ex.Message;
                    _logger.LogWarning(ex, "Error leyendo punto BACnet/IP {TagName} de {PlcId}", tag.TagName, plcId);
                    // A failed tag still yields an entry: the default for its data type with Bad
                    // quality. The number of returned values therefore always equals the number of
                    // requested tags.
                    values.Add(new TagValue(tag.TagName, GetDefaultValue(tag.DataType), Quality.Bad, readTime));
                }
            }
        }
        finally
        {
            state.Gate.Release();
        }

        // The overall result reports success even when every tag came back Bad. Per-tag quality is
        // what shows the failures.
        return new TagReadResult(plcId, values, readTime, true);
    }

    public async Task<DriverWriteResult> WriteAsync(
        string plcId,
        TagWriteRequest request,
        CancellationToken ct)
    {
        if (!_connections.TryGetValue(plcId, out var state) || !state.IsConnected)
        {
            return new DriverWriteResult(false, "NOT_CONNECTED", "PLC BACnet/IP no conectado", DateTime.UtcNow);
        }

        await state.Gate.WaitAsync(ct);
        try
        {
            // Address parsing and value conversion happen inside the try. Malformed addresses or
            // values become a BACNET_WRITE_FAILED result and are not thrown to the caller.
            var address = BacnetTagAddress.Parse(request.Address);
            var value = CreatePresentValue(address, request);
            // WritePriority is a setting of the whole client. It is changed only for this request
            // and restored in the finally block. The gate keeps any other call from using the
            // client while the temporary priority is set.
            var previousWritePriority = state.Client.WritePriority;
            // A missing priority becomes 8. Values outside 1 to 16 throw here, before the client's
            // priority is touched.
            state.Client.WritePriority = NormalizeBacnetPriority(request.BacnetPriority);
            try
            {
                if (!state.Client.WritePropertyRequest(
                        state.Address,
                        address.ObjectId,
                        BacnetPropertyIds.PROP_PRESENT_VALUE,
                        new[] { value }))
                {
                    return new DriverWriteResult(
                        false,
                        "BACNET_WRITE_FAILED",
                        $"El dispositivo BACnet/IP no acepto WriteProperty Present_Value ({request.Address}) en {state.Address}",
                        DateTime.UtcNow);
                }
            }
            finally
            {
                state.Client.WritePriority = previousWritePriority;
            }

            return new DriverWriteResult(true, null, null, DateTime.UtcNow);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error escribiendo punto BACnet/IP {TagName} de {PlcId}", request.TagName, plcId);
            return new DriverWriteResult(false, "BACNET_WRITE_FAILED", ex.Message, DateTime.UtcNow);
        }
        finally
        {
            state.Gate.Release();
        }

    }

    /// <summary>
    /// A state left in the dictionary after its Dispose ran would have IsConnected set to false.
    /// Checking the flag as well as the key covers that case.
    /// </summary>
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

        // Without a live state, the status reports the last connect error or a generic message,
        // with DateTime.MinValue as the connect time.
        var error = _connectionErrors.TryGetValue(plcId, out var connectionError) ? connectionError : "No conectado";
        return Task.FromResult(new ConnectionStatus(plcId, false, DateTime.MinValue, null, error));
    }

    public async Task<BacnetTagDiagnosticsResult> ReadDiagnosticsAsync(
        string plcId,
        TagReadRequest tag,
        CancellationToken ct)
    {
        // This throws when the PLC is not connected, unlike ReadAsync and WriteAsync, which return
        // a failure result.
        if (!_connections.TryGetValue(plcId, out var state) || !state.IsConnected)
        {
            throw new InvalidOperationException("PLC BACnet/IP no conectado");
        }

        // The address is parsed before the gate is taken, so a malformed address throws without
        // waiting on other requests.
        var address = BacnetTagAddress.Parse(tag.Address);
        var properties = new List<BacnetPropertyDiagnostic>();
        var priorityArray = new List<BacnetPrioritySlotDiagnostic>();
        var warnings = new List<string>();
        string? activePriority = null;
        string? relinquishDefault = null;

        await state.Gate.WaitAsync(ct);
        try
        {
            // ReadBacnetProperty catches its own errors. A property the object lacks becomes a
            // failed diagnostic entry and does not abort the rest.
            properties.Add(ReadBacnetProperty(state, address, BacnetPropertyIds.PROP_OBJECT_NAME, "Object_Name"));
            properties.Add(ReadBacnetProperty(state, address, BacnetPropertyIds.PROP_DESCRIPTION, "Description"));
            properties.Add(ReadBacnetProperty(state, address, BacnetPropertyIds.PROP_PRESENT_VALUE, "Present_Value"));
            properties.Add(ReadBacnetProperty(state, address, BacnetPropertyIds.PROP_RELIABILITY, "Reliability"));
            properties.Add(ReadBacnetProperty(state, address, BacnetPropertyIds.PROP_STATUS_FLAGS, "Status_Flags"));
            properties.Add(ReadBacnetProperty(state, address, BacnetPropertyIds.PROP_UNITS, "Units"));

            var priorityArrayDiagnostic = ReadBacnetProperty(state, address, BacnetPropertyIds.PROP_PRIORITY_ARRAY, "Priority_Array");
            properties.Add(priorityArrayDiagnostic);
            if (priorityArrayDiagnostic.Success)
            {
                // At most 16 slots are taken from the reply, because BACnet defines 16 command
                // priorities. Slot numbers are 1-based.
                var count = Math.Min(priorityArrayDiagnostic.Values.Count, 16);
                for (var index = 0; index < count; index++)
                {
                    var value = priorityArrayDiagnostic.Values[index];
                    var isNull = IsDisplayNull(value);
                    priorityArray.Add(new BacnetPrioritySlotDiagnostic(index + 1, isNull, isNull ? null : value));
                    // The first non-null slot is the active priority, because lower slot numbers
                    // take precedence. For example, with slots 1 and 2 "null" and slot 3 "72.5",
                    // the active priority is "3".
                    if (!isNull && activePriority is null)
                    {
                        activePriority = (index + 1).ToString();
                    }
                }
            }
            else
            {
                warnings.Add("Priority_Array no esta disponible para este objeto o dispositivo.");
            }

            var relinquishDefaultDiagnostic = ReadBacnetProperty(
                state,
                address,
                BacnetPropertyIds.PROP_RELINQUISH_DEFAULT,
                "Relinquish_Default");
            properties.Add(relinquishDefaultDiagnostic);
            if (relinquishDefaultDiagnostic.Success)
            {
                // Value is the first formatted element of the reply, or null when the reply had no
                // elements.
                relinquishDefault = relinquishDefaultDiagnostic.Value;
            }
            else
            {
                warnings.Add("Relinquish_Default no esta disponible para este objeto o dispositivo.");
            }
        }
        finally
        {
            state.Gate.Release();
        }

        return new BacnetTagDiagnosticsResult(
            plcId,
            tag.TagName,
            tag.Address,
            address.ObjectId.ToString(),
            DateTime.UtcNow,
            properties,
            priorityArray,
            activePriority,
            relinquishDefault,
            warnings);
    }

    public async Task<BacnetDiscoveryResult> DiscoverDevicesAsync(
        int localPort,
        int timeoutMs,
        CancellationToken ct)
    {
        // The local port is checked before any socket is created, because the transport binds to
        // it.
        if (localPort is < 1 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(localPort), "BACnet local UDP port must be between 1 and 65535.");
        }

        // The caller's timeout is kept within 1 to 15 seconds. For example, 500 becomes 1000 and
        // 30000 becomes 15000. This value is both the listening window and the client's request
        // timeout.
        var effectiveTimeoutMs = Math.Clamp(timeoutMs, 1000, 15000);
        var startedAt = DateTime.UtcNow;
        // IAm callbacks arrive from the client's receive side, so a concurrent dictionary is used.
        // Keying by device instance means repeated IAms from one device overwrite each other, and
        // the last address seen wins.
        var discovered = new ConcurrentDictionary<uint, BacnetDiscoveredDevice>();

        using var transport = new BacnetIpUdpProtocolTransport(
            localPort,
            false,
            false,
            1472);
        using var client = new BacnetClient(transport, effectiveTimeoutMs);

        void OnIam(BacnetClient _, BacnetAddress address, uint announcedDeviceId, uint maxApdu, BacnetSegmentations segmentation, ushort vendorId)
        {
            discovered[announcedDeviceId] = new BacnetDiscoveredDevice(
                announcedDeviceId,
                address.ToString()!,
                vendorId,
                maxApdu,
                segmentation.ToString());
        }

        client.OnIam += OnIam;
        try
        {
            client.Start();
            // WhoIs is sent with no range, asking every device that receives it to answer. Answers
            // are collected for the whole timeout; the method does not stop at the first reply.
            client.WhoIs();

            // Cancellation during this wait throws OperationCanceledException. The finally block
            // still unsubscribes the handler, and the using declarations dispose the client and
            // transport.
            await Task.Delay(effectiveTimeoutMs, ct);

            // The loop walks a snapshot because the handler stays attached and may still add
            // devices. Devices that arrive after the snapshot are returned without metadata.
            foreach (var device in discovered.ToArray())
            {
                var metadata = TryReadBacnetDeviceMetadata(client, device.Value);
                // Metadata is read one device after another, so total time grows with the number
                // of devices found. Any failure leaves that device with null metadata fields.
                discovered[device.Key] = device.Value with
                {
                    ObjectName = metadata.ObjectName,
                    VendorName = metadata.VendorName,
                    ModelName = metadata.ModelName,
                    FirmwareRevision = metadata.FirmwareRevision,
                    Location = metadata.Location,
                    Description = metadata.Description
                };
            }
        }
        finally
        {
            client.OnIam -= OnIam;
        }

        // The result is ordered by device instance, then by address ignoring case, so repeated
        // scans give a stable order.
        var result = discovered.Values
            .OrderBy(x => x.DeviceInstance)
            .ThenBy(x => x.Address, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return new BacnetDiscoveryResult(
            startedAt,
            DateTime.UtcNow,
            localPort,
            effectiveTimeoutMs,
            result);
    }

    public async Task<BacnetDeviceInspectionResult> InspectDeviceAsync(
        string address,
        uint deviceInstance,
        int localPort,
        int timeoutMs,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            throw new ArgumentException("BACnet device address is required", nameof(address));
        }

        // Instance 0 and anything at or above BacnetTagAddress.MaxInstance are rejected before a
        // socket is opened.
        if (deviceInstance is 0 or >= BacnetTagAddress.MaxInstance)
        {
            throw new ArgumentOutOfRangeException(nameof(deviceInstance), "BACnet device instance is out of range.");
        }

        if (localPort is < 1 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(localPort), "BACnet local UDP port must be between 1 and 65535.");
        }

        var effectiveTimeoutMs = Math.Clamp(timeoutMs, 1000, 15000);
        using var transport = new BacnetIpUdpProtocolTransport(
            localPort,
            false,
            false,
            1472);
        using var client = new BacnetClient(transport, effectiveTimeoutMs);

        client.Start();

        // The address string is passed straight to the library after trimming. No WhoIs lookup is
        // made here, unlike ConnectAsync.
        var bacnetAddress = new BacnetAddress(BacnetAddressTypes.IP, address.Trim());
        var deviceObjectId = new BacnetObjectId(BacnetObjectTypes.OBJECT_DEVICE, deviceInstance);
        var warnings = new List<string>();
        // ReadBacnetObjectList may throw IOException when the device does not return its
        // Object_List even by index. That error reaches the caller.
        var objects = ReadBacnetObjectList(client, bacnetAddress, deviceObjectId, warnings);
        // The summary leaves out the device object itself, but the total count and the detailed
        // list still include it.
        var objectSummaries = objects
            .Where(x => x.type != BacnetObjectTypes.OBJECT_DEVICE)
            .GroupBy(x => x.type.ToString())
            .OrderBy(x => x.Key)
            .Select(x => new BacnetObjectTypeSummary(x.Key, x.Count()))
            .ToList();

        return new BacnetDeviceInspectionResult(
            address.Trim(),
            deviceInstance,
            DateTime.UtcNow,
            objects.Count,
            objectSummaries,
            objects
                .OrderBy(x => x.type.ToString(), StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.instance)
                .Select(x => new BacnetObjectDiagnostic(x.type.ToString(), x.instance, x.ToString()))
                .ToList(),
            warnings);
    }

    /// <summary>
    /// Uses Convert, which rounds when narrowing. For example, a real value 21.5 read as Int16
    /// becomes 22, and out-of-range values throw OverflowException.
    /// </summary>
    private static object ConvertValue(object value, DataType dataType)
    {
        return dataType switch
        {
            DataType.Bool => Convert.ToBoolean(value),
            DataType.Int16 => Convert.ToInt16(value),
            DataType.UInt16 => Convert.ToUInt16(value),
            DataType.Int32 => Convert.ToInt32(value),
            DataType.UInt32 => Convert.ToUInt32(value),
            DataType.Real => Convert.ToSingle(value),
            DataType.Double => Convert.ToDouble(value),
            DataType.String => Convert.ToString(value) ?? string.Empty,
            _ => throw new NotSupportedException($"DataType no soportado: {dataType}")
        };
    }

    /// <summary>
    /// Reads one property for the diagnostics view and never throws. A false reply and an exception
    /// both become an unsuccessful entry with an empty value list and a reason text.
    /// </summary>
    private static BacnetPropertyDiagnostic ReadBacnetProperty(
        ConnectionState state,
        BacnetTagAddress address,
        BacnetPropertyIds propertyId,
        string propertyName)
    {
        try
        {
            if (!state.Client.ReadPropertyRequest(state.Address, address.ObjectId, propertyId, out var response))
            {
                return new BacnetPropertyDiagnostic(
                    propertyName,
                    false,
                    null,
                    Array.Empty<string>(),
                    "Device did not return the property.");
            }

            // Every element of the reply is formatted to a string. Value is the first element, and
            // Values holds all of them, which is how Priority_Array slots come through.
            var values = response.Select(FormatBacnetValue).ToList();
            return new BacnetPropertyDiagnostic(
                propertyName,
                true,
                values.FirstOrDefault(),
                values,
                null);
        }
        catch (Exception ex)
        {
            return new BacnetPropertyDiagnostic(propertyName, false, null, Array.Empty<string>(), ex.Message);
        }
    }

    /// <summary>
    /// Formats a BACnet value for display. A null becomes the literal text "null", which
    /// IsDisplayNull later recognizes. Array values are joined with ", ".
    /// </summary>
    private static string FormatBacnetValue(BacnetValue value)
    {
        if (value.Value is null)
        {
            return "null";
        }

        if (value.Value is Array values)
        {
            var parts = new List<string>();
            foreach (var item in values)
            {
                parts.Add(Convert.ToString(item) ?? "null");
            }

            return string.Join(", ", parts);
        }

        return Convert.ToString(value.Value) ?? "null";
    }

    /// <summary>
    /// Any exception, including one from building the address out of the announced string, becomes
    /// metadata with every field null, so one unreadable device cannot stop a scan.
    /// </summary>
    private static BacnetDeviceMetadata TryReadBacnetDeviceMetadata(
        BacnetClient client,
        BacnetDiscoveredDevice device)
    {
        try
        {
            var address = new BacnetAddress(BacnetAddressTypes.IP, device.Address);
            var objectId = new BacnetObjectId(BacnetObjectTypes.OBJECT_DEVICE, device.DeviceInstance);
            return ReadBacnetDeviceMetadata(client, address, objectId);
        }
        catch
        {
            return new BacnetDeviceMetadata(null, null, null, null, null, null);
        }
    }

    /// <summary>
    /// Reads several properties with a single ReadPropertyMultiple request. Each property that is
    /// missing, or every property if that request fails, is then read on its own. Every requested
    /// id ends up with a key; its value is null when nothing could be read.
    /// </summary>
    private static Dictionary<BacnetPropertyIds, string?> ReadBacnetProperties(
        BacnetClient client,
        BacnetAddress address,
        BacnetObjectId objectId,
        IReadOnlyList<BacnetPropertyIds> propertyIds)
    {
        var values = new Dictionary<BacnetPropertyIds, string?>();
        try
        {
            var references = propertyIds
                .Select(x => new BacnetPropertyReference((uint)x, uint.MaxValue))
                .ToList();

            if (client.ReadPropertyMultipleRequest(address, objectId, references, out var rpm))
            {
                foreach (var access in rpm)
                {
                    foreach (var item in access.values)
                    {
                        var property = (BacnetPropertyIds)item.property.propertyIdentifier;
                        // Only requested ids are kept, so extra properties in the reply are
                        // ignored.
                        if (propertyIds.Contains(property))
                        {
                            values[property] = FirstDisplayValue(item.value);
                        }
                    }
                }
            }
        }
        catch
        {
            // Fall back to single property reads for the missing values.
        }

        foreach (var propertyId in propertyIds)
        {
            if (!values.ContainsKey(propertyId))
            {
                values[propertyId] = ReadBacnetPropertyValue(client, address, objectId, propertyId);
            }
        }

        return values;
    }

    /// <summary>
    /// Returns the first formatted element of a single ReadProperty reply. It returns null for a
    /// false reply, an empty reply or any exception.
    /// </summary>
    private static string? ReadBacnetPropertyValue(
        BacnetClient client,
        BacnetAddress address,
        BacnetObjectId objectId,
        BacnetPropertyIds propertyId)
    {
        try
        {
            if (client.ReadPropertyRequest(address, objectId, propertyId, out var response))
            {
                return response.Count > 0 ? FormatBacnetValue(response[0]) : null;
            }
        }
        catch
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// Tries to read the whole Object_List in one request first. If that request fails or yields no
    /// object ids, the list is read element by element. Failures of single elements are recorded as
    /// warnings instead of thrown.
    /// </summary>
    private static List<BacnetObjectId> ReadBacnetObjectList(
        BacnetClient client,
        BacnetAddress address,
        BacnetObjectId deviceObjectId,
        List<string> warnings)
    {
        try
        {
            if (client.ReadPropertyRequest(
                    address,
                    deviceObjectId,
                    BacnetPropertyIds.PROP_OBJECT_LIST,
                    out var bulkResponse))
            {
                var bulkObjects = ExtractObjectIds(bulkResponse).ToList();
                if (bulkObjects.Count > 0)
                {
                    return bulkObjects;
                }
            }
        }
        catch (Exception ex)
        {
            // Only an exception produces this warning. A bulk read that returns false or yields no
            // ids falls through to indexed reads without a note.
            warnings.Add($"Bulk Object_List read failed; trying indexed reads. {ex.Message}");
        }

        var objects = new List<BacnetObjectId>();
        // The final argument is the array index. Index 0 of a BACnet array holds its element
        // count, and elements are numbered from 1.
        if (!client.ReadPropertyRequest(
                address,
                deviceObjectId,
                BacnetPropertyIds.PROP_OBJECT_LIST,
                out var countResponse,
                0,
                0))
        {
            throw new IOException($"BACnet device {deviceObjectId.instance} did not return Object_List.");
        }

        var count = Convert.ToUInt32(countResponse.FirstOrDefault().Value);
        // One request is sent per element. For example, a count of 250 means 250 round trips to
        // the device.
        for (uint index = 1; index <= count; index++)
        {
            if (!client.ReadPropertyRequest(
                    address,
                    deviceObjectId,
                    BacnetPropertyIds.PROP_OBJECT_LIST,
                    out var response,
                    0,
                    index))
            {
                warnings.Add($"Object_List item {index} did not respond.");
                continue;
            }

            objects.AddRange(ExtractObjectIds(response));
        }

        warnings.Add("Object_List was read by array index; this is slower but supports larger devices.");

        // Distinct removes object ids that appear more than once across the indexed replies.
        return objects.Distinct().ToList();
    }

    private static string? FirstDisplayValue(IList<BacnetValue> values)
    {
        if (values is null || values.Count == 0)
        {
            return null;
        }

        return FormatBacnetValue(values[0]);
    }

    /// <summary>
    /// Splits a ", "-joined display string back into trimmed parts and drops empty ones. For
    /// example, "a, b,,c" gives ["a","b","c"], and null or blank text gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> SplitBacnetDisplayValues(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Array.Empty<string>();
        }

        return value
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .ToArray();
    }

    /// <summary>
    /// A property matches if an entry equals its numeric id, its enum name, or its enum name with
    /// underscores removed, ignoring case. For example, "PROP_PRESENT_VALUE", "prop_present_value"
    /// and "PROPPRESENTVALUE" all match.
    /// </summary>
    private static bool PropertyListContains(IReadOnlyList<string> propertyList, BacnetPropertyIds propertyId)
    {
        if (propertyList.Count == 0)
        {
            return false;
        }

        var numericId = ((uint)propertyId).ToString();
        var enumName = propertyId.ToString();
        var compactEnumName = enumName.Replace("_", string.Empty, StringComparison.Ordinal);

        return propertyList.Any(x =>
            string.Equals(x, numericId, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(x, enumName, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(x.Replace("_", string.Empty, StringComparison.Ordinal), compactEnumName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Flattens one level of nesting: an object id directly, or object ids inside an array value.
    /// Any other values are skipped.
    /// </summary>
    private static IEnumerable<BacnetObjectId> ExtractObjectIds(IEnumerable<BacnetValue> values)
    {
        foreach (var value in values)
        {
            if (value.Value is BacnetObjectId objectId)
            {
                yield return objectId;
                continue;
            }

            if (value.Value is Array list)
            {
                foreach (var item in list)
                {
                    if (item is BacnetObjectId nestedObjectId)
                    {
                        yield return nestedObjectId;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Maps an object type to a tag prefix, a data type name and a writable flag. The writable
    /// prefixes are AO, AV, BO, BV, MO and MV, which are exactly the ones CreatePresentValue
    /// accepts. Types not listed map to null.
    /// </summary>
    private static BacnetObjectImportMapping? MapBacnetObject(BacnetObjectId objectId)
    {
        return objectId.type switch
        {
            BacnetObjectTypes.OBJECT_ANALOG_INPUT =>
                new BacnetObjectImportMapping("AI", "Real", false),
            BacnetObjectTypes.OBJECT_ANALOG_OUTPUT =>
                new BacnetObjectImportMapping("AO", "Real", true),
            BacnetObjectTypes.OBJECT_ANALOG_VALUE =>
                new BacnetObjectImportMapping("AV", "Real", true),
            BacnetObjectTypes.OBJECT_BINARY_INPUT =>
                new BacnetObjectImportMapping("BI", "Bool", false),
            BacnetObjectTypes.OBJECT_BINARY_OUTPUT =>
                new BacnetObjectImportMapping("BO", "Bool", true),
            BacnetObjectTypes.OBJECT_BINARY_VALUE =>
                new BacnetObjectImportMapping("BV", "Bool", true),
            BacnetObjectTypes.OBJECT_MULTI_STATE_INPUT =>
                new BacnetObjectImportMapping("MI", "UInt16", false),
            BacnetObjectTypes.OBJECT_MULTI_STATE_OUTPUT =>
                new BacnetObjectImportMapping("MO", "UInt16", true),
            BacnetObjectTypes.OBJECT_MULTI_STATE_VALUE =>
                new BacnetObjectImportMapping("MV", "UInt16", true),
            BacnetObjectTypes.OBJECT_CHARACTERSTRING_VALUE =>
                new BacnetObjectImportMapping("CSV", "String", false),
            _ => null
        };
    }

    private static string CreateBacnetTagName(string objectName, string fallbackPrefix, uint instance)
    {
        var source = string.IsNullOrWhiteSpace(objectName)
            ? $"{fallbackPrefix}{instance}"
            : objectName;
        // Every character that is not a letter or digit becomes a word break. Each word's first
        // letter is upper-cased and the rest is kept. For example, "Zone 1 temp-sp" becomes
        // "Zone1TempSp".
        var chars = source.Select(ch => char.IsLetterOrDigit(ch) ? ch : ' ').ToArray();
        var words = new string(chars).Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var code = string.Concat(words.Select(word => word.Length == 0
            ? string.Empty
            : char.ToUpperInvariant(word[0]) + word[1..]));

        // A name made only of symbols, such as "---", leaves no words, so the fallback prefix plus
        // the instance (for example "AI3") is used instead.
        return string.IsNullOrWhiteSpace(code) ? $"{fallbackPrefix}{instance}" : code;
    }

    private static bool IsDisplayNull(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ||
               string.Equals(value, "null", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A relinquish value is checked before the object type. It becomes a BACnet NULL, which clears
    /// this priority slot instead of writing a value.
    /// </summary>
    private static BacnetValue CreatePresentValue(BacnetTagAddress address, TagWriteRequest request)
    {
        var value = NormalizeJsonValue(request.Value);
        if (IsBacnetRelinquishValue(value))
        {
            return new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_NULL, null);
        }

        // The prefix picks the application tag: real for analog objects, enumerated 0 or 1 for
        // binary objects, and unsigned integer for multi-state objects.
        return address.Prefix switch
        {
            "AO" or "AV" => new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_REAL, Convert.ToSingle(value)),
            "BO" or "BV" => new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, ConvertToBacnetBinaryValue(value)),
            "MO" or "MV" => new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_UNSIGNED_INT, ConvertToBacnetMultiStateValue(value)),
            _ => throw new NotSupportedException("BACnet/IP beta writes only support AO/AV, BO/BV, and MO/MV Present_Value objects.")
        };
    }

    /// <summary>
    /// Turns a JsonElement from a deserialized request into a plain CLR value, and returns other
    /// values unchanged. Whole numbers become long and others become double, so 3 gives 3L and 3.5
    /// gives 3.5. Objects and arrays come back as their raw JSON text.
    /// </summary>
    private static object? NormalizeJsonValue(object? value)
    {
        if (value is not JsonElement element)
        {
            return value;
        }

        return element.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number when element.TryGetInt64(out var longValue) => longValue,
            JsonValueKind.Number when element.TryGetDouble(out var doubleValue) => doubleValue,
            JsonValueKind.Number => element.GetDecimal(),
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Null => null,
            JsonValueKind.Undefined => null,
            _ => element.GetRawText()
        };
    }

    /// <summary>
    /// A null value, or text that matches one of the keywords after trimming and ignoring case,
    /// means relinquish.
    /// </summary>
    private static bool IsBacnetRelinquishValue(object? value)
    {
        if (value is null)
        {
            return true;
        }

        var text = Convert.ToString(value)?.Trim();
        return string.Equals(text, "null", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(text, "relinquish", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(text, "release", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(text, "__BACNET_NULL__", StringComparison.OrdinalIgnoreCase);
    }

    private static uint NormalizeBacnetPriority(int? priority)
    {
        // A missing priority defaults to 8.
        var value = priority ?? 8;
        if (value is < 1 or > 16)
        {
            throw new ArgumentOutOfRangeException(nameof(priority), "BACnet write priority must be between 1 and 16.");
        }

        return (uint)value;
    }

    /// <summary>
    /// Accepts bools, the numbers 0 and 1, and the words false/off/inactive or true/on/active in
    /// any case. For example, a long 1 formats as "1" and gives 1, "Active" gives 1, and "2" throws
    /// FormatException.
    /// </summary>
    private static uint ConvertToBacnetBinaryValue(object? value)
    {
        if (value is bool boolValue)
        {
            return boolValue ? 1u : 0u;
        }

        var text = Convert.ToString(value)?.Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new FormatException("BACnet BV value cannot be empty.");
        }

        if (uint.TryParse(text, out var numericValue))
        {
            return numericValue <= 1
                ? numericValue
                : throw new FormatException("BACnet BV value must be 0/1 or false/true.");
        }

        return text.ToLowerInvariant() switch
        {
            "false" or "off" or "inactive" => 0,
            "true" or "on" or "active" => 1,
            _ => throw new FormatException("BACnet BV value must be 0/1 or false/true.")
        };
    }

    private static uint ConvertToBacnetMultiStateValue(object? value)
    {
        // Convert.ToUInt32 parses strings and rounds fractions, and throws on negative values. A
        // result of 0 is rejected because multi-state values are numbered from 1.
        var numericValue = Convert.ToUInt32(value);
        return numericValue >= 1
            ? numericValue
            : throw new FormatException("BACnet MV values are 1-based; use 1 or greater.");
    }

    /// <summary>
    /// Numeric types all receive a boxed int 0, whatever numeric type was requested.
    /// </summary>
    private static object GetDefaultValue(DataType dataType)
    {
        return dataType switch
        {
            DataType.Bool => false,
            DataType.String => string.Empty,
            _ => 0
        };
    }

    /// <summary>
    ///     Busca el dispositivo usando el BACnet/IP Device Instance configurado.
    /// </summary>
    private static async Task<BacnetAddress> DiscoverDeviceAsync(
        BacnetClient client,
        BacnetAddress configuredAddress,
        uint deviceInstance,
        int timeoutMs,
        CancellationToken ct)
    {
        // Continuations run asynchronously, so the awaiting code does not resume inside the IAm
        // callback on the client's receive path.
        var discovered = new TaskCompletionSource<BacnetAddress>(TaskCreationOptions.RunContinuationsAsynchronously);

        void OnIam(BacnetClient sender, BacnetAddress address, uint announcedDeviceId, uint maxApdu, BacnetSegmentations segmentation, ushort vendorId)
        {
            // IAms from other devices are ignored. If the target answers more than once,
            // TrySetResult keeps the first address.
            if (announcedDeviceId == deviceInstance)
            {
                discovered.TrySetResult(address);
            }
        }

        client.OnIam += OnIam;
        try
        {
            client.WhoIs();
            // The wait is at least 1000 ms. A timeout is turned into an IOException, while
            // cancellation propagates as OperationCanceledException.
            return await discovered.Task
                .WaitAsync(TimeSpan.FromMilliseconds(Math.Max(timeoutMs, 1000)), ct);
        }
        catch (TimeoutException)
        {
            throw new IOException($"El dispositivo BACnet/IP {deviceInstance} no respondio a WhoIs/IAm. Destino configurado: {configuredAddress}");
        }
        finally
        {
            // The handler is removed on every path, so later IAms cannot touch a completed or
            // abandoned task.
            client.OnIam -= OnIam;
        }
    }

    private sealed class ConnectionState : IDisposable
    {
        public required BacnetClient Client { get; init; }
        public required BacnetAddress Address { get; init; }
        public required BacnetIpDriverSettings Settings { get; init; }
        /// <summary>
        /// The single-slot semaphore that serializes every request on Client. It is shared by
        /// reads, writes and diagnostics for this connection.
        /// </summary>
        public required SemaphoreSlim Gate { get; init; }
        public DateTime LastConnectedUtc { get; init; }
        public DateTime? LastDisconnectedUtc { get; set; }
        /// <summary>
        /// Holds the message of the most recent failed tag read. It is reported through
        /// GetConnectionStatusAsync and is never cleared by a later successful read.
        /// </summary>
        public string? LastError { get; set; }

        /// <summary>
        /// IsConnected is cleared first, so callers still holding this state see it as
        /// disconnected. The client is then disposed; the gate is not, so a call still holding or
        /// awaiting it can release it.
        /// </summary>
        public void Dispose()
        {
            IsConnected = false;
            Client.Dispose();
        }

        /// <summary>
        /// Starts true when the state is created and is cleared only by Dispose.
        /// </summary>
        public bool IsConnected { get; set; } = true;
    }

    /// <summary>
    /// The result of MapBacnetObject: tag prefix, data type name and whether Present_Value may be
    /// written.
    /// </summary>
    private readonly record struct BacnetObjectImportMapping(
        string Prefix,
        string DataType,
        bool Writable);

    /// <summary>
    /// Descriptive device properties shown in discovery results. Each field is null when it could
    /// not be read.
    /// </summary>
    private sealed record BacnetDeviceMetadata(
        string? ObjectName,
        string? VendorName,
        string? ModelName,
        string? FirmwareRevision,
        string? Location,
        string? Description);
}
