namespace PlcMiddleware.Api.Hubs;

/// <summary>
/// DTO para transferir valores de tags a través de SignalR
/// </summary>
public class TagValueDto
{
    public required string TagName { get; set; }
    /// <summary>
    /// Typed as object; the actual runtime type decides how it is serialized to clients.
    /// </summary>
    public required object Value { get; set; }
    /// <summary>
    /// Quality enum name as text, from ToString().
    /// </summary>
    public required string Quality { get; set; }
    public DateTime Timestamp { get; set; }
}
