/*
 * Keeps PLC tags polled and published as telemetry, and restarts the whole setup whenever the
 * control plane signals a configuration change. Each pass of ExecuteAsync loads the configuration
 * in a short-lived scope, connects every PLC, then starts one PollGroupAsync task per poll group,
 * all bound to a per-pass token linked to the host's stopping token. It waits until either every
 * poll task has ended or a change arrives; a change cancels the pass token, disconnects the PLCs
 * and loops to reload. StopAsync disconnects PLCs only after the polling loop has stopped.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PlcMiddleware.Configuration.Services;
using PlcMiddleware.Core.Interfaces.Drivers;
using PlcMiddleware.Core.Interfaces.Services;
using PlcMiddleware.Core.Models.Configuration;
using PlcMiddleware.Core.Models.Telemetry;

namespace PlcMiddleware.Services.Workers;

/// <summary>
/// Background worker that polls PLC tags and publishes telemetry
/// Supports per-PollGroup polling intervals
/// </summary>
public sealed class PollingWorker : BackgroundService
{
    private readonly ILogger<PollingWorker> _logger;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IConfigurationChangeNotifier _configChangeNotifier;
    private readonly IPlcDriverFactory _driverFactory;
    private readonly ITelemetryPublisher _telemetryPublisher;
    /// <summary>
    /// Per-pass registry of poll tasks, keyed by PLC Id and then poll group Id, cleared and
    /// refilled each pass. A repeated Id replaces the earlier entry, so that task keeps running but
    /// is not among the tasks awaited.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, Task>> _pollTasks = new();

    public PollingWorker(
        ILogger<PollingWorker> logger,
        IServiceScopeFactory scopeFactory,
        IPlcDriverFactory driverFactory,
        ITelemetryPublisher telemetryPublisher,
        IConfigurationChangeNotifier configChangeNotifier)
    {
        _logger = logger;
        _scopeFactory = scopeFactory;
        _driverFactory = driverFactory;
        _telemetryPublisher = telemetryPublisher;
        _configChangeNotifier = configChangeNotifier;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("PollingWorker iniciado");

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                MiddlewareConfig config;

                // Obtener configuración PLC desde BD
                using (var scope = _scopeFactory.CreateScope())
                {
                    var configManager = scope.ServiceProvider.GetRequiredService<IPlcConfigurationManager>();
                    // Loaded on every pass, so a restart after a change signal picks up the new
                    // PLCs, groups and tags; the scope is released before polling starts.
                    config = await configManager.GetConfigurationAsync(stoppingToken);
                }

                // Reset poll tasks for this configuration snapshot
                _pollTasks.Clear();

                // Per-iteration CTS so we can tear down and restart polling without crashing the host
                using var runCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                // Cancelled either by host shutdown, through the link, or by the change branch
                // below; every connect call and poll task of this pass observes it.
                var runToken = runCts.Token;

                // Conectar todos los PLCs (iterar PLCs, NO grupos)
                await ConnectAllPlcsAsync(config.Plcs, runToken);

                // Para cada PLC, iniciar task de polling por cada PollGroup
                foreach (var plc in config.Plcs)
                {
                    _pollTasks[plc.Id] = new Dictionary<string, Task>();

                    foreach (var pollGroup in plc.PollGroups)
                    {
                        // Not awaited: the task runs concurrently. A group that is skipped, or has
                        // no tags, returns at once as an already finished task.
                        var task = PollGroupAsync(plc, pollGroup, runToken);
                        _pollTasks[plc.Id][pollGroup.Id] = task;

                        _logger.LogInformation(
                            "Iniciado polling PLC={PlcId} PollGroup={GroupId} Interval={Interval}ms",
                            plc.Id, pollGroup.Id, pollGroup.IntervalMs);
                    }
                }

                // Flatten tasks
                var allTasks = _pollTasks.Values.SelectMany(d => d.Values).ToList();

                // Also listen for configuration change signals from control plane
                var changeTask = _configChangeNotifier.WaitForChangeAsync(stoppingToken);

                // If there are no tasks (no PollGroups), we should not exit the worker.
                // Wait for a configuration change and then restart the polling loop.
                if (allTasks.Count == 0)
                {
                    _logger.LogInformation("No polling tasks configured. Waiting for configuration changes...");

                    // This path reloads without calling DisconnectAllPlcsAsync, so PLCs connected
                    // above stay connected into the next pass.
                    await changeTask; // when a change arrives we'll restart

                    _logger.LogInformation("Cambio de configuración detectado. Reiniciando polling...");
                    continue; // restart outer while loop
                }

                var pollingTask = Task.WhenAll(allTasks);
                // Poll loops run until the pass token is cancelled, so pollingTask normally wins
                // only when every group returned early; otherwise the change signal decides.
                var completedTask = await Task.WhenAny(pollingTask, changeTask);

                if (completedTask == changeTask)
                {
                    _logger.LogInformation("Cambio de configuración detectado. Reiniciando polling...");

                    // Signal all per-iteration polling tasks to stop
                    runCts.Cancel();

                    // Best-effort disconnect of PLCs before restarting
                    try
                    {
                        // Uses the stopping token because runToken has just been cancelled.
                        await DisconnectAllPlcsAsync(config.Plcs, stoppingToken);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Error durante desconexión al reiniciar polling.");
                    }

                    continue; // restart outer while loop
                }

                // All polling tasks have finished
                await pollingTask;
                // Reached only when every poll task has returned, such as all groups having no
                // tags or unsupported types; as with no groups, wait for a change and restart.
                await changeTask;
                continue;
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("PollingWorker detenido");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fatal en PollingWorker");
            // Any other exception, such as from loading the configuration or a faulted
            // pollingTask, is logged and rethrown so ExecuteAsync ends faulted instead of looping.
            throw;
        }
    }

    /// <summary>
    /// Tries each PLC in list order and logs, rather than throws, any failure, so one unreachable
    /// or unsupported PLC does not stop the others; a supported PLC left disconnected is retried by
    /// its poll groups on each tick.
    /// </summary>
    private async Task ConnectAllPlcsAsync(IReadOnlyList<PlcConfiguration> plcs, CancellationToken runToken)
    {
        foreach (var plc in plcs)
        {
            try
            {
                _logger.LogInformation("Conectando a PLC {PlcId}...", plc.Id);

                var driver = _driverFactory.GetDriver(plc.Type);
                await driver.ConnectAsync(plc, runToken);
                
                // Returning from ConnectAsync is not taken as success; IsConnected decides which
                // message is logged.
                if (driver.IsConnected(plc.Id))
                {
                    _logger.LogInformation("PLC {PlcId} conectado exitosamente", plc.Id);
                }
                else
                {
                    _logger.LogWarning("No se pudo conectar a PLC {PlcId}", plc.Id);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error conectando a PLC {PlcId}", plc.Id);
            }
        }
    }

    /// <summary>
    /// Each tick reconnects the PLC if needed, reads all the group's tags in one request and
    /// publishes the values and the PLC's connection status, until the pass token is cancelled.
    /// Returns at once when the PLC type has no driver or no tag belongs to the group.
    /// </summary>
    private async Task PollGroupAsync(
        PlcConfiguration plc,
        PollGroupConfiguration pollGroup,
        CancellationToken runToken)
    {
        // Validate driver type early to provide a clear diagnostic rather than surfacing as a timer error
        try
        {
            // Only NotSupportedException is caught here; any other exception from GetDriver faults
            // this group's task.
            _ = _driverFactory.GetDriver(plc.Type);
        }
        catch (NotSupportedException ex)
        {
            _logger.LogError(ex, "PLC {PlcId} has unsupported Type={PlcType}. Polling skipped.", plc.Id, plc.Type);
            return;
        }

        var driver = _driverFactory.GetDriver(plc.Type);
        // Tags join a group only by an exact PollGroupId match; a tag whose PollGroupId names no
        // group of its PLC is never polled.
        var tagsInGroup = plc.Tags.Where(t => t.PollGroupId == pollGroup.Id).ToList();

        if (tagsInGroup.Count == 0)
        {
            _logger.LogDebug("Poll group {GroupId} de PLC {PlcId} no tiene tags configurados", pollGroup.Id, plc.Id);
            return;
        }

        _logger.LogInformation(
            "Poll group {GroupId} de PLC {PlcId} monitoreando {TagCount} tags",
            pollGroup.Id, plc.Id, tagsInGroup.Count);

        // PeriodicTimer rejects a period under 1 ms, so an IntervalMs of 0 or less throws here,
        // outside the loop's try, and faults only this group's task.
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(pollGroup.IntervalMs));

        while (!runToken.IsCancellationRequested)
        {
            try
            {
                // The first read comes one interval after start, about 500 ms in for IntervalMs
                // 500; ticks missed while a read runs long collapse into one.
                await timer.WaitForNextTickAsync(runToken);

                // Verificar si el PLC está conectado
                if (!driver.IsConnected(plc.Id))
                {
                    _logger.LogWarning("PLC {PlcId} desconectado, intentando reconectar...", plc.Id);

                    try
                    {
                        await driver.ConnectAsync(plc, runToken);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error reconectando PLC {PlcId}", plc.Id);
                        await _telemetryPublisher.PublishConnectionStatusAsync(plc.Id, false, runToken);
                        // A failed reconnect skips this tick's read and the next tick tries again;
                        // after a reconnect that does not throw, the read goes ahead without
                        // checking IsConnected again.
                        continue;
                    }
                }

                // Leer los tags del grupo
                var tagRequests = tagsInGroup
                    .Select(t => new TagReadRequest(t.Name, t.Address, t.DataType))
                    .ToList();

                var result = await driver.ReadAsync(plc.Id, tagRequests, runToken);

                // Connection status is per PLC, so each of its groups publishes it after every
                // read: true before the values, false on a failed read with no values published.
                if (result.Success)
                {
                    _logger.LogDebug(
                        "Leídos {Count} tags del poll group {GroupId} de PLC {PlcId}",
                        result.Values.Count, pollGroup.Id, plc.Id);

                    // Publicar estado de conexión exitoso
                    await _telemetryPublisher.PublishConnectionStatusAsync(plc.Id, true, runToken);

                    // Publicar valores de tags
                    await _telemetryPublisher.PublishTagValuesAsync(plc.Id, result.Values, runToken);

                    // Log acumulativo de valores (solo si es necesario para debugging)
                    foreach (var val in result.Values)
                    {
                        _logger.LogTrace("{PlcId}/{TagName} = {Value} (Quality: {Quality})",
                            plc.Id, val.TagName, val.Value, val.Quality);
                    }
                }
                else
                {
                    _logger.LogWarning(
                        "Error leyendo poll group {GroupId} de PLC {PlcId}: {Error}",
                        pollGroup.Id, plc.Id, result.ErrorMessage);

                    // Publicar estado de conexión fallido
                    await _telemetryPublisher.PublishConnectionStatusAsync(plc.Id, false, runToken);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation of runToken, from a change or shutdown, ends the loop here and
                // reaches the closing log.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Error en polling de grupo {GroupId} de PLC {PlcId}",
                    pollGroup.Id, plc.Id);

                await _telemetryPublisher.PublishConnectionStatusAsync(plc.Id, false, runToken);
                // Cancellation during this back-off, or during the publish above it, is outside
                // the try and leaves the method as a cancelled task, skipping the closing log.
                await Task.Delay(1000, runToken);
            }
        }

        _logger.LogInformation(
            "Polling detenido para grupo {GroupId} de PLC {PlcId}",
            pollGroup.Id, plc.Id);
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Deteniendo PollingWorker...");

        // Called before disconnecting, so no poll loop is left to reconnect a PLC once it is
        // disconnected.
        await base.StopAsync(cancellationToken);

        // Desconectar PLCs
        try
        {
            MiddlewareConfig config;
            using (var scope = _scopeFactory.CreateScope())
            {
                var configManager = scope.ServiceProvider.GetRequiredService<IPlcConfigurationManager>();
                // Loads the configuration afresh instead of reusing the running pass's snapshot,
                // so a PLC dropped from the configuration after it was connected is not
                // disconnected here.
                config = await configManager.GetConfigurationAsync(cancellationToken);
            }

            foreach (var plc in config.Plcs)
            {
                try
                {
                    var driver = _driverFactory.GetDriver(plc.Type);
                    await driver.DisconnectAsync(plc.Id, cancellationToken);

                    _logger.LogInformation("PLC {PlcId} desconectado", plc.Id);
                    await _telemetryPublisher.PublishConnectionStatusAsync(plc.Id, false, cancellationToken);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error desconectando PLC {PlcId}", plc.Id);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error desconectando PLCs");
        }

        _logger.LogInformation("PollingWorker detenido");
    }

    /// <summary>
    /// Used on configuration restart with the snapshot being torn down; unlike StopAsync it
    /// publishes no connection status.
    /// </summary>
    private async Task DisconnectAllPlcsAsync(IEnumerable<PlcConfiguration> plcs, CancellationToken ct)
    {
        foreach (var plc in plcs)
        {
            try
            {
                var driver = _driverFactory.GetDriver(plc.Type);
                await driver.DisconnectAsync(plc.Id, ct);
                _logger.LogInformation("PLC {PlcId} disconnected", plc.Id);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error disconnecting PLC {PlcId}", plc.Id);
            }
        }
    }
}
