/*
 * Serves as a shared base for PLC drivers: subclasses supply connect, disconnect, read, write and
 * status operations, and the base adds a retry loop and request checks. TryReconnectAsync calls
 * the subclass's ConnectAsync and then IsConnected on each attempt, with a doubling wait between
 * failures. The check helpers throw ArgumentException, so a bad request stops before any device
 * call that follows them.
 */
using Microsoft.Extensions.Logging;
using PlcMiddleware.Core.Enums;
using PlcMiddleware.Core.Interfaces.Drivers;
using PlcMiddleware.Core.Models.Configuration;
using PlcMiddleware.Core.Models.Telemetry;

namespace PlcMiddleware.Drivers.Common;

/// <summary>
/// Implementación base para drivers con manejo de errores robusto y validaciones comunes
/// </summary>
public abstract class DriverBase : IPlcDriver
{
    public abstract PlcType PlcType { get; }
    protected readonly ILogger Logger;

    protected DriverBase(ILogger logger)
    {
        Logger = logger;
    }

    /// <summary>
    /// Método genérico para reconexión con backoff exponencial
    /// </summary>
    protected async Task<bool> TryReconnectAsync(PlcConfiguration plc, int maxAttempts = 5,
        CancellationToken ct = default)
    {
        var baseDelay = plc.Connection.Reconnect.MinDelayMs;
        var maxDelay = plc.Connection.Reconnect.MaxDelayMs;

        // If maxAttempts is zero or negative, the loop never runs, and the method logs the error
        // and returns false without trying to connect.
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                Logger.LogInformation("Intento de reconexión {Attempt}/{MaxAttempts} para PLC {PlcId}",
                    attempt, maxAttempts, plc.Id);

                await ConnectAsync(plc, ct);

                // A ConnectAsync that returns without throwing does not count as success by
                // itself; IsConnected must confirm it, or the loop waits and tries again.
                if (IsConnected(plc.Id))
                {
                    Logger.LogInformation("Reconexión exitosa para PLC {PlcId}", plc.Id);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "Fallo intento de reconexión {Attempt}/{MaxAttempts} para PLC {PlcId}",
                    attempt, maxAttempts, plc.Id);
            }

            if (attempt < maxAttempts)
            {
                // The delay doubles from MinDelayMs and is capped at MaxDelayMs; with 1000 and
                // 5000 the waits are 1000, 2000, 4000 and then 5000, and there is no wait after
                // the last attempt.
                var delay = (int)Math.Min(baseDelay * Math.Pow(2, attempt - 1), maxDelay);
                // The wait is outside the try, so a cancelled token here throws out of the method
                // instead of being logged as a failed attempt.
                await Task.Delay(delay, ct);
            }
        }

        Logger.LogError("No se pudo reconectar al PLC {PlcId} después de {MaxAttempts} intentos",
            plc.Id, maxAttempts);
        return false;
    }

    /// <summary>
    /// Valida que un tag tenga dirección válida antes de procesarlo
    /// </summary>
    protected void ValidateTag(TagReadRequest tag)
    {
        if (string.IsNullOrWhiteSpace(tag.TagName)) throw new ArgumentException("El nombre del tag no puede estar vacío");

        if (string.IsNullOrWhiteSpace(tag.Address))
            throw new ArgumentException($"La dirección del tag {tag.TagName} no puede estar vacía");
    }

    /// <summary>
    /// Valída que una solicitud de escritura sea válida
    /// </summary>
    protected void ValidateWriteRequest(TagWriteRequest request)
    {
        // Write requests get the same rules as reads by wrapping their fields, so the name is
        // checked before the address.
        ValidateTag(new TagReadRequest(request.TagName, request.Address, request.DataType));

        // Only null is rejected; any other value passes this check.
        if (request.Value == null) throw new ArgumentException($"El valor para el tag {request.TagName} no puede ser null");
    }

    public abstract Task ConnectAsync(PlcConfiguration plc, CancellationToken ct);

    public abstract Task DisconnectAsync(string plcId, CancellationToken ct);

    public abstract Task<TagReadResult> ReadAsync(string plcId, IReadOnlyList<TagReadRequest> tags,
        CancellationToken ct);

    public abstract Task<DriverWriteResult> WriteAsync(string plcId, TagWriteRequest request, CancellationToken ct);

    public abstract bool IsConnected(string plcId);

    public abstract Task<ConnectionStatus> GetConnectionStatusAsync(string plcId, CancellationToken ct);
}
