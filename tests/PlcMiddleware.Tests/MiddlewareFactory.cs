/*
 * Hosts the real application in memory for tests. Each instance starts its own simulated Modbus
 * TCP server and points the host at it and at a SQLite file in a unique temp directory. The host
 * trusts bearer tokens signed with a fixed test key. ConfigureWebHost runs when the first client
 * or server is requested, so Settings must be filled before then. CreateToken, CreateClient and
 * CreateHubConnection sign callers in, and WaitUntilAsync polls for effects that arrive later.
 */
using System.Net.Http.Headers;
using System.Security.Claims;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Data.Sqlite;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using PlcMiddleware.Api.Authentication;
using PlcMiddleware.Host;
using PlcMiddleware.Simulator;

namespace PlcMiddleware.Tests;

/// <summary>
/// The real Program over a temporary SQLite file, polling the Simulator's Modbus server; people
/// sign in with bearer tokens signed by a test key.
/// </summary>
public sealed class MiddlewareFactory : WebApplicationFactory<Program>
{
    private const string Issuer = "plc-middleware-tests";
    /// <summary>
    /// This 32-byte symmetric key signs tokens in CreateToken and is also given, base64-encoded, as
    /// the host's bearer signing key, so the two match.
    /// </summary>
    private static readonly byte[] SigningKey = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
    /// <summary>
    /// A GUID suffix gives each factory its own database file, so separate factories never share
    /// one.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "plcmw-" + Guid.NewGuid().ToString("N"));

    public MiddlewareFactory()
    {
        // The server is started here so that its Port is known when ConfigureWebHost reads it.
        Modbus.Start();
    }

    /// <summary>
    /// Extra configuration keys, set before the first client is created.
    /// </summary>
    public Dictionary<string, string?> Settings { get; } = new();

    public ModbusTcpServer Modbus { get; } = new();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Testing");
        builder.UseSetting("Middleware:Persistence:Sqlite:FilePath", Path.Combine(_directory, "middleware.db"));
        // Points the first configured PLC's connection at this factory's simulator port.
        builder.UseSetting("Middleware:Plcs:0:Connection:Port", Modbus.Port.ToString());
        builder.UseSetting("Authentication:Schemes:Bearer:ValidIssuer", Issuer);
        builder.UseSetting("Authentication:Schemes:Bearer:ValidAudiences:0", Issuer);
        builder.UseSetting("Authentication:Schemes:Bearer:SigningKeys:0:Issuer", Issuer);
        builder.UseSetting("Authentication:Schemes:Bearer:SigningKeys:0:Value", Convert.ToBase64String(SigningKey));
        // These keys are applied after the fixed ones, so an entry here replaces any fixed key
        // with the same name.
        foreach (var (key, value) in Settings)
        {
            builder.UseSetting(key, value);
        }
    }

    public static string CreateToken(string name, params string[] roles)
    {
        // Issuer and audience both equal Issuer, matching the ValidIssuer and ValidAudiences set
        // above. Each role becomes its own role claim; with no roles the user is signed in but
        // holds none.
        var claims = new List<Claim> { new("unique_name", name), new("sub", name) };
        claims.AddRange(roles.Select(role => new Claim("role", role)));
        return new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = Issuer,
            Audience = Issuer,
            Subject = new ClaimsIdentity(claims),
            SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(SigningKey), SecurityAlgorithms.HmacSha256)
        });
    }

    public HttpClient CreateClient(string name, params string[] roles)
    {
        // The base CreateClient builds the host on first use, which is the moment Settings are
        // read.
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", CreateToken(name, roles));
        return client;
    }

    /// <summary>
    /// A hub connection signed in with a bearer token, or with an integration client credential
    /// in the query when one is given.
    /// </summary>
    public HubConnection CreateHubConnection(string path, string? token, string? credential = null)
    {
        // A credential goes escaped into the query string under the integration scheme's query
        // name; without one the path is used as is.
        var url = new Uri(Server.BaseAddress, credential is null ? path : $"{path}?{IntegrationClientAuthenticationDefaults.QueryName}={Uri.EscapeDataString(credential)}");
        return new HubConnectionBuilder()
            .WithUrl(url, o =>
            {
                // Long polling runs over ordinary HTTP requests, which the in-memory server's
                // handler can carry.
                o.Transports = HttpTransportType.LongPolling;
                o.HttpMessageHandlerFactory = _ => Server.CreateHandler();
                if (token is not null)
                {
                    o.AccessTokenProvider = () => Task.FromResult<string?>(token);
                }
            })
            .Build();
    }

    /// <summary>
    /// Polls until the condition holds or the timeout passes.
    /// </summary>
    public static async Task<bool> WaitUntilAsync(Func<Task<bool>> condition, int timeoutMs = 10000)
    {
        // Checks about every 100 ms, so the default 10000 ms allows roughly 100 tries.
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            if (await condition())
            {
                return true;
            }

            await Task.Delay(100);
        }

        // One last check after the deadline, so a condition that became true during the final
        // delay still counts.
        return await condition();
    }

    protected override void Dispose(bool disposing)
    {
        // The host is disposed before the simulator and the file cleanup, so nothing is still
        // polling or writing when they go.
        base.Dispose(disposing);
        Modbus.Dispose();
        // Pooled SQLite connections keep the database file open; clearing the pools lets the
        // directory be deleted.
        SqliteConnection.ClearAllPools();
        try
        {
            // If the delete still fails with an IOException, the failure is ignored so that
            // cleanup cannot fail a test.
            Directory.Delete(_directory, true);
        }
        catch (IOException)
        {
        }
    }
}
