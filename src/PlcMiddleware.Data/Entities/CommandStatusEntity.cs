namespace PlcMiddleware.Data.Entities;

/// <summary>
/// Keyed by CorrelationId. IngressMode and Status hold enum names (IngressMode, CommandStatus)
/// that readers parse back with Enum.Parse.
/// </summary>
public class CommandStatusEntity
{
    public string CorrelationId { get; set; } = string.Empty;
    public string PlcId { get; set; } = string.Empty;
    public string TagName { get; set; } = string.Empty;
    public DateTime IssuedAtUtc { get; set; }
    public string IssuedBy { get; set; } = string.Empty;
    public string? ClientId { get; set; }
    public string IngressMode { get; set; } = string.Empty;
    public string? IdempotencyKey { get; set; }
    public string Status { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public string? FailureCode { get; set; }
    public string? FailureReason { get; set; }
    public long? RoundTripMs { get; set; }
    public string? ValueJson { get; set; }
}
