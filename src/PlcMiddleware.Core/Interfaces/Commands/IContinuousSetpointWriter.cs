namespace PlcMiddleware.Core.Interfaces.Commands
{
    /// <summary>
    /// Writes the pending setpoints held in the setpoint buffer.
    /// </summary>
    public interface IContinuousSetpointWriter
    {
        Task WriteSetpointsAsync(CancellationToken ct);
    }
}
