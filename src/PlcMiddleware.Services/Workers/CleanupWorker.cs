/*
 * Deletes aged rows on a schedule: one pass at startup, then one per 24-hour tick until the host
 * stops. Each pass opens its own DI scope and computes one cutoff from the retention days. It then
 * runs four deletions in order: audit logs and command status rows older than the cutoff, then
 * expired idempotency keys and leases, where the services decide what counts as expired.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PlcMiddleware.Core.Interfaces.Services;
using PlcMiddleware.Data.Repositories;

namespace PlcMiddleware.Services.Workers;
/// <summary>
/// Background worker that periodically cleans old data from the database
/// </summary>
public sealed class CleanupWorker : BackgroundService
{
    private readonly ILogger<CleanupWorker> _logger;
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Read once in the constructor, so a changed setting applies only after a restart.
    /// </summary>
    private readonly int _retainDays;

    public CleanupWorker(
        ILogger<CleanupWorker> logger,
        IServiceScopeFactory scopeFactory,
        Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        _logger = logger;
        _scopeFactory = scopeFactory;
        // MiddlewareConfig.Middleware.Logging.RetainDays, else 30; a configured 0 yields a
        // cutoff of now and removes everything older than the run.
        _retainDays = configuration.GetValue<int?>("Middleware:Middleware:Logging:RetainDays")
            ?? 30;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("CleanupWorker iniciado (retención: {RetainDays} días)", _retainDays);

        // Run cleanup immediately on startup
        await RunCleanupOnceAsync(stoppingToken);

        // Created after the startup pass, so ticks count from that point and the first scheduled
        // pass comes about 24 hours after the startup pass ends.
        using var timer = new PeriodicTimer(TimeSpan.FromHours(24));

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await timer.WaitForNextTickAsync(stoppingToken);
                // RunCleanupOnceAsync catches every exception itself, including cancellation, so a
                // pass cut short by shutdown is logged as an error and the loop then exits at its
                // while check.
                await RunCleanupOnceAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error durante limpieza de datos. Reintentando en 5 minutos...");
                await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken);
            }
        }

        _logger.LogInformation("CleanupWorker detenido");
    }

    private async Task RunCleanupOnceAsync(CancellationToken ct)
    {
        _logger.LogInformation("Iniciando limpieza de datos antiguos...");

        var startTime = DateTime.UtcNow;

        try
        {
            // A hosted service lives as long as the host, so the scoped repositories come from a
            // fresh scope per pass and are released when it is disposed.
            using var scope = _scopeFactory.CreateScope();
            var auditRepository = scope.ServiceProvider.GetRequiredService<IAuditLogRepository>();
            var commandStatusRepository = scope.ServiceProvider.GetRequiredService<ICommandStatusRepository>();
            var idempotencyService = scope.ServiceProvider.GetRequiredService<IIdempotencyService>();
            var leaseRepository = scope.ServiceProvider.GetRequiredService<IControlLeaseRepository>();

            // Taken once per pass and shared by both dated deletions; with the default 30, a pass
            // at noon UTC removes rows older than noon UTC thirty days earlier.
            var cutoffDate = DateTime.UtcNow.AddDays(-_retainDays);

            // The four steps run one after another inside one try, so an exception in any of them
            // skips the steps after it until the next pass.
            await CleanupAuditLogsAsync(auditRepository, cutoffDate, ct);
            await CleanupCommandStatusAsync(commandStatusRepository, cutoffDate, ct);
            await CleanupIdempotencyKeysAsync(idempotencyService, ct);
            await CleanupLeasesAsync(leaseRepository, ct);

            var duration = DateTime.UtcNow - startTime;
            _logger.LogInformation("Limpieza completada en {Duration}", duration);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fatal ejecutando limpieza (RunCleanupOnceAsync)");
        }
    }

    private Task CleanupAuditLogsAsync(IAuditLogRepository auditRepository, DateTime cutoffDate, CancellationToken ct)
    {
        _logger.LogInformation("Eliminando audit logs anteriores a {CutoffDate}", cutoffDate);
        return auditRepository.DeleteOlderThanAsync(cutoffDate, ct);
    }

    private Task CleanupCommandStatusAsync(ICommandStatusRepository commandStatusRepository, DateTime cutoffDate, CancellationToken ct)
    {
        _logger.LogInformation("Eliminando command status anteriores a {CutoffDate}", cutoffDate);
        return commandStatusRepository.DeleteOlderThanAsync(cutoffDate, ct);
    }

    /// <summary>
    /// Takes no cutoff: which keys are expired is left to the service, independent of the retention
    /// days.
    /// </summary>
    private Task CleanupIdempotencyKeysAsync(IIdempotencyService idempotencyService, CancellationToken ct)
    {
        _logger.LogInformation("Eliminando idempotency keys expiradas");
        return idempotencyService.CleanExpiredAsync(ct);
    }

    private Task CleanupLeasesAsync(IControlLeaseRepository leaseRepository, CancellationToken ct)
    {
        _logger.LogInformation("Eliminando leases expirados");
        return leaseRepository.DeleteExpiredAsync(ct);
    }
}
