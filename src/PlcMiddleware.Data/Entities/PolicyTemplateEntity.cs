/*
 * Maps a policy_templates row holding a template's id, name, risk class and JSON body, plus when
 * and by whom it was last updated.
 */
namespace PlcMiddleware.Data.Entities;

/// <summary>EF entity for <c>policy_templates</c>.</summary>
public sealed class PolicyTemplateEntity
{
    public string TemplateId { get; set; } = null!;
    public string Name { get; set; } = null!;
    public string? Description { get; set; }
    public string RiskClass { get; set; } = "moderate";
    /// <summary>
    /// Starts as an empty JSON object, so a new entity has a parseable body rather than null.
    /// </summary>
    public string Json { get; set; } = "{}";
    public DateTime UpdatedAtUtc { get; set; }
    public string? UpdatedBy { get; set; }
}
