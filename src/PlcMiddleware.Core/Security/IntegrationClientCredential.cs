/*
 * Creates credentials as "dmc_", the client id, a dot and 64 lowercase hex random characters. Hash
 * turns a credential into uppercase hex SHA-256, Matches compares a credential against such a hash
 * in fixed time, and TryGetClientId reads the id back out.
 */
using System.Security.Cryptography;
using System.Text;

namespace PlcMiddleware.Core.Security;

public static class IntegrationClientCredential
{
    private const string Prefix = "dmc_";

    public static string Create(string clientId) =>
        $"{Prefix}{clientId}.{Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant()}";

    public static string Hash(string credential) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(credential)));

    public static bool Matches(string credential, string credentialHash)
    {
        var actual = Encoding.ASCII.GetBytes(Hash(credential));
        // The comparison is byte-exact, so the given hash must be uppercase hex as Hash produces;
        // a lowercase one never matches.
        var expected = Encoding.ASCII.GetBytes(credentialHash);

        return actual.Length == expected.Length && CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    public static bool TryGetClientId(string credential, out string clientId)
    {
        clientId = string.Empty;
        if (!credential.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        var separator = credential.IndexOf('.', Prefix.Length);
        // Rejects an empty id such as "dmc_.abc" (separator 4) and a trailing dot with nothing
        // after it; the first dot ends the id, so an id cannot contain a dot.
        if (separator <= Prefix.Length || separator == credential.Length - 1)
        {
            return false;
        }

        clientId = credential[Prefix.Length..separator];
        return !string.IsNullOrWhiteSpace(clientId);
    }
}
