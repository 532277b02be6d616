/*
 * Reply to a write submission; the nullable fields carry a confirmation token, error details or
 * submission time only when set.
 */
namespace PlcMiddleware.Api.DTOs.Responses;

public class WriteCommandResponse
{
    public string CorrelationId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? Message { get; set; }
    public string? ConfirmationToken { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime? SubmittedAtUtc { get; set; }
}
