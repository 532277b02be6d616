/*
 * Runs one discrete write command and returns its outcome; unlike
 * ICommandPipeline.SubmitDiscreteAsync, it takes no user principal.
 */
using PlcMiddleware.Core.Enums;
using PlcMiddleware.Core.Interfaces.Drivers;
using PlcMiddleware.Core.Models.Commands;
using PlcMiddleware.Core.Models.Configuration;
using PlcMiddleware.Core.Models.Telemetry;

namespace PlcMiddleware.Core.Interfaces.Commands
{
    public interface IDiscreteCommandExecutor
    {
        Task<WriteResult> ExecuteAsync(WriteCommand cmd, CancellationToken ct);
    }
}
