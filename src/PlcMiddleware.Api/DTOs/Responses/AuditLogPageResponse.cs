/*
 * One page of audit entries; TotalCount spans all pages, not only Items.
 */
namespace PlcMiddleware.Api.DTOs.Responses;

/// <summary>PageNumber is zero-based.</summary>
public class AuditLogPageResponse
{
    public long TotalCount { get; set; }
    public int PageSize { get; set; }
    public int PageNumber { get; set; }
    public List<AuditLogEntryResponse> Items { get; set; } = new();
}
