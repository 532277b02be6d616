/*
 * Plain settings classes forming one configuration tree rooted at MiddlewareConfig, with
 * middleware, API, PLC list, command pipeline, SignalR and persistence sections. Every nested
 * section property is initialized with new(), so a newly constructed tree can be walked without
 * null checks, except Persistence.Sqlite, which starts null. The classes only hold data, and
 * nothing here validates values or links sections.
 */
namespace PlcMiddleware.Core.Models.Configuration;

public sealed class MiddlewareConfig
{
    /// <summary>
    /// SchemaVersion starts at 0 and ConfigVersion starts as an empty string, and nothing here
    /// compares them.
    /// </summary>
    public int SchemaVersion { get; set; }
    public string ConfigVersion { get; set; } = string.Empty;

    public MiddlewareSettings Middleware { get; set; } = new();
    public ApiSettings Api { get; set; } = new();
    public List<PlcConfiguration> Plcs { get; set; } = new();

    public CommandPipelineSettings CommandPipeline { get; set; } = new();
    public SignalRSettings SignalR { get; set; } = new();
    public PersistenceSettings Persistence { get; set; } = new();
}

public sealed class MiddlewareSettings
{
    public string InstanceId { get; set; } = string.Empty;
    public string Environment { get; set; } = string.Empty;

    public NetworkSettings Network { get; set; } = new();
    public SecuritySettings Security { get; set; } = new();
    public LoggingSettings Logging { get; set; } = new();
}

public sealed class NetworkSettings
{
    /// <summary>
    /// UiPort and ApiPort have no initializer and start at 0.
    /// </summary>
    public int UiPort { get; set; }
    public int ApiPort { get; set; }
    public string BindAddress { get; set; } = "0.0.0.0";
}

public sealed class SecuritySettings
{
    public bool RequireAuthentication { get; set; }
    public bool RequireHttps { get; set; }
    public bool LocalUiOnlyByDefault { get; set; }
}

public sealed class LoggingSettings
{
    public string Level { get; set; } = "Information";
    public int RetainDays { get; set; } = 30;
}

public sealed class ApiSettings
{
    public TelemetryPushSettings TelemetryPush { get; set; } = new();
}

public sealed class TelemetryPushSettings
{
    public bool Enabled { get; set; }
    public string EndpointUrl { get; set; } = string.Empty;
    public AuthSettings Auth { get; set; } = new();
    public BatchingSettings Batching { get; set; } = new();
    public RetrySettings Retry { get; set; } = new();
}

public sealed class AuthSettings
{
    /// <summary>
    /// Both values start empty, and nothing here limits which Type strings are accepted.
    /// </summary>
    public string Type { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
}

public sealed class BatchingSettings
{
    /// <summary>
    /// The defaults are up to 100 items per batch and a 1000 interval, and neither is
    /// range-checked, so zero or negative values pass through.
    /// </summary>
    public int MaxBatchSize { get; set; } = 100;
    public int FlushIntervalMs { get; set; } = 1000;
}

public sealed class RetrySettings
{
    /// <summary>
    /// Only the defaults of 3 retries and a 250 base delay are set here, not how the delay changes
    /// between attempts.
    /// </summary>
    public int MaxRetries { get; set; } = 3;
    public int BaseDelayMs { get; set; } = 250;
}

public sealed class CommandPipelineSettings
{
    public QueueSettings Queue { get; set; } = new();
    public IdempotencySettings Idempotency { get; set; } = new();
}

public sealed class QueueSettings
{
    public int MaxQueueLengthPerPlc { get; set; } = 1000;
}

public sealed class IdempotencySettings
{
    public int DedupeWindowSeconds { get; set; } = 30;
}

public sealed class SignalRSettings
{
    public HubsSettings Hubs { get; set; } = new();
    public ControlOwnershipSettings ControlOwnership { get; set; } = new();
}

public sealed class HubsSettings
{
    public string TelemetryHub { get; set; } = "/hubs/telemetry";
    public string CommandHub { get; set; } = "/hubs/commands";
    public string ConfigHub { get; set; } = "/hubs/config";
}

public sealed class ControlOwnershipSettings
{
    /// <summary>
    /// With the defaults, RenewalMs of 1000 is one fifth of DefaultLeaseMs of 5000, but nothing
    /// keeps renewal shorter than the lease.
    /// </summary>
    public int DefaultLeaseMs { get; set; } = 5000;
    public int RenewalMs { get; set; } = 1000;
}

public sealed class PersistenceSettings
{
    /// <summary>
    /// Mode defaults to Sqlite, yet Sqlite has no initializer and stays null until assigned, so
    /// readers must handle null even when Mode is Sqlite.
    /// </summary>
    public string Mode { get; set; } = "Sqlite";
    public SqliteSettings? Sqlite { get; set; }
}

public sealed class SqliteSettings
{
    public string FilePath { get; set; } = "data/middleware.db";
}
