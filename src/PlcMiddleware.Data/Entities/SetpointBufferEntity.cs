namespace PlcMiddleware.Data.Entities;

/// <summary>EF entity for the setpoint buffer persistence fallback.</summary>
public class SetpointBufferEntity
{
    /// <summary>Auto-increment primary key.</summary>
    public long Id { get; set; }

    /// <summary>Target PLC identifier.</summary>
    public required string PlcId { get; set; }

    /// <summary>Monitored tag name on the PLC.</summary>
    public required string TagName { get; set; }

    /// <summary>Value response serialized as JSON.</summary>
    public required string ValueJson { get; set; }

    /// <summary>Lease identifier this buffer entry is associated with.</summary>
    public required string LeaseId { get; set; }

    /// <summary>UTC timestamp when this buffer slot was last updated.</summary>
    public DateTime UpdatedAtUtc { get; set; }

    /// <summary>UTC timestamp when this buffer entry expires.</summary>
    public DateTime ExpiresAtUtc { get; set; }
}
