namespace PlcMiddleware.Core.Interfaces.Commands
{
    /// <summary>
    /// Writes pending setpoints; it takes no arguments, so it works on state held elsewhere.
    /// </summary>
    public interface IContinuousSetpointWriter
    {
        Task WriteSetpointsAsync(CancellationToken ct);
    }
}
