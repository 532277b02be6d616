namespace PlcMiddleware.Api.DTOs.Requests;

public class SetpointRequest
{
    public string PlcId { get; set; } = string.Empty;
    public string TagName { get; set; } = string.Empty;
    /// <summary>
    /// Typed as object, so a value bound from JSON arrives as a JsonElement.
    /// </summary>
    public object Value { get; set; } = null!;
    public string LeaseId { get; set; } = string.Empty;
}
