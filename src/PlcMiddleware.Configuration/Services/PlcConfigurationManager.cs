/*
 * Keeps one cached MiddlewareConfig, and picks its source on the first read. That source is the
 * database's current record if it exists and deserializes, otherwise the options-monitored file
 * value. One SemaphoreSlim serialises the first load, reload, save and the file-change callback,
 * so the cache and both flags change together. Saving validates, serializes, appends a history
 * record, upserts the current record, switches the source to the database and notifies listeners.
 * Once the database is the source, file changes are ignored, and reload returns to the file only
 * if the current record disappears.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PlcMiddleware.Core.Interfaces.Configuration;
using PlcMiddleware.Core.Models.Configuration;
using PlcMiddleware.Data.Entities;
using PlcMiddleware.Data.Repositories;

namespace PlcMiddleware.Configuration.Services;

public class PlcConfigurationManager : IPlcConfigurationManager
{
    private readonly ILogger<PlcConfigurationManager> _logger;
    private readonly IOptionsMonitor<MiddlewareConfig> _configMonitor;

    private readonly IConfigHistoryRepository _historyRepository;
    private readonly IConfigCurrentRepository _currentRepository;

    private readonly IConfigurationValidator _validator;
    private readonly IConfigurationChangeNotifier _changeNotifier;

    /// <summary>
    /// Null until the first load, reload or save assigns it, and only read or written while _lock
    /// is held.
    /// </summary>
    private MiddlewareConfig? _cachedConfig;
    /// <summary>
    /// One permit, and it is not reentrant: a method holding it must never call
    /// GetConfigurationAsync, which takes it again.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// True once the first-load source decision has been made, either by GetConfigurationAsync or
    /// by a save.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// True while the database record is the source; the file-change callback applies only while
    /// this is false.
    /// </summary>
    private bool _dbHasCurrent;

    /// <summary>
    /// The same options are used for saving and loading, so stored JSON uses camelCase names and
    /// enums as strings, and it reads back regardless of letter case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    public PlcConfigurationManager(
        ILogger<PlcConfigurationManager> logger,
        IOptionsMonitor<MiddlewareConfig> configMonitor,
        IConfigHistoryRepository historyRepository,
        IConfigCurrentRepository currentRepository,
        IConfigurationValidator validator,
        IConfigurationChangeNotifier changeNotifier)
    {
        _logger = logger;
        _configMonitor = configMonitor;

        _historyRepository = historyRepository;
        _currentRepository = currentRepository;

        _validator = validator;
        _changeNotifier = changeNotifier;

        // Solo refresca cache desde archivo si aún NO existe CurrentConfig en la DB
        _configMonitor.OnChange(config =>
        {
            // Takes the lock, so a running save finishes first. It is skipped before the first
            // load, so the first load still decides the source, and also once the database is the
            // source.
            _lock.Wait();
            try
            {
                if (!_initialized || _dbHasCurrent)
                    return;

                _logger.LogInformation("Configuración (archivo) recargada; aplicando porque no existe CurrentConfig en DB.");
                _cachedConfig = config;
                // The callback is synchronous, so the notification task is started but not
                // awaited.
                _ = _changeNotifier.NotifyChangedAsync();
            }
            finally
            {
                _lock.Release();
            }
        });
    }

    public async Task<MiddlewareConfig> GetConfigurationAsync(CancellationToken ct = default)
    {
        // The lock is held across the first load, so concurrent first callers do not both query
        // the database; later calls just return the cache.
        await _lock.WaitAsync(ct);
        try
        {
            if (!_initialized)
            {
                _logger.LogInformation("Inicializando configuración (Hybrid): DB CurrentConfig -> fallback a archivo.");

                var current = await _currentRepository.GetAsync(ct);
                if (current is not null)
                {
                    var cfg = TryDeserialize(current.ConfigJson);
                    if (cfg is not null)
                    {
                        _cachedConfig = cfg;
                        _dbHasCurrent = true;
                        _initialized = true;
                        _logger.LogInformation("Configuración cargada desde DB (ConfigCurrent).");
                        return _cachedConfig;
                    }

                    // A record that exists but fails to deserialize leaves _dbHasCurrent false, so
                    // file changes apply afterwards and reload reads the file.
                    _logger.LogWarning("ConfigCurrent existe pero no se pudo deserializar; usando archivo como fallback.");
                }

                _cachedConfig = _configMonitor.CurrentValue;
                _dbHasCurrent = false;
                _initialized = true;
                _logger.LogInformation("Configuración cargada desde archivo (bootstrap).");
            }

            return _cachedConfig!;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<PlcConfiguration?> GetPlcConfigurationAsync(string plcId, CancellationToken ct = default)
    {
        var config = await GetConfigurationAsync(ct);
        // The first PLC whose Id matches exactly (ordinal, case-sensitive) wins; null when none
        // matches.
        return config.Plcs.FirstOrDefault(p => p.Id == plcId);
    }

    public async Task<TagConfiguration?> GetTagConfigurationAsync(string plcId, string tagName, CancellationToken ct = default)
    {
        var plc = await GetPlcConfigurationAsync(plcId, ct);
        // An unknown PLC yields null without searching any tags.
        return plc?.Tags.FirstOrDefault(t => t.Name == tagName);
    }

    public async Task ReloadConfigurationAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            _logger.LogInformation("Recargando configuración (Hybrid) ...");

            if (_dbHasCurrent)
            {
                var current = await _currentRepository.GetAsync(ct);
                if (current is not null)
                {
                    var cfg = TryDeserialize(current.ConfigJson);
                    if (cfg is not null)
                    {
                        _cachedConfig = cfg;
                        _logger.LogInformation("Configuración recargada desde DB.");
                    }
                    else
                    {
                        // The cache is kept, yet listeners are still notified below.
                        _logger.LogWarning("No se pudo deserializar ConfigCurrent; manteniendo cache actual.");
                    }
                }
                else
                {
                    // With the record gone, the manager goes back to file mode, so the file-change
                    // callback applies again.
                    _logger.LogWarning("DB no tiene ConfigCurrent; cambiando a modo archivo (bootstrap).");
                    _cachedConfig = _configMonitor.CurrentValue;
                    _dbHasCurrent = false;
                }
            }
            else
            {
                // A reload before any read leaves _initialized false, so the next
                // GetConfigurationAsync still runs the first-load check and may replace this value
                // with the database record.
                _cachedConfig = _configMonitor.CurrentValue;
                _logger.LogInformation("Configuración recargada desde archivo.");
            }

            // Runs in every branch while the lock is still held.
            await _changeNotifier.NotifyChangedAsync(ct);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task SaveConfigurationAsync(MiddlewareConfig config, string savedBy, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            _logger.LogInformation("Aplicando nueva configuración (Hybrid) por usuario {User}", savedBy);

            // Validation happens before anything is written. For errors "a" and "b" the exception
            // message ends "a | b", and the cache and flags stay unchanged.
            var (isValid, errors) = _validator.Validate(config);
            if (!isValid)
            {
                var msg = "Configuración inválida: " + string.Join(" | ", errors);
                _logger.LogWarning(msg);
                throw new ArgumentException(msg);
            }

            // 1) History: snapshot siempre (ConfigVersion, SchemaVersion, AppliedAtUtc, AppliedBy, ConfigJson)
            var configJson = JsonSerializer.Serialize(config, JsonOptions);

            var history = new ConfigHistoryEntity
            {
                ConfigVersion = config.ConfigVersion,
                SchemaVersion = config.SchemaVersion,
                AppliedAtUtc = DateTime.UtcNow,
                AppliedBy = savedBy,
                ConfigJson = configJson,
                ChangeDescription = "Applied via API/UI"
            };

            // History is written first. If the upsert then throws, the history row remains, but
            // the cache and flags are untouched because step 3 is never reached.
            await _historyRepository.AddAsync(history, ct);

            // 2) Current: siempre upsert id=1 => DB es la ÚNICA fuente en runtime
            var current = new ConfigCurrentEntity
            {
                Id = 1,
                ConfigVersion = config.ConfigVersion,
                SchemaVersion = config.SchemaVersion,
                AppliedAtUtc = DateTime.UtcNow,
                AppliedBy = savedBy,
                ConfigJson = configJson,
                ChangeDescription = "Applied via API/UI"
            };

            await _currentRepository.UpsertAsync(current, ct);

            // 3) Aplicar cache en memoria
            _cachedConfig = config;
            // Setting this means a save made before any read skips the first-load check entirely.
            _initialized = true;
            _dbHasCurrent = true;

            _logger.LogInformation("Configuración aplicada y persistida en DB (ConfigCurrent).");

            await _changeNotifier.NotifyChangedAsync(ct);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Returns null both for malformed JSON (logged) and for the JSON literal null; callers treat
    /// both as unusable.
    /// </summary>
    private MiddlewareConfig? TryDeserialize(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<MiddlewareConfig>(json, JsonOptions);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Fallo deserializando configuración JSON.");
            return null;
        }
    }
}
