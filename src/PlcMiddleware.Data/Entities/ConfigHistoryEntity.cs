/*
 * Row of config_history: one applied configuration kept as ConfigJson, with schema and
 * configuration versions and who applied it.
 */
namespace PlcMiddleware.Data.Entities;

public class ConfigHistoryEntity
{
    public int Id { get; set; }
    public int SchemaVersion { get; set; }
    public string ConfigVersion { get; set; } = string.Empty;
    public DateTime AppliedAtUtc { get; set; }
    public string AppliedBy { get; set; } = string.Empty;
    public string ConfigJson { get; set; } = string.Empty;
    public string? ChangeDescription { get; set; }
}
