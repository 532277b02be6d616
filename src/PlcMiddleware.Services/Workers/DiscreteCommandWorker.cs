using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PlcMiddleware.Core.Enums;
using PlcMiddleware.Core.Interfaces.Commands;
using PlcMiddleware.Core.Models.Commands;
using PlcMiddleware.Data.Entities;
using PlcMiddleware.Data.Repositories;
using System.Text.Json;

namespace PlcMiddleware.Services.Workers;

/// <summary>
/// Background worker that processes discrete commands from command_status table and, on the same
/// pass, writes the buffered continuous setpoints
/// </summary>
public sealed class DiscreteCommandWorker : BackgroundService
{
    private readonly ILogger<DiscreteCommandWorker> _logger;
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Pending rows are checked every 100 ms, and after a failed pass every 1000 ms.
    /// </summary>
    private readonly int _pollingIntervalMs = 100;

    public DiscreteCommandWorker(
        ILogger<DiscreteCommandWorker> logger,
        IServiceScopeFactory scopeFactory)
    {
        _logger = logger;
        _scopeFactory = scopeFactory;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("DiscreteCommandWorker iniciado");

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A new scope per pass gives repositories and executor a fresh lifetime each
                // cycle.
                using var scope = _scopeFactory.CreateScope();
                var statusRepository = scope.ServiceProvider.GetRequiredService<ICommandStatusRepository>();
                var commandExecutor = scope.ServiceProvider.GetRequiredService<IDiscreteCommandExecutor>();

                // Obtener comandos pendientes
                var pendingCommands = await statusRepository.GetPendingAsync();

                // A null or empty result only leads to the wait, never to an error.
                if (pendingCommands != null && pendingCommands.Count > 0)
                {
                    _logger.LogDebug("Procesando {Count} comandos pendientes", pendingCommands.Count);

                    foreach (var cmd in pendingCommands)
                    {
                        // Stops between commands on shutdown; remaining rows stay pending for the
                        // next start.
                        if (stoppingToken.IsCancellationRequested)
                            break;

                        // Catches per command so one bad row does not skip the rest of the batch.
                        try
                        {
                            await ProcessCommandAsync(cmd, statusRepository, commandExecutor, stoppingToken);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Error procesando comando {CorrelationId}",
                                cmd.CorrelationId);
                        }
                    }
                }

                await scope.ServiceProvider.GetRequiredService<IContinuousSetpointWriter>().WriteSetpointsAsync(stoppingToken);

                // Esperar antes de siguiente polling
                await Task.Delay(_pollingIntervalMs, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("DiscreteCommandWorker detenido");
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error en DiscreteCommandWorker");
                // This delay throws on shutdown, and that exception leaves ExecuteAsync without
                // the log line above.
                await Task.Delay(1000, stoppingToken);
            }
        }
    }

    /// <summary>
    /// Marks the row Executing before executing, then stores the executor result; any failure
    /// stores Failed with WORKER_EXECUTION_ERROR and the exception message.
    /// </summary>
    private async Task ProcessCommandAsync(
        CommandStatusEntity commandEntity,
        ICommandStatusRepository statusRepository,
        IDiscreteCommandExecutor commandExecutor,
        CancellationToken ct)
    {
        try
        {
            _logger.LogInformation(
                "Procesando comando {CorrelationId} para {PlcId}/{TagName}",
                commandEntity.CorrelationId, commandEntity.PlcId, commandEntity.TagName);

            // Actualizar estado a Executing
            commandEntity.Status = CommandStatus.Executing.ToString();
            // Saved before execution so the state is persisted while the write is in progress.
            await statusRepository.AddOrUpdateAsync(commandEntity, ct);

            // Deserializar el valor
            var value = JsonSerializer.Deserialize<object?>(commandEntity.ValueJson ?? "null");

            // Parsear IngressMode
            var ingressMode = Enum.Parse<IngressMode>(commandEntity.IngressMode);

            // Crear WriteCommand para el executor
            var writeCommand = new WriteCommand(
                CorrelationId: commandEntity.CorrelationId,
                IssuedAtUtc: commandEntity.IssuedAtUtc,
                PlcId: commandEntity.PlcId,
                TagName: commandEntity.TagName,
                Value: value,
                IngressMode: ingressMode,
                IssuedBy: commandEntity.IssuedBy,
                ClientId: commandEntity.ClientId,
                IdempotencyKey: commandEntity.IdempotencyKey
            );

            // Ejecutar el comando
            var result = await commandExecutor.ExecuteAsync(writeCommand, ct);

            // Actualizar estado en base de datos
            commandEntity.Status = result.Status.ToString();
            // Result fields overwrite the row as a whole, so values left null by the executor
            // clear earlier ones.
            commandEntity.CompletedAtUtc = result.CompletedAtUtc;
            commandEntity.FailureCode = result.FailureCode;
            commandEntity.FailureReason = result.FailureReason;
            commandEntity.RoundTripMs = result.RoundTripMs;

            // Saved without the token: the command has run, so its outcome is kept even when
            // shutdown cancelled it meanwhile.
            await statusRepository.AddOrUpdateAsync(commandEntity, CancellationToken.None);

            _logger.LogInformation(
                "Comando {CorrelationId} completado con estado {Status}",
                commandEntity.CorrelationId, result.Status);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error procesando comando {CorrelationId}", commandEntity.CorrelationId);

            // Marcar como fallido
            commandEntity.Status = CommandStatus.Failed.ToString();
            // Parse errors in ValueJson or IngressMode also land here. Cancellation during
            // execution does not: the executor returns it as a result, saved above.
            commandEntity.FailureCode = "WORKER_EXECUTION_ERROR";
            commandEntity.FailureReason = ex.Message;
            commandEntity.CompletedAtUtc = DateTime.UtcNow;

            try
            {
                // This save is wrapped separately so a repository error while recording failure is
                // only logged and does not escape to the batch loop.
                await statusRepository.AddOrUpdateAsync(commandEntity, ct);
            }
            catch (Exception updateEx)
            {
                _logger.LogError(updateEx, "Error actualizando estado de comando fallido");
            }
        }
    }
}
