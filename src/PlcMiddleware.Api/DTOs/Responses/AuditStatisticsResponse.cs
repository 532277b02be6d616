/*
 * Command counts and timings for the FromUtc to ToUtc window, broken down by PLC id, by user and
 * by error text, each mapped to its count.
 */
namespace PlcMiddleware.Api.DTOs.Responses;

public class AuditStatisticsResponse
{
    public DateTime FromUtc { get; set; }
    public DateTime ToUtc { get; set; }
    public int TotalCommands { get; set; }
    public int SuccessfulCommands { get; set; }
    public int FailedCommands { get; set; }
    public int RejectedCommands { get; set; }
    public int TimedOutCommands { get; set; }
    public double AverageRoundTripMs { get; set; }
    public Dictionary<string, int> CommandsByPlc { get; set; } = new();
    public Dictionary<string, int> CommandsByUser { get; set; } = new();
    public Dictionary<string, int> TopErrors { get; set; } = new();
}
