/*
 * Authenticates integration clients. HandleAuthenticateAsync reads the credential from the header,
 * or from the query when no header value exists, and takes the client id out of it. It then loads
 * that client's row through the injected MiddlewareDbContext and checks the credential against the
 * stored hash. On success it turns the rights stored in the row's Json into claims, records
 * LastSeenAtUtc and issues the ticket. A missing credential gives NoResult, which leaves the
 * request unauthenticated by this scheme rather than failed, while a malformed or unmatched
 * credential fails.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using PlcMiddleware.Core.Models.Governance;
using PlcMiddleware.Core.Security;
using PlcMiddleware.Data;

namespace PlcMiddleware.Api.Authentication;

/// <summary>
/// Signs in an integration client by the credential in the header, or in the query for hub
/// connections, with the rights stored for that client.
/// </summary>
public sealed class IntegrationClientAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    private readonly MiddlewareDbContext _db;

    public IntegrationClientAuthenticationHandler(
        IOptionsMonitor<AuthenticationSchemeOptions> options,
        ILoggerFactory logger,
        UrlEncoder encoder,
        MiddlewareDbContext db)
        : base(options, logger, encoder)
    {
        _db = db;
    }

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // An empty header value is not null, so it does not fall back to the query and ends in
        // NoResult below.
        string? credential = Request.Headers[IntegrationClientAuthenticationDefaults.HeaderName].FirstOrDefault()
                             ?? Request.Query[IntegrationClientAuthenticationDefaults.QueryName].FirstOrDefault();
        if (string.IsNullOrWhiteSpace(credential))
        {
            return AuthenticateResult.NoResult();
        }

        // The client id comes from the credential itself, so the row can be found by its key
        // before the credential is verified.
        if (!IntegrationClientCredential.TryGetClientId(credential, out var clientId))
        {
            return AuthenticateResult.Fail("Malformed integration client credential.");
        }

        var row = await _db.IntegrationClients.FirstOrDefaultAsync(x => x.ClientId == clientId, Context.RequestAborted);
        // All four cases give one failure message, so the response does not reveal which check
        // rejected the credential.
        if (row is null || !row.Enabled || row.RestCredentialHash is null ||
            !IntegrationClientCredential.Matches(credential, row.RestCredentialHash))
        {
            return AuthenticateResult.Fail("Unknown, disabled or replaced integration client credential.");
        }

        // Rights come from the Json column. Name and client id come from the row's columns. A JSON
        // null yields an empty DTO: no read, no write and an empty AllowedPlcIds.
        var client = JsonSerializer.Deserialize<IntegrationClientDto>(row.Json, new JsonSerializerOptions(JsonSerializerDefaults.Web))
                     ?? new IntegrationClientDto();
        var claims = new List<Claim>
        {
            new(ClaimTypes.Name, row.Name),
            new(IntegrationClientClaimTypes.ClientId, row.ClientId),
            new(IntegrationClientClaimTypes.CanRead, client.CanRead.ToString()),
            new(IntegrationClientClaimTypes.CanWrite, client.CanWrite.ToString())
        };
        // One AllowedPlc claim per id, and none when the list is empty.
        claims.AddRange(client.AllowedPlcIds.Select(plcId => new Claim(IntegrationClientClaimTypes.AllowedPlc, plcId)));
        if (client.MaxWriteRateHz is int rate)
        {
            claims.Add(new Claim(IntegrationClientClaimTypes.MaxWriteRateHz, rate.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        // Every successful authentication costs one database write.
        row.LastSeenAtUtc = DateTime.UtcNow;
        await _db.SaveChangesAsync(Context.RequestAborted);

        var principal = new ClaimsPrincipal(new ClaimsIdentity(claims, Scheme.Name));
        return AuthenticateResult.Success(new AuthenticationTicket(principal, Scheme.Name));
    }
}
