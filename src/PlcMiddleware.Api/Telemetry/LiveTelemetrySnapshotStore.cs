/*
 * Keeps the latest value of each tag for each PLC in memory. Record merges a batch into the PLC's
 * entry, and GetValues reads that entry back as a list sorted by tag name. Both PLC ids and tag
 * names match without regard to case.
 */
using System.Collections.Concurrent;
using PlcMiddleware.Core.Models.Telemetry;

namespace PlcMiddleware.Api.Telemetry;

public sealed class LiveTelemetrySnapshotStore : ILiveTelemetrySnapshotStore
{
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, TagValue>> _values =
        new(StringComparer.OrdinalIgnoreCase);

    public void Record(string plcId, IReadOnlyList<TagValue> values)
    {
        var plcValues = _values.GetOrAdd(plcId, _ => new ConcurrentDictionary<string, TagValue>(StringComparer.OrdinalIgnoreCase));
        // A later value with the same tag name overwrites the earlier one, including within one
        // batch, so only the last one is kept.
        foreach (var value in values)
            plcValues[value.TagName] = value;
    }

    public IReadOnlyList<TagValue> GetValues(string plcId)
    {
        // An unknown PLC gives an empty list, not null.
        if (!_values.TryGetValue(plcId, out var plcValues))
            return [];

        return plcValues.Values
            .OrderBy(value => value.TagName)
            .ToList();
    }
}
