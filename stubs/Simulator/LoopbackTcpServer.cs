// Stand-in plumbing: the loopback TCP accept loop shared by the simulated devices and the telemetry receiver.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace PlcMiddleware.Simulator;

public abstract class LoopbackTcpServer : IAsyncDisposable, IDisposable
{
    private readonly object _gate = new();
    private readonly ConcurrentDictionary<TcpClient, Task> _clients = new();
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _acceptLoop;

    /// <param name="port">0 lets the OS pick a free port; <see cref="Port"/> tells which.</param>
    protected LoopbackTcpServer(int port)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(port);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(port, IPEndPoint.MaxPort);
        Port = port;
    }

    /// <summary>The bound port once started (the requested one before).</summary>
    public int Port { get; private set; }

    public bool IsRunning
    {
        get { lock (_gate) { return _listener is not null; } }
    }

    /// <summary>
    /// Binds 127.0.0.1:<see cref="Port"/>. A restart after <see cref="StopAsync"/> binds the same
    /// port again, so a test can take a device away and bring it back at the same address.
    /// </summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_listener is not null)
            {
                throw new InvalidOperationException("Already started.");
            }

            var listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            _listener = listener;
            _cts = new CancellationTokenSource();
            _acceptLoop = AcceptLoopAsync(listener, _cts.Token);
        }
    }

    /// <summary>Stops listening and closes every open connection.</summary>
    public async Task StopAsync()
    {
        TcpListener? listener;
        CancellationTokenSource? cts;
        Task? acceptLoop;
        lock (_gate)
        {
            (listener, cts, acceptLoop) = (_listener, _cts, _acceptLoop);
            (_listener, _cts, _acceptLoop) = (null, null, null);
        }

        if (listener is null)
        {
            return;
        }

        cts!.Cancel();
        listener.Stop();
        await acceptLoop!.ConfigureAwait(false);

        foreach (var client in _clients.Keys)
        {
            client.Dispose();
        }

        await Task.WhenAll(_clients.Values).ConfigureAwait(false);
        cts.Dispose();
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    public void Dispose() => StopAsync().GetAwaiter().GetResult();

    /// <summary>Serves one connection until the peer closes it; I/O errors just end it.</summary>
    protected abstract Task HandleClientAsync(NetworkStream stream, CancellationToken ct);

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
            }
            // Stopping can land between two accepts, where Accept then reports "not listening".
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException
                                           or InvalidOperationException
                                       && ct.IsCancellationRequested)
            {
                return;
            }
            catch (SocketException)
            {
                // A connection reset before it was accepted; keep listening.
                continue;
            }

            client.NoDelay = true;
            // Registered before the handler starts, so a handler that finishes at once still removes
            // its entry, and TryUpdate then finds nothing to update.
            _clients[client] = Task.CompletedTask;
            var serving = ServeAsync(client, ct);
            _clients.TryUpdate(client, serving, Task.CompletedTask);
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken ct)
    {
        try
        {
            await HandleClientAsync(client.GetStream(), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or SocketException or EndOfStreamException
                                       or ObjectDisposedException or OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"{GetType().Name}: connection failed: {ex}");
        }
        finally
        {
            client.Dispose();
            _clients.TryRemove(client, out _);
        }
    }
}
