/*
 * Waits until a written command is acknowledged, taking the command together with its PLC and tag
 * configuration, and returns an AckResult.
 */
using PlcMiddleware.Core.Models.Commands;
using PlcMiddleware.Core.Models.Configuration;
using PlcMiddleware.Core.Models.Policy;

namespace PlcMiddleware.Core.Interfaces.Services
{
    public interface IAckService
    {
        Task<AckResult> WaitForAckAsync(
            PlcConfiguration plc,
            TagConfiguration tag,
            WriteCommand cmd,
            CancellationToken ct);
    }
}
