namespace PlcMiddleware.Data.Entities;

/// <summary>
/// One row per PLC, keyed by PlcId. Json is the serialized PlcPolicyDto; Status holds a
/// PolicyStatus name.
/// </summary>
public class PlcPolicyOverrideEntity
{
    public string PlcId { get; set; } = string.Empty;
    public string Json { get; set; } = "{}";
    public string Status { get; set; } = string.Empty;
    public string? UpdatedBy { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
