/*
 * Holds one stored middleware license as an immutable value: company, customer, roles, plan,
 * expiry, storage time and token.
 */
namespace PlcMiddleware.Host;

/// <summary>
/// As a positional record, equality compares every field, including Token; the Utc names are not
/// enforced here.
/// </summary>
internal sealed record StoredMiddlewareLicense(
    string LicenseId,
    int CompanyId,
    string CompanySlug,
    string CompanyName,
    int CustomerUserId,
    string Email,
    string Name,
    string TenantRole,
    string MiddlewareRole,
    string Plan,
    string CompanyStatus,
    DateTime ExpiresAtUtc,
    DateTime StoredAtUtc,
    string Token);
