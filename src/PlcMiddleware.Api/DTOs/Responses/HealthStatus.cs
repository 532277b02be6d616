namespace PlcMiddleware.Api.DTOs.Responses;

/// <summary>
/// Same simple name as Microsoft.Extensions.Diagnostics.HealthChecks.HealthStatus; a file that
/// imports both namespaces must qualify it.
/// </summary>
public class HealthStatus
{
    public bool Healthy { get; set; }
    public string Message { get; set; } = string.Empty;
    public long ResponseTimeMs { get; set; }
}
