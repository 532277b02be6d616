// Stand-in entry point: runs the simulated Modbus device, EtherNet/IP port and telemetry endpoint until Ctrl+C or SIGTERM.
using System.Globalization;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace PlcMiddleware.Simulator;

internal static class Program
{
    private const string Usage =
        "usage: Simulator [--modbus-port N] [--eip-port N] [--telemetry-port N] [--fail-first N]";

    private static async Task<int> Main(string[] args)
    {
        var options = new Dictionary<string, int>
        {
            ["--modbus-port"] = 5020,
            ["--eip-port"] = EtherNetIpListener.DefaultPort,
            ["--telemetry-port"] = 5080,
            ["--fail-first"] = 0
        };

        for (var i = 0; i < args.Length; i += 2)
        {
            if (!options.ContainsKey(args[i]) || i + 1 >= args.Length
                || !int.TryParse(args[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out var value)
                || (args[i] != "--fail-first" && value > 65535))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            options[args[i]] = value;
        }

        var stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnSignal(PosixSignalContext context)
        {
            // Setting Cancel stops the runtime from ending the process at once. Main then returns,
            // and the await using declarations stop all three servers.
            context.Cancel = true;
            stopped.TrySetResult();
        }

        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);

        await using var modbus = new ModbusTcpServer(options["--modbus-port"]);
        await using var eip = new EtherNetIpListener(options["--eip-port"]);
        await using var telemetry = new TelemetryReceiver(options["--telemetry-port"], options["--fail-first"]);

        try
        {
            modbus.Start();
            Console.WriteLine($"Modbus TCP server listening on 127.0.0.1:{modbus.Port}");
            telemetry.Start();
            Console.WriteLine($"Telemetry receiver listening on {telemetry.Url} (failing the first {telemetry.FailFirst} POSTs)");
        }
        catch (SocketException ex)
        {
            Console.Error.WriteLine($"Cannot bind: {ex.Message}");
            return 1;
        }

        // The Allen-Bradley port is optional: the other stand-ins stay useful without it.
        try
        {
            eip.Start();
            Console.WriteLine($"EtherNet/IP listener listening on 127.0.0.1:{eip.Port}");
        }
        catch (SocketException ex)
        {
            Console.Error.WriteLine($"EtherNet/IP listener not started on 127.0.0.1:{eip.Port}: {ex.Message}");
        }

        await stopped.Task;
        Console.WriteLine("Stopping.");
        return 0;
    }
}
