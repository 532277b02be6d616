/*
 * API shape of one audit log entry. It matches AuditLogEntity field for field, except that the
 * entity's ValueText appears here as Value.
 */
namespace PlcMiddleware.Api.DTOs.Responses;

public class AuditLogEntryResponse
{
    public DateTime TimestampUtc { get; set; }
    public string PlcId { get; set; } = string.Empty;
    public string TagName { get; set; } = string.Empty;
    public string CorrelationId { get; set; } = string.Empty;
    public string IssuedBy { get; set; } = string.Empty;
    public string? ClientId { get; set; }
    public string IngressMode { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? FailureCode { get; set; }
    public string? FailureReason { get; set; }
    /// <summary>
    /// Null when no round-trip time was recorded.
    /// </summary>
    public long? RoundTripMs { get; set; }
}
