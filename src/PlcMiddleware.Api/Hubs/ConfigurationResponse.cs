namespace PlcMiddleware.Api.Hubs;

/// <summary>
/// Respuesta de estado de configuración
/// </summary>
public class ConfigurationResponse
{
    /// <summary>
    /// Required, so any initializer must set it.
    /// </summary>
    public required string ConfigVersion { get; set; }
    public int PlcCount { get; set; }
    public int TotalTags { get; set; }
    public DateTime LastModified { get; set; }
}
