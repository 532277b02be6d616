/*
 * Turns the loosely typed driver settings of a connection into Allen-Bradley options: null gives
 * defaults, a JsonElement is deserialized, an instance is returned unchanged, and other objects
 * are bound, falling back to defaults.
 */
using System.Text.Json;
using PlcMiddleware.Drivers.Common;

namespace PlcMiddleware.Drivers.AllenBradley;

public sealed class AllenBradleyDriverSettings
{
    public string Path { get; set; } = "1,0";
    public string PlcKind { get; set; } = "ControlLogix";
    public bool UseConnectedMessaging { get; set; } = true;
    public bool AllowPacking { get; set; } = true;

    public static AllenBradleyDriverSettings Parse(object? driverSettings)
    {
        if (driverSettings is null)
            return new AllenBradleyDriverSettings();

        if (driverSettings is JsonElement element)
            return JsonSerializer.Deserialize<AllenBradleyDriverSettings>(element.GetRawText()) ?? new AllenBradleyDriverSettings();

        if (driverSettings is AllenBradleyDriverSettings typed)
            return typed;

        // Any other object is bound by name, so only properties whose names match these settings
        // carry over.
        try
        {
            return DriverSettingsBinder.Bind<AllenBradleyDriverSettings>(driverSettings);
        }
        catch
        {
            return new AllenBradleyDriverSettings();
        }
    }
}
