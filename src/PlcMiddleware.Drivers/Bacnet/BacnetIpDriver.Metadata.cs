using System.Globalization;
using System.IO.BACnet;

namespace PlcMiddleware.Drivers.Bacnet;

public sealed partial class BacnetIpDriver
{
    private static readonly BacnetPropertyIds[] DeviceMetadataProperties =
    [
        BacnetPropertyIds.PROP_OBJECT_NAME,
        BacnetPropertyIds.PROP_VENDOR_NAME,
        BacnetPropertyIds.PROP_MODEL_NAME,
        BacnetPropertyIds.PROP_FIRMWARE_REVISION,
        BacnetPropertyIds.PROP_LOCATION,
        BacnetPropertyIds.PROP_DESCRIPTION
    ];

    /// <summary>
    /// Unreadable properties, and properties the device reports as BACnet NULL, come back as null;
    /// ReadBacnetProperties already swallows per-property failures.
    /// </summary>
    private static BacnetDeviceMetadata ReadBacnetDeviceMetadata(
        BacnetClient client,
        BacnetAddress address,
        BacnetObjectId objectId)
    {
        var values = ReadBacnetProperties(client, address, objectId, DeviceMetadataProperties);

        string? Get(BacnetPropertyIds propertyId) =>
            values.TryGetValue(propertyId, out var value) && !IsDisplayNull(value) ? value : null;

        return new BacnetDeviceMetadata(
            Get(BacnetPropertyIds.PROP_OBJECT_NAME),
            Get(BacnetPropertyIds.PROP_VENDOR_NAME),
            Get(BacnetPropertyIds.PROP_MODEL_NAME),
            Get(BacnetPropertyIds.PROP_FIRMWARE_REVISION),
            Get(BacnetPropertyIds.PROP_LOCATION),
            Get(BacnetPropertyIds.PROP_DESCRIPTION));
    }

    /// <summary>
    /// A tag address "KIND:instance" as ConfigurationValidator accepts it, e.g. "AV:1" (kind is
    /// case-insensitive). Parse throws ArgumentException when blank and FormatException otherwise;
    /// ReadAsync turns that into a Bad value and WriteAsync into a failed write, while
    /// ReadDiagnosticsAsync lets it propagate.
    /// </summary>
    private sealed record BacnetTagAddress(string Prefix, BacnetObjectId ObjectId)
    {
        // An object identifier carries the instance in 22 bits; larger numbers cannot be encoded.
        public const uint MaxInstance = 4_194_303;

        public static BacnetTagAddress Parse(string address)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(address);

            var parts = address.Trim().ToUpperInvariant().Split(':');
            if (parts.Length != 2 ||
                !uint.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var instance))
            {
                throw new FormatException($"Invalid BACnet address '{address}'. Expected KIND:instance, e.g. AV:1.");
            }

            if (instance > MaxInstance)
            {
                throw new FormatException($"BACnet object instance {instance} in '{address}' is out of range (0..{MaxInstance}).");
            }

            var prefix = parts[0];
            var objectType = prefix switch
            {
                "AI" => BacnetObjectTypes.OBJECT_ANALOG_INPUT,
                "AO" => BacnetObjectTypes.OBJECT_ANALOG_OUTPUT,
                "AV" => BacnetObjectTypes.OBJECT_ANALOG_VALUE,
                "BI" => BacnetObjectTypes.OBJECT_BINARY_INPUT,
                "BO" => BacnetObjectTypes.OBJECT_BINARY_OUTPUT,
                "BV" => BacnetObjectTypes.OBJECT_BINARY_VALUE,
                "MI" => BacnetObjectTypes.OBJECT_MULTI_STATE_INPUT,
                "MO" => BacnetObjectTypes.OBJECT_MULTI_STATE_OUTPUT,
                "MV" => BacnetObjectTypes.OBJECT_MULTI_STATE_VALUE,
                "CSV" => BacnetObjectTypes.OBJECT_CHARACTERSTRING_VALUE,
                _ => throw new FormatException(
                    $"Unsupported BACnet object kind '{prefix}' in '{address}'. Use AI, AO, AV, BI, BO, BV, MI, MO, MV or CSV.")
            };

            return new BacnetTagAddress(prefix, new BacnetObjectId(objectType, instance));
        }
    }
}
