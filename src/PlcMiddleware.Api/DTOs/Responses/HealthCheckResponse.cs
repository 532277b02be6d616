/*
 * Overall Status plus one HealthStatus entry per named check.
 */
namespace PlcMiddleware.Api.DTOs.Responses;

public class HealthCheckResponse
{
    public string Status { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    public Dictionary<string, HealthStatus> Checks { get; set; } = new();
}
