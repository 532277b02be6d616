/*
 * Status of one command identified by CorrelationId; CompletedAtUtc, RoundTripMs and the error
 * fields are nullable for states without those values.
 */
namespace PlcMiddleware.Api.DTOs.Responses;

public class CommandStatusResponse
{
    public string CorrelationId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? Message { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public long? RoundTripMs { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
}
