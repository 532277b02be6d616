/*
 * Version, environment and instance identity with StartTime, Uptime and counts of PLCs and tags.
 */
namespace PlcMiddleware.Api.DTOs.Responses;

public class SystemInfoResponse
{
    public string Version { get; set; } = string.Empty;
    public string Environment { get; set; } = string.Empty;
    public string InstanceId { get; set; } = string.Empty;
    public DateTime StartTime { get; set; }
    public TimeSpan Uptime { get; set; }
    public int PlcCount { get; set; }
    public int TotalTags { get; set; }
}
