using Microsoft.Extensions.Logging;
using PlcMiddleware.Core.Interfaces.Commands;

namespace PlcMiddleware.Services.Commands;

public class ContinuousSetpointWriter : IContinuousSetpointWriter
{
    private readonly ILogger<ContinuousSetpointWriter> _logger;

    public ContinuousSetpointWriter(ILogger<ContinuousSetpointWriter> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Logs a warning on every call and writes nothing.
    /// </summary>
    public async Task WriteSetpointsAsync(CancellationToken ct)
    {
        await Task.CompletedTask;
        _logger.LogWarning("ContinuousSetpointWriter no está implementado (pendiente para fase 2)");
    }
}
