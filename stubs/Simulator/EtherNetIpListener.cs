// Stand-in for an Allen-Bradley controller's EtherNet/IP port: it only accepts the TCP connection the driver's connect check opens.
using System.Net.Sockets;

namespace PlcMiddleware.Simulator;

/// <summary>Speaks no EtherNet/IP: whatever a client sends is read and discarded until it closes.</summary>
public sealed class EtherNetIpListener : LoopbackTcpServer
{
    public const int DefaultPort = 44818;

    public EtherNetIpListener(int port = DefaultPort) : base(port)
    {
    }

    protected override async Task HandleClientAsync(NetworkStream stream, CancellationToken ct)
    {
        var buffer = new byte[1024];
        while (await stream.ReadAsync(buffer, ct) > 0)
        {
        }
    }
}
