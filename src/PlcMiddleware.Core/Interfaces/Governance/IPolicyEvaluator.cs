/*
 * Decides asynchronously whether a tag on a PLC may be written through a given ingress channel.
 */
using PlcMiddleware.Core.Enums;

namespace PlcMiddleware.Core.Interfaces.Governance
{
    public interface IPolicyEvaluator
    {
        Task<PolicyDecision> CanWriteAsync(
            string plcId,
            string tagName,
            IngressMode ingress,
            CancellationToken ct);
    }
}
