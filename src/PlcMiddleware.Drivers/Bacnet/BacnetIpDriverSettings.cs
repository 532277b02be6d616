/*
 * Reads the BACnet device instance from a connection's driver settings, falling back to defaults
 * for null input, malformed JSON or failed binding.
 */
using System.Text.Json;
using PlcMiddleware.Drivers.Common;

namespace PlcMiddleware.Drivers.Bacnet;

public sealed class BacnetIpDriverSettings
{
    public uint DeviceInstance { get; set; }

    public static BacnetIpDriverSettings Parse(object? driverSettings)
    {
        if (driverSettings is null)
            return new BacnetIpDriverSettings();

        if (driverSettings is JsonElement element)
        {
            try
            {
                return JsonSerializer.Deserialize<BacnetIpDriverSettings>(element.GetRawText()) ?? new BacnetIpDriverSettings();
            }
            catch (JsonException)
            {
                return new BacnetIpDriverSettings();
            }
        }

        if (driverSettings is BacnetIpDriverSettings typed)
            return typed;

        try
        {
            return DriverSettingsBinder.Bind<BacnetIpDriverSettings>(driverSettings);
        }
        catch
        {
            return new BacnetIpDriverSettings();
        }
    }
}
