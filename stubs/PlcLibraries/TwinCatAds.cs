// Stand-in for the Beckhoff TwinCAT.Ads library (ADS client), written from the callers: it simulates the TwinCAT
// runtimes in-process. Every target (a well-formed AmsNetId, or "local") has a PLC runtime on the usual ports 851
// (TwinCAT 3) and 801 (TwinCAT 2) only; on any other port ReadStateAsync and CreateVariableHandle throw (no runtime).
// Symbols live per (target, port), case-insensitive. CreateVariableHandle registers any symbol name and returns a
// handle; WriteAny through it creates or overwrites the symbol; ReadAny<T> of a symbol never written throws
// (symbol not found), otherwise converts the stored value to T (Convert.ChangeType, throwing on overflow).
using System.Collections.Concurrent;
using System.Globalization;

namespace TwinCAT.Ads;

public sealed class AmsNetId
{
    private readonly string _text;

    public AmsNetId(string netId)
    {
        var parts = netId.Split('.');
        if (parts.Length != 6 || parts.Any(p => !byte.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out _)))
        {
            throw new FormatException($"'{netId}' is not an AmsNetId (six dot-separated bytes).");
        }

        _text = string.Join('.', parts.Select(p => byte.Parse(p, CultureInfo.InvariantCulture)));
    }

    public override string ToString() => _text;
}

public sealed class AdsClient : IDisposable
{
    private static readonly int[] RuntimePorts = [851, 801];
    private static readonly ConcurrentDictionary<(string Target, int Port), ConcurrentDictionary<string, object>> Runtimes = new();

    private readonly ConcurrentDictionary<uint, string> _handles = new();
    private int _lastHandle;
    private string _target = "local";
    private int _port;

    public int Timeout { get; set; }
    public bool IsConnected { get; private set; }

    public Task ConnectAsync(int amsPort, CancellationToken cancel) => ConnectAsync("local", amsPort, cancel);

    public Task ConnectAsync(AmsNetId netId, int amsPort, CancellationToken cancel) => ConnectAsync(netId.ToString(), amsPort, cancel);

    public Task ReadStateAsync(CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        Symbols();
        return Task.CompletedTask;
    }

    public uint CreateVariableHandle(string symbolPath)
    {
        if (string.IsNullOrWhiteSpace(symbolPath))
        {
            throw new ArgumentException("Symbol path is empty.", nameof(symbolPath));
        }

        Symbols();
        var handle = (uint)Interlocked.Increment(ref _lastHandle);
        _handles[handle] = symbolPath;
        return handle;
    }

    public T ReadAny<T>(uint variableHandle)
    {
        var symbol = Symbol(variableHandle);
        if (!Symbols().TryGetValue(symbol, out var value))
        {
            throw new InvalidOperationException($"DeviceSymbolNotFound: symbol '{symbol}' does not exist on {_target}:{_port}.");
        }

        return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
    }

    public void WriteAny(uint variableHandle, object value)
    {
        ArgumentNullException.ThrowIfNull(value);
        Symbols()[Symbol(variableHandle)] = value;
    }

    public void DeleteVariableHandle(uint variableHandle)
    {
        if (!_handles.TryRemove(variableHandle, out _))
        {
            throw new InvalidOperationException($"Invalid variable handle {variableHandle}.");
        }
    }

    public void Dispose()
    {
        IsConnected = false;
        _handles.Clear();
    }

    private Task ConnectAsync(string target, int amsPort, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested();
        _target = target;
        _port = amsPort;
        IsConnected = true;
        return Task.CompletedTask;
    }

    private string Symbol(uint handle) =>
        _handles.TryGetValue(handle, out var symbol)
            ? symbol
            : throw new InvalidOperationException($"Invalid variable handle {handle}.");

    private ConcurrentDictionary<string, object> Symbols()
    {
        if (!IsConnected)
        {
            throw new InvalidOperationException("The ADS client is not connected.");
        }

        if (!RuntimePorts.Contains(_port))
        {
            throw new InvalidOperationException($"TargetPortNotFound: no ADS runtime on {_target}:{_port}.");
        }

        return Runtimes.GetOrAdd((_target, _port), _ => new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase));
    }
}
