using System.Text.Json;

namespace PlcMiddleware.Drivers.Common;

/// <summary>
/// Unwraps a JsonElement (what System.Text.Json makes of an `object` value) so Convert can handle
/// it: true/false, long for integral numbers, double otherwise, text, null; other values pass as
/// they are.
/// </summary>
internal static class JsonValueNormalizer
{
    public static object? Normalize(object? value) => value is not JsonElement element
        ? value
        : element.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => element.TryGetInt64(out var integral) ? integral : element.GetDouble(),
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Null => null,
            _ => element.GetRawText()
        };
}
