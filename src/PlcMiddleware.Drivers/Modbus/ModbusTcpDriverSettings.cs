/*
 * Holds the options a Modbus connection uses: unit id, default string length in registers, and
 * byte and word swap flags. Parse builds them from whatever form the configuration holds and falls
 * back to defaults when the input is null or cannot be bound.
 */
using System.Text.Json;
using PlcMiddleware.Drivers.Common;

namespace PlcMiddleware.Drivers.Modbus;

public sealed class ModbusTcpDriverSettings
{
    public byte UnitId { get; set; } = 1;
    public int DefaultStringLengthRegisters { get; set; } = 16;

    public bool SwapBytes { get; set; }
    public bool SwapWords { get; set; }

    public static ModbusTcpDriverSettings Parse(object? driverSettings)
    {
        if (driverSettings is null)
        {
            return new ModbusTcpDriverSettings();
        }

        if (driverSettings is JsonElement je)
        {
            // Default serializer options are used, so JSON property names must match exactly, case
            // included.
            return JsonSerializer.Deserialize<ModbusTcpDriverSettings>(je.GetRawText()) ?? new ModbusTcpDriverSettings();
        }

        if (driverSettings is ModbusTcpDriverSettings direct)
        {
            return direct;
        }

        try
        {
            return DriverSettingsBinder.Bind<ModbusTcpDriverSettings>(driverSettings);
        }
        catch
        {
            return new ModbusTcpDriverSettings();
        }
    }
}
