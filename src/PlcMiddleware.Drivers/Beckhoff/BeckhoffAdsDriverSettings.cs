/*
 * Turns the loosely typed DriverSettings value into ADS settings and never returns null. Null
 * input or input that fails to bind falls back to the defaults: an empty target id and port 851.
 */
using System.Text.Json;
using PlcMiddleware.Drivers.Common;

namespace PlcMiddleware.Drivers.Beckhoff;

public sealed class BeckhoffAdsDriverSettings
{
    public static BeckhoffAdsDriverSettings Parse(object? driverSettings)
    {
        if (driverSettings is null)
        {
            return new BeckhoffAdsDriverSettings();
        }

        if (driverSettings is JsonElement element)
        {
            // The default serializer options are used, so property names must match case exactly,
            // as in "AmsPort". A JSON null also yields the defaults.
            return JsonSerializer.Deserialize<BeckhoffAdsDriverSettings>(element.GetRawText()) ?? new BeckhoffAdsDriverSettings();
        }

        if (driverSettings is BeckhoffAdsDriverSettings typed)
        {
            return typed;
        }

        // Other objects are bound by name so dictionaries, anonymous or foreign types with matching
        // property names map over.
        try
        {
            return DriverSettingsBinder.Bind<BeckhoffAdsDriverSettings>(driverSettings);
        }
        catch
        {
            return new BeckhoffAdsDriverSettings();
        }
    }

    public string TargetAmsNetId { get; set; } = string.Empty;
    public int AmsPort { get; set; } = 851;
}
