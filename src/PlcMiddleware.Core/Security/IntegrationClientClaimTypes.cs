/*
 * Holds the claim type names under which an integration client's id, allowed PLCs, read and write
 * rights, and write-rate cap travel.
 */
namespace PlcMiddleware.Core.Security;

public static class IntegrationClientClaimTypes
{
    public const string ClientId = "vellefen_integration_client_id";
    public const string AllowedPlc = "vellefen_allowed_plc";
    public const string CanRead = "vellefen_integration_client_read";
    public const string CanWrite = "vellefen_integration_client_write";
    public const string MaxWriteRateHz = "vellefen_integration_client_max_write_rate_hz";
}
