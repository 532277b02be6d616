/*
 * Turns integration-client claims on a principal into read, write and per-PLC access decisions. A
 * principal without a client id claim passes every check, so only integration clients are limited
 * by their claims.
 */
using System.Security.Claims;

namespace PlcMiddleware.Api.Authentication;

public static class IntegrationClientPrincipalExtensions
{
    public static string? GetIntegrationClientId(this ClaimsPrincipal user)
    {
        return user.FindFirstValue(IntegrationClientAuthenticationDefaults.ClientIdClaim);
    }

    public static bool CanIntegrationClientRead(this ClaimsPrincipal user)
    {
        return HasClientPermission(user, IntegrationClientAuthenticationDefaults.CanReadClaim);
    }

    public static bool CanIntegrationClientWrite(this ClaimsPrincipal user)
    {
        return HasClientPermission(user, IntegrationClientAuthenticationDefaults.CanWriteClaim);
    }

    public static bool CanIntegrationClientAccessPlc(this ClaimsPrincipal user, string plcId)
    {
        if (user.GetIntegrationClientId() == null)
        {
            return true;
        }

        // Blank allowed-PLC claims are dropped. If none remain, the client may reach any PLC.
        // Otherwise the id must match one of them, ignoring case: allowed "Line1" admits "LINE1"
        // but not "Line2".
        List<string> allowedPlcIds = user.FindAll(IntegrationClientAuthenticationDefaults.AllowedPlcClaim)
            .Select(x => x.Value)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToList();

        return allowedPlcIds.Count == 0 ||
               allowedPlcIds.Any(x => string.Equals(x, plcId, StringComparison.OrdinalIgnoreCase));
    }

    private static bool HasClientPermission(ClaimsPrincipal user, string claimType)
    {
        if (user.GetIntegrationClientId() == null)
        {
            return true;
        }

        string? value = user.FindFirstValue(claimType);

        // A missing claim yields null and is denied; "true" in any case grants, while "yes" or "1"
        // deny.
        return string.Equals(value, bool.TrueString, StringComparison.OrdinalIgnoreCase);
    }
}
