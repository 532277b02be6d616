/*
 * Lease outcome for the API, shaped like LeaseResult.
 */
namespace PlcMiddleware.Api.DTOs.Responses;

public class LeaseResponse
{
    public bool Success { get; set; }
    public string? LeaseId { get; set; }
    public DateTime? ExpiresAtUtc { get; set; }
    public string? ErrorMessage { get; set; }
}
