using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace PlcMiddleware.Drivers.Common;

/// <summary>
/// Binds PlcConnectionOptions.DriverSettings the way configuration binds: keys ignore case and each
/// value is read from its text, so "7" from appsettings.json (the binder stores `object` values as
/// strings), a JsonElement 7 from a request body or the stored configuration, "true" and enum names
/// or numbers all work. A value that does not convert throws.
/// </summary>
internal static class DriverSettingsBinder
{
    public static T Bind<T>(object driverSettings) where T : new()
    {
        var pairs = driverSettings as IEnumerable<KeyValuePair<string, object?>>
            ?? JsonSerializer.Deserialize<Dictionary<string, object?>>(JsonSerializer.Serialize(driverSettings))!;

        return new ConfigurationBuilder()
            .AddInMemoryCollection(pairs.Select(pair => KeyValuePair.Create(pair.Key, pair.Value?.ToString())))
            .Build()
            .Get<T>() ?? new T();
    }
}
