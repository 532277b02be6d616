// Stand-in for the libplctag.NET library (Allen-Bradley / Rockwell tags over EtherNet/IP), written from the callers:
// it simulates the controllers in-process. Each controller is keyed by Gateway and holds tags by name (case-insensitive,
// as in Logix). WriteAsync creates or overwrites a tag; ReadAsync of a tag never written throws (tag not found).
// A tag written through one type and read through another is converted (Convert.ChangeType), throwing on overflow.
using System.Collections.Concurrent;

namespace libplctag
{
    public enum PlcType { ControlLogix, Plc5, Slc500, LogixPccc, Micro800, MicroLogix }

    public enum Protocol { ab_eip }

    public interface ITag : IDisposable
    {
        string Name { get; set; }
        string Gateway { get; set; }
        string Path { get; set; }
        PlcType? PlcType { get; set; }
        Protocol? Protocol { get; set; }
        TimeSpan Timeout { get; set; }
        bool? UseConnectedMessaging { get; set; }
        bool? AllowPacking { get; set; }
        object? Value { get; set; }
        Task<object> ReadAsync(CancellationToken token = default);
        Task WriteAsync(CancellationToken token = default);
    }
}

namespace libplctag.DataTypes.Simple
{
    internal static class SimulatedControllers
    {
        public static readonly ConcurrentDictionary<(string Gateway, string Name), object> Tags = new();
    }

    public abstract class SimpleTag<T> : ITag
    {
        private bool _disposed;

        public string Name { get; set; } = string.Empty;
        public string Gateway { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;
        public PlcType? PlcType { get; set; }
        public Protocol? Protocol { get; set; }
        public TimeSpan Timeout { get; set; }
        public bool? UseConnectedMessaging { get; set; }
        public bool? AllowPacking { get; set; }
        public object? Value { get; set; } = default(T);

        public Task<object> ReadAsync(CancellationToken token = default)
        {
            var key = Key(token);
            if (!SimulatedControllers.Tags.TryGetValue(key, out var stored))
            {
                throw new InvalidOperationException($"ErrorNotFound: tag '{Name}' does not exist on {Gateway}.");
            }

            var value = Convert.ChangeType(stored, typeof(T));
            Value = value;
            return Task.FromResult(value);
        }

        public Task WriteAsync(CancellationToken token = default)
        {
            var key = Key(token);
            var value = Value ?? throw new InvalidOperationException("Value is not set.");
            SimulatedControllers.Tags[key] = Convert.ChangeType(value, typeof(T));
            return Task.CompletedTask;
        }

        public void Dispose() => _disposed = true;

        private (string, string) Key(CancellationToken token)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            token.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(Gateway) || string.IsNullOrWhiteSpace(Name) || PlcType is null || Protocol is null)
            {
                throw new InvalidOperationException("Gateway, Name, PlcType and Protocol must be set.");
            }

            return (Gateway.Trim(), Name.Trim().ToUpperInvariant());
        }
    }

    public sealed class TagBool : SimpleTag<bool>;

    public sealed class TagInt : SimpleTag<short>;

    public sealed class TagDint : SimpleTag<int>;

    public sealed class TagReal : SimpleTag<float>;

    public sealed class TagLreal : SimpleTag<double>;
}
