/*
 * Settings for one PLC: its connection and reconnect limits, its poll groups, and its tags, each
 * tag carrying its own write, acknowledgement, validation, permission, audit and scaling policies.
 * Optional parts such as Ack.Handshake, DataShaping, Scale and DriverSettings start null. Tags
 * refer to poll groups only through the PollGroupId string, which nothing here checks.
 */
using PlcMiddleware.Core.Enums;

namespace PlcMiddleware.Core.Models.Configuration;

public sealed class PlcConfiguration
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// Type is set to PlcType.Unknown by default, while DataType, AccessMode and ControlProfile on
    /// TagConfiguration take their enum's zero value.
    /// </summary>
    public PlcType Type { get; set; } = PlcType.Unknown;
    public string DisplayName { get; set; } = string.Empty;

    public PlcConnectionOptions Connection { get; set; } = new();

    public List<PollGroupConfiguration> PollGroups { get; set; } = new();
    public List<TagConfiguration> Tags { get; set; } = new();
}

public sealed class PlcConnectionOptions
{
    public string IpAddress { get; set; } = string.Empty;
    public int Port { get; set; }
    public int TimeoutMs { get; set; } = 5000;

    public ReconnectSettings Reconnect { get; set; } = new();

    /// <summary>
    /// DriverSettings stays null unless assigned, and its values are untyped objects.
    /// </summary>
    public Dictionary<string, object?>? DriverSettings { get; set; }
}

public sealed class ReconnectSettings
{
    public bool Enabled { get; set; } = true;
    public int MinDelayMs { get; set; } = 250;
    /// <summary>
    /// With the defaults the delay range is 250 to 5000, and no check keeps MinDelayMs at or below
    /// MaxDelayMs.
    /// </summary>
    public int MaxDelayMs { get; set; } = 5000;
}

public sealed class PollGroupConfiguration
{
    public string Id { get; set; } = string.Empty;
    public int IntervalMs { get; set; } = 1000;
}

public sealed class TagConfiguration
{
    public string Name { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public DataType DataType { get; set; }
    public AccessMode AccessMode { get; set; }
    public string PollGroupId { get; set; } = string.Empty;

    public TagWritePolicy WritePolicy { get; set; } = new();
    public TagAckPolicy Ack { get; set; } = new();
    public ValidationRules Validation { get; set; } = new();
    public PermissionsPolicy Permissions { get; set; } = new();
    public AuditPolicy Audit { get; set; } = new();
    public ControlProfile ControlProfile { get; set; }
    public string? Description { get; set; }
    public DataShaping? DataShaping { get; set; }
}

public sealed class TagWritePolicy
{
    public IngressMode SelectedIngress { get; set; }
    /// <summary>
    /// AllowedIngress starts empty, and nothing here requires SelectedIngress to appear in it.
    /// </summary>
    public List<IngressMode> AllowedIngress { get; set; } = new();
    public bool RequireConfirmation { get; set; }
    /// <summary>
    /// These nullable limits stay null unless set, which keeps a missing limit distinct from zero.
    /// </summary>
    public int? MaxWritesPerSecond { get; set; }
    public int? MaxUpdateRateHz { get; set; }
    public double? Deadband { get; set; }
    public int? TtlMs { get; set; }
    public bool OwnershipRequired { get; set; }
    public int? BacnetPriority { get; set; }
}

public sealed class TagAckPolicy
{
    public AckMode Mode { get; set; }
    public HandshakeDefinition? Handshake { get; set; }
}

public sealed class HandshakeDefinition
{
    /// <summary>
    /// All four addresses start empty and AckTimeoutMs starts at 2000.
    /// </summary>
    public string SequenceAddress { get; set; } = string.Empty;
    public string RequestBitAddress { get; set; } = string.Empty;
    public string AckSequenceAddress { get; set; } = string.Empty;
    public string AckBitAddress { get; set; } = string.Empty;
    public int AckTimeoutMs { get; set; } = 2000;
}

public sealed class ValidationRules
{
    /// <summary>
    /// Each rule stays null when unset instead of taking a default.
    /// </summary>
    public double? MinValue { get; set; }
    public double? MaxValue { get; set; }
    public List<string>? AllowedValues { get; set; }
    public string? RegexPattern { get; set; }
}

public sealed class PermissionsPolicy
{
    public List<string> AllowedRoles { get; set; } = new();
}

public sealed class AuditPolicy
{
    public bool LogAllWrites { get; set; } = true;
    public bool NotifyOnWrite { get; set; }
}

public sealed class DataShaping
{
    public Scale? Scale { get; set; }
}

public sealed class Scale
{
    /// <summary>
    /// Gain defaults to 1.0, while Offset defaults to 0.
    /// </summary>
    public double Gain { get; set; } = 1.0;
    public double Offset { get; set; }
}
