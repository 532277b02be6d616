// Stand-in for the BACnet library (namespace System.IO.BACnet, BACnet/IP client), written from the callers: it simulates
// a BACnet/IP network in-process, no UDP is sent. Two devices answer Who-Is from any started client:
//   device 1001 "Sim AHU-1" at 127.0.0.1:47808 and device 1002 "Sim Boiler-1" at 127.0.0.1:47809,
// each holding AI:1, AO:1, AV:1, AV:2, BI:1, BO:1, BV:1 and MV:1. A request to an address with no device, or for an
// object or property the device does not hold, returns false (as a real client does after its timeout).
// Present_Value of AO/AV/BO/BV/MV is the highest-priority non-null Priority_Array slot, else Relinquish_Default;
// WriteProperty Present_Value fills (or, with a NULL value, relinquishes) the slot at WritePriority (0 means 16).
// Enum numbers follow the BACnet standard (ASHRAE 135).
using System.Net;

namespace System.IO.BACnet;

public enum BacnetAddressTypes { IP }

public enum BacnetSegmentations { SEGMENTATION_NONE = 3 }

public enum BacnetApplicationTags
{
    BACNET_APPLICATION_TAG_NULL = 0,
    BACNET_APPLICATION_TAG_UNSIGNED_INT = 2,
    BACNET_APPLICATION_TAG_REAL = 4,
    BACNET_APPLICATION_TAG_CHARACTER_STRING = 7,
    BACNET_APPLICATION_TAG_BIT_STRING = 8,
    BACNET_APPLICATION_TAG_ENUMERATED = 9,
    BACNET_APPLICATION_TAG_OBJECT_ID = 12,
}

public enum BacnetObjectTypes : uint
{
    OBJECT_ANALOG_INPUT = 0,
    OBJECT_ANALOG_OUTPUT = 1,
    OBJECT_ANALOG_VALUE = 2,
    OBJECT_BINARY_INPUT = 3,
    OBJECT_BINARY_OUTPUT = 4,
    OBJECT_BINARY_VALUE = 5,
    OBJECT_DEVICE = 8,
    OBJECT_MULTI_STATE_INPUT = 13,
    OBJECT_MULTI_STATE_OUTPUT = 14,
    OBJECT_MULTI_STATE_VALUE = 19,
    OBJECT_CHARACTERSTRING_VALUE = 40,
}

public enum BacnetPropertyIds : uint
{
    PROP_DESCRIPTION = 28,
    PROP_FIRMWARE_REVISION = 44,
    PROP_LOCATION = 58,
    PROP_MODEL_NAME = 70,
    PROP_OBJECT_LIST = 76,
    PROP_OBJECT_NAME = 77,
    PROP_PRESENT_VALUE = 85,
    PROP_PRIORITY_ARRAY = 87,
    PROP_RELIABILITY = 103,
    PROP_RELINQUISH_DEFAULT = 104,
    PROP_STATUS_FLAGS = 111,
    PROP_UNITS = 117,
    PROP_VENDOR_NAME = 121,
}

public record struct BacnetObjectId
{
    public BacnetObjectTypes type;
    public uint instance;

    public BacnetObjectId(BacnetObjectTypes type, uint instance)
    {
        this.type = type;
        this.instance = instance;
    }

    public override string ToString() => $"{type}:{instance}";
}

public struct BacnetValue
{
    public BacnetApplicationTags Tag;
    public object? Value;

    public BacnetValue(BacnetApplicationTags tag, object? value)
    {
        Tag = tag;
        Value = value;
    }
}

public struct BacnetPropertyReference
{
    public uint propertyIdentifier;
    public uint propertyArrayIndex;

    public BacnetPropertyReference(uint propertyIdentifier, uint arrayIndex)
    {
        this.propertyIdentifier = propertyIdentifier;
        propertyArrayIndex = arrayIndex;
    }
}

public struct BacnetPropertyValue
{
    public BacnetPropertyReference property;
    public IList<BacnetValue> value;
}

public struct BacnetReadAccessResult
{
    public IList<BacnetPropertyValue> values;
}

public sealed class BacnetAddress
{
    private const int DefaultPort = 47808;
    private readonly IPEndPoint _endPoint;

    public BacnetAddress(BacnetAddressTypes type, string address)
    {
        if (!IPEndPoint.TryParse(address.Trim(), out var endPoint))
        {
            throw new FormatException($"'{address}' is not a BACnet/IP address (ip:port).");
        }

        _endPoint = endPoint.Port == 0 ? new IPEndPoint(endPoint.Address, DefaultPort) : endPoint;
    }

    public override string ToString() => _endPoint.ToString();
}

public sealed class BacnetIpUdpProtocolTransport : IDisposable
{
    /// <summary>
    /// Only the port range is checked, and the other arguments are ignored. No UDP socket is ever
    /// opened, whereas the library's transport binds a socket when the client is started.
    /// </summary>
    public BacnetIpUdpProtocolTransport(int port, bool useExclusivePort, bool dontFragment, int maxPayload)
    {
        if (port is < 0 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(port));
        }
    }

    public void Dispose()
    {
    }
}

public sealed class BacnetClient : IDisposable
{
    private const uint WholeArray = uint.MaxValue;

    private readonly BacnetIpUdpProtocolTransport _transport;
    private bool _running;

    public delegate void IamHandler(BacnetClient sender, BacnetAddress adr, uint deviceId, uint maxAPDU, BacnetSegmentations segmentation, ushort vendorId);

    public event IamHandler? OnIam;

    /// <summary>
    /// The timeout is not used, so a request to an address with no simulated device fails at once
    /// instead of after the timeout as in the library.
    /// </summary>
    public BacnetClient(BacnetIpUdpProtocolTransport transport, int timeout)
    {
        _transport = transport;
    }

    public uint WritePriority { get; set; }

    public void Start() => _running = true;

    /// <summary>
    /// OnIam handlers run synchronously on the caller's thread before WhoIs returns, one call per
    /// simulated device. The library instead broadcasts a request and raises OnIam later from its
    /// receive thread as replies arrive.
    /// </summary>
    public void WhoIs()
    {
        if (!_running)
        {
            return;
        }

        foreach (var device in SimulatedNetwork.Devices.Values)
        {
            OnIam?.Invoke(this, new BacnetAddress(BacnetAddressTypes.IP, device.Address), device.Instance, 1476, BacnetSegmentations.SEGMENTATION_NONE, SimulatedNetwork.VendorId);
        }
    }

    public bool ReadPropertyRequest(BacnetAddress adr, BacnetObjectId objectId, BacnetPropertyIds propertyId, out IList<BacnetValue> valueList, byte invokeId = 0, uint arrayIndex = WholeArray)
    {
        valueList = Array.Empty<BacnetValue>();
        lock (SimulatedNetwork.Sync)
        {
            return Find(adr, objectId) is { } obj && obj.TryRead(propertyId, arrayIndex, out valueList);
        }
    }

    public bool ReadPropertyMultipleRequest(BacnetAddress adr, BacnetObjectId objectId, IList<BacnetPropertyReference> propertyIdAndArrayIndex, out IList<BacnetReadAccessResult> values)
    {
        values = Array.Empty<BacnetReadAccessResult>();
        lock (SimulatedNetwork.Sync)
        {
            if (Find(adr, objectId) is not { } obj)
            {
                return false;
            }

            // Properties the object does not hold are left out of the reply.
            var results = new List<BacnetPropertyValue>();
            foreach (var reference in propertyIdAndArrayIndex)
            {
                if (obj.TryRead((BacnetPropertyIds)reference.propertyIdentifier, reference.propertyArrayIndex, out var list))
                {
                    results.Add(new BacnetPropertyValue { property = reference, value = list });
                }
            }

            values = [new BacnetReadAccessResult { values = results }];
            return true;
        }
    }

    public bool WritePropertyRequest(BacnetAddress adr, BacnetObjectId objectId, BacnetPropertyIds propertyId, IEnumerable<BacnetValue> valueList)
    {
        var priority = WritePriority == 0 ? 16 : WritePriority;
        lock (SimulatedNetwork.Sync)
        {
            return Find(adr, objectId) is { } obj
                && propertyId == BacnetPropertyIds.PROP_PRESENT_VALUE
                && priority <= 16
                && valueList.ToList() is [var value]
                && obj.TryCommand((int)priority, value);
        }
    }

    public void Dispose()
    {
        _running = false;
        _transport.Dispose();
    }

    private SimulatedObject? Find(BacnetAddress adr, BacnetObjectId objectId)
    {
        if (!_running || !SimulatedNetwork.Devices.TryGetValue(adr.ToString(), out var device))
        {
            return null;
        }

        return device.Objects.GetValueOrDefault(objectId);
    }
}

internal sealed class SimulatedObject
{
    // A property holds one BacnetValue, or a BacnetValue[] for array properties (Priority_Array, Object_List).
    public readonly Dictionary<BacnetPropertyIds, object> Properties = new();
    public BacnetApplicationTags ValueTag;

    private bool Commandable => Properties.ContainsKey(BacnetPropertyIds.PROP_PRIORITY_ARRAY);

    public bool TryRead(BacnetPropertyIds propertyId, uint arrayIndex, out IList<BacnetValue> values)
    {
        values = Array.Empty<BacnetValue>();
        var stored = propertyId == BacnetPropertyIds.PROP_PRESENT_VALUE && Commandable
            ? ActiveValue()
            : Properties.GetValueOrDefault(propertyId);

        switch (stored)
        {
            case BacnetValue single when arrayIndex == uint.MaxValue:
                values = [single];
                return true;
            case BacnetValue[] array when arrayIndex == uint.MaxValue:
                values = array.ToList();
                return true;
            case BacnetValue[] array when arrayIndex == 0:
                values = [new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_UNSIGNED_INT, (uint)array.Length)];
                return true;
            case BacnetValue[] array when arrayIndex <= array.Length:
                values = [array[arrayIndex - 1]];
                return true;
            default:
                return false;
        }
    }

    public bool TryCommand(int priority, BacnetValue value)
    {
        if (!Commandable)
        {
            return false;
        }

        var slots = (BacnetValue[])Properties[BacnetPropertyIds.PROP_PRIORITY_ARRAY];
        if (value.Tag == BacnetApplicationTags.BACNET_APPLICATION_TAG_NULL)
        {
            slots[priority - 1] = new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_NULL, null);
            return true;
        }

        if (value.Tag != ValueTag || value.Value is null)
        {
            return false;
        }

        try
        {
            var converted = ValueTag == BacnetApplicationTags.BACNET_APPLICATION_TAG_REAL
                ? (object)Convert.ToSingle(value.Value)
                : Convert.ToUInt32(value.Value);
            // Binary objects hold 0 (inactive) or 1 (active); multi-state objects count states from 1.
            var inRange = ValueTag switch
            {
                BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED => (uint)converted <= 1,
                BacnetApplicationTags.BACNET_APPLICATION_TAG_UNSIGNED_INT => (uint)converted >= 1,
                _ => true
            };
            if (!inRange)
            {
                return false;
            }

            slots[priority - 1] = new BacnetValue(ValueTag, converted);
            return true;
        }
        catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException)
        {
            return false;
        }
    }

    private BacnetValue ActiveValue()
    {
        var slots = (BacnetValue[])Properties[BacnetPropertyIds.PROP_PRIORITY_ARRAY];
        foreach (var slot in slots)
        {
            if (slot.Tag != BacnetApplicationTags.BACNET_APPLICATION_TAG_NULL)
            {
                return slot;
            }
        }

        return (BacnetValue)Properties[BacnetPropertyIds.PROP_RELINQUISH_DEFAULT];
    }
}

internal sealed class SimulatedDevice(uint instance, string address)
{
    public uint Instance { get; } = instance;
    public string Address { get; } = address;
    public Dictionary<BacnetObjectId, SimulatedObject> Objects { get; } = new();
}

internal static class SimulatedNetwork
{
    public const ushort VendorId = 999;
    private const uint Celsius = 62, Percent = 98, NoUnits = 95;

    public static readonly object Sync = new();
    public static readonly Dictionary<string, SimulatedDevice> Devices = new();

    static SimulatedNetwork()
    {
        var ahu = AddDevice(1001, "127.0.0.1:47808", "Sim AHU-1", "AHU-1000", "Plant room, level 1", "Simulated air handling unit");
        AddObject(ahu, BacnetObjectTypes.OBJECT_ANALOG_INPUT, 1, "Supply Air Temp", "Supply air temperature", 18.5f, Celsius);
        AddObject(ahu, BacnetObjectTypes.OBJECT_ANALOG_OUTPUT, 1, "Cooling Valve", "Chilled water valve position", 0f, Percent);
        AddObject(ahu, BacnetObjectTypes.OBJECT_ANALOG_VALUE, 1, "Zone Temp Setpoint", "Zone temperature setpoint", 21f, Celsius);
        AddObject(ahu, BacnetObjectTypes.OBJECT_ANALOG_VALUE, 2, "Fan Speed Setpoint", "Supply fan speed setpoint", 60f, Percent);
        AddObject(ahu, BacnetObjectTypes.OBJECT_BINARY_INPUT, 1, "Filter Alarm", "Dirty filter switch", 0u, NoUnits);
        AddObject(ahu, BacnetObjectTypes.OBJECT_BINARY_OUTPUT, 1, "Supply Fan Command", "Supply fan start/stop", 0u, NoUnits);
        AddObject(ahu, BacnetObjectTypes.OBJECT_BINARY_VALUE, 1, "Occupied Mode", "Occupancy schedule override", 1u, NoUnits);
        AddObject(ahu, BacnetObjectTypes.OBJECT_MULTI_STATE_VALUE, 1, "Operating Mode", "1 Off, 2 Heat, 3 Cool, 4 Auto", 1u, NoUnits);

        var boiler = AddDevice(1002, "127.0.0.1:47809", "Sim Boiler-1", "BLR-200", "Boiler room, basement", "Simulated hot water boiler");
        AddObject(boiler, BacnetObjectTypes.OBJECT_ANALOG_INPUT, 1, "Hot Water Supply Temp", "Hot water supply temperature", 72.5f, Celsius);
        AddObject(boiler, BacnetObjectTypes.OBJECT_ANALOG_OUTPUT, 1, "Burner Firing Rate", "Burner modulation", 0f, Percent);
        AddObject(boiler, BacnetObjectTypes.OBJECT_ANALOG_VALUE, 1, "Hot Water Setpoint", "Hot water supply setpoint", 70f, Celsius);
        AddObject(boiler, BacnetObjectTypes.OBJECT_ANALOG_VALUE, 2, "Outdoor Reset Limit", "Outdoor air reset limit", 15f, Celsius);
        AddObject(boiler, BacnetObjectTypes.OBJECT_BINARY_INPUT, 1, "Flame Detected", "Flame safeguard status", 1u, NoUnits);
        AddObject(boiler, BacnetObjectTypes.OBJECT_BINARY_OUTPUT, 1, "Boiler Enable", "Boiler enable command", 0u, NoUnits);
        AddObject(boiler, BacnetObjectTypes.OBJECT_BINARY_VALUE, 1, "Pump Lead Select", "Lead pump selection", 0u, NoUnits);
        AddObject(boiler, BacnetObjectTypes.OBJECT_MULTI_STATE_VALUE, 1, "Boiler Stage", "1 Off, 2 Low fire, 3 High fire", 1u, NoUnits);
    }

    private static SimulatedDevice AddDevice(uint instance, string address, string name, string model, string location, string description)
    {
        var device = new SimulatedDevice(instance, address);
        var obj = new SimulatedObject();
        obj.Properties[BacnetPropertyIds.PROP_OBJECT_NAME] = Text(name);
        obj.Properties[BacnetPropertyIds.PROP_VENDOR_NAME] = Text("PlcMiddleware Simulator");
        obj.Properties[BacnetPropertyIds.PROP_MODEL_NAME] = Text(model);
        obj.Properties[BacnetPropertyIds.PROP_FIRMWARE_REVISION] = Text("1.0.0");
        obj.Properties[BacnetPropertyIds.PROP_LOCATION] = Text(location);
        obj.Properties[BacnetPropertyIds.PROP_DESCRIPTION] = Text(description);
        Register(device, new BacnetObjectId(BacnetObjectTypes.OBJECT_DEVICE, instance), obj);
        Devices[address] = device;
        return device;
    }

    private static void AddObject(SimulatedDevice device, BacnetObjectTypes type, uint instance, string name, string description, object value, uint units)
    {
        var valueTag = value is float
            ? BacnetApplicationTags.BACNET_APPLICATION_TAG_REAL
            : type == BacnetObjectTypes.OBJECT_MULTI_STATE_VALUE
                ? BacnetApplicationTags.BACNET_APPLICATION_TAG_UNSIGNED_INT
                : BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED;
        var obj = new SimulatedObject { ValueTag = valueTag };
        obj.Properties[BacnetPropertyIds.PROP_OBJECT_NAME] = Text(name);
        obj.Properties[BacnetPropertyIds.PROP_DESCRIPTION] = Text(description);
        obj.Properties[BacnetPropertyIds.PROP_STATUS_FLAGS] = new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_BIT_STRING, "0000");
        obj.Properties[BacnetPropertyIds.PROP_RELIABILITY] = new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, 0u);
        obj.Properties[BacnetPropertyIds.PROP_UNITS] = new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, units);
        if (type is BacnetObjectTypes.OBJECT_ANALOG_INPUT or BacnetObjectTypes.OBJECT_BINARY_INPUT)
        {
            obj.Properties[BacnetPropertyIds.PROP_PRESENT_VALUE] = new BacnetValue(valueTag, value);
        }
        else
        {
            obj.Properties[BacnetPropertyIds.PROP_PRIORITY_ARRAY] = Enumerable.Repeat(new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_NULL, null), 16).ToArray();
            obj.Properties[BacnetPropertyIds.PROP_RELINQUISH_DEFAULT] = new BacnetValue(valueTag, value);
        }

        Register(device, new BacnetObjectId(type, instance), obj);
    }

    private static void Register(SimulatedDevice device, BacnetObjectId id, SimulatedObject obj)
    {
        device.Objects[id] = obj;
        var deviceObject = device.Objects[new BacnetObjectId(BacnetObjectTypes.OBJECT_DEVICE, device.Instance)];
        deviceObject.Properties[BacnetPropertyIds.PROP_OBJECT_LIST] = device.Objects.Keys
            .Select(x => new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_OBJECT_ID, x))
            .ToArray();
    }

    private static BacnetValue Text(string text) => new(BacnetApplicationTags.BACNET_APPLICATION_TAG_CHARACTER_STRING, text);
}
