/*
 * Names shared by integration-client authentication: the header and query key names, the scheme
 * name, and the claim types that permission checks read.
 */
namespace PlcMiddleware.Api.Authentication;

public static class IntegrationClientAuthenticationDefaults
{
    public const string HeaderName = "X-Vellefen-Client-Key";
    public const string QueryName = "vellefen_client_key";
    public const string Scheme = "VellefenIntegrationClient";

    public const string ClientIdClaim = "vellefen_integration_client_id";
    public const string AllowedPlcClaim = "vellefen_allowed_plc";
    /// <summary>
    /// The read and write claims grant access only when their value is the text True, in any case.
    /// </summary>
    public const string CanReadClaim = "vellefen_integration_client_read";
    public const string CanWriteClaim = "vellefen_integration_client_write";
}
