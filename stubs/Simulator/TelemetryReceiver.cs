// Stand-in for the cloud telemetry endpoint the host pushes batches to (Api.TelemetryPush.EndpointUrl).
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace PlcMiddleware.Simulator;

/// <summary>One POST as received; StatusCode is what the receiver answered (500 while failing).</summary>
public sealed record TelemetryRequest(string Path, string? Authorization, string Body, int StatusCode, DateTime ReceivedUtc);

/// <summary>
/// A minimal HTTP/1.1 server: every POST is printed, recorded and answered 200 (or 500 for the
/// first <see cref="FailFirst"/> POSTs); other methods get 405. Bodies may come with
/// Content-Length or chunked, as HttpClient sends JsonContent.
/// </summary>
public sealed class TelemetryReceiver : LoopbackTcpServer
{
    private const int MaxLineLength = 8192;
    private const int MaxBodyLength = 16 * 1024 * 1024;

    private int _postCount;

    public TelemetryReceiver(int port = 0, int failFirst = 0) : base(port)
    {
        FailFirst = failFirst;
    }

    /// <summary>POSTs numbered 1..FailFirst since start-up are answered 500.</summary>
    public int FailFirst { get; set; }

    /// <summary>Every POST in arrival order, recorded before the response is sent.</summary>
    public ConcurrentQueue<TelemetryRequest> Requests { get; } = new();

    public string Url => $"http://127.0.0.1:{Port}/";

    protected override async Task HandleClientAsync(NetworkStream stream, CancellationToken ct)
    {
        // Reads go through the buffer; responses are written to the socket stream directly, because
        // BufferedStream cannot write while it holds unread bytes of a non-seekable stream.
        var input = new BufferedStream(stream);
        while (true)
        {
            var requestLine = await ReadLineAsync(input, ct);
            if (requestLine is null)
            {
                return;
            }

            if (requestLine.Length == 0)
            {
                continue;
            }

            string method, path, version;
            Dictionary<string, string> headers;
            byte[] body;
            try
            {
                var parts = requestLine.Split(' ');
                if (parts.Length != 3 || !parts[2].StartsWith("HTTP/1.", StringComparison.Ordinal))
                {
                    throw new InvalidDataException($"Bad request line: {requestLine}");
                }

                (method, path, version) = (parts[0], parts[1], parts[2]);
                headers = await ReadHeadersAsync(input, ct);
                if (headers.TryGetValue("Expect", out var expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                {
                    await stream.WriteAsync("HTTP/1.1 100 Continue\r\n\r\n"u8.ToArray(), ct);
                }

                body = await ReadBodyAsync(input, headers, ct);
            }
            catch (Exception ex) when (ex is InvalidDataException or FormatException or OverflowException)
            {
                await RespondAsync(stream, 400, close: true, ct);
                return;
            }

            // An HTTP/1.0 request always closes the connection, even when it asks for keep-alive,
            // which a full HTTP server would honour.
            var close = version == "HTTP/1.0"
                || (headers.TryGetValue("Connection", out var connection) && connection.Equals("close", StringComparison.OrdinalIgnoreCase));

            var status = 405;
            if (method == "POST")
            {
                // The counter is shared by every connection and is never reset, not even by
                // StopAsync and Start. With FailFirst 2, POSTs 1 and 2 get 500 and every later
                // POST gets 200, whichever connection sends it.
                status = Interlocked.Increment(ref _postCount) <= FailFirst ? 500 : 200;
                headers.TryGetValue("Authorization", out var authorization);
                var text = Encoding.UTF8.GetString(body);
                Requests.Enqueue(new TelemetryRequest(path, authorization, text, status, DateTime.UtcNow));
                Console.WriteLine(
                    $"telemetry: POST {path} -> {status} | Authorization: {authorization ?? "(none)"} | {text.ReplaceLineEndings(" ")}");
            }

            await RespondAsync(stream, status, close, ct);
            if (close)
            {
                return;
            }
        }
    }

    private static async Task RespondAsync(NetworkStream stream, int status, bool close, CancellationToken ct)
    {
        var reason = status switch
        {
            200 => "OK",
            400 => "Bad Request",
            405 => "Method Not Allowed",
            _ => "Internal Server Error"
        };
        var allow = status == 405 ? "Allow: POST\r\n" : "";
        var connection = close ? "Connection: close\r\n" : "";
        var response = $"HTTP/1.1 {status} {reason}\r\n{allow}{connection}Content-Length: 0\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(response), ct);
    }

    private static async Task<Dictionary<string, string>> ReadHeadersAsync(Stream input, CancellationToken ct)
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        while (true)
        {
            var line = await ReadLineAsync(input, ct) ?? throw new EndOfStreamException();
            if (line.Length == 0)
            {
                return headers;
            }

            var colon = line.IndexOf(':');
            if (colon <= 0 || headers.Count >= 100)
            {
                throw new InvalidDataException($"Bad header line: {line}");
            }

            // A repeated header keeps only its last value, where HTTP lets list-valued fields be
            // combined.
            headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }
    }

    private static async Task<byte[]> ReadBodyAsync(Stream input, Dictionary<string, string> headers, CancellationToken ct)
    {
        if (headers.TryGetValue("Transfer-Encoding", out var encoding)
            && encoding.EndsWith("chunked", StringComparison.OrdinalIgnoreCase))
        {
            var body = new MemoryStream();
            while (true)
            {
                var sizeLine = await ReadLineAsync(input, ct) ?? throw new EndOfStreamException();
                var semicolon = sizeLine.IndexOf(';');
                var size = int.Parse(semicolon >= 0 ? sizeLine[..semicolon] : sizeLine, NumberStyles.AllowHexSpecifier | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture);
                if (size == 0)
                {
                    break;
                }

                if (size < 0 || body.Length + size > MaxBodyLength)
                {
                    throw new InvalidDataException("Body too large.");
                }

                var chunk = new byte[size];
                await input.ReadExactlyAsync(chunk, ct);
                body.Write(chunk);
                if (await ReadLineAsync(input, ct) != string.Empty)
                {
                    throw new InvalidDataException("Chunk not followed by CRLF.");
                }
            }

            // Trailer fields, if any, end with an empty line.
            while (!string.IsNullOrEmpty(await ReadLineAsync(input, ct)))
            {
            }

            return body.ToArray();
        }

        if (headers.TryGetValue("Content-Length", out var lengthText))
        {
            var length = int.Parse(lengthText, NumberStyles.None, CultureInfo.InvariantCulture);
            if (length > MaxBodyLength)
            {
                throw new InvalidDataException("Body too large.");
            }

            var body = new byte[length];
            await input.ReadExactlyAsync(body, ct);
            return body;
        }

        return [];
    }

    /// <summary>Returns the line without its CRLF (a bare LF is accepted), or null at end of stream before any byte.</summary>
    private static async Task<string?> ReadLineAsync(Stream input, CancellationToken ct)
    {
        var line = new StringBuilder();
        var one = new byte[1];
        while (true)
        {
            if (await input.ReadAsync(one, ct) == 0)
            {
                return line.Length == 0 ? null : throw new EndOfStreamException();
            }

            if (one[0] == '\n')
            {
                return line.ToString().TrimEnd('\r');
            }

            if (line.Length >= MaxLineLength)
            {
                throw new InvalidDataException("Line too long.");
            }

            line.Append((char)one[0]);
        }
    }
}
