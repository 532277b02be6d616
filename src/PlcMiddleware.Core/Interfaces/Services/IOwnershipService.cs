/*
 * Manages client leases on a PLC tag or group key: acquiring takes the PLC, key and client, later
 * calls use the lease id, and the current-lease lookup may return null.
 */
using PlcMiddleware.Core.Models.Ownership;
using System.Security.Cryptography;

namespace PlcMiddleware.Core.Interfaces.Services
{
    public interface IOwnershipService
    {
        Task<LeaseResult> AcquireAsync(string plcId, string tagOrGroupKey, string clientId, string issuedBy, CancellationToken ct);
        Task<LeaseResult> RenewAsync(string leaseId, CancellationToken ct);
        Task ReleaseAsync(string leaseId, CancellationToken ct);
        Task<LeaseInfo?> GetCurrentAsync(string plcId, string tagOrGroupKey, CancellationToken ct);
        Task RevokeAsync(string leaseId, string revokedBy, CancellationToken ct);
        Task<bool> HasLeaseAsync(string leaseId, string clientId, CancellationToken ct);
    }
}
