/*
 * Stores governance settings through the Entity Framework context: per-PLC policy overrides,
 * policy templates, integration clients and one ownership-settings record. Each row keeps a few
 * plain columns next to a Json column that holds the whole serialized DTO. Reads deserialize the
 * Json and then lay the column values over it, so a column wins where both hold a value. Writes
 * find or add the row, set its columns, serialize the normalized DTO into Json and call
 * SaveChangesAsync. An upsert puts a policy back to Draft, and PublishPlcPolicyAsync is the method
 * that sets Published.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PlcMiddleware.Core.Interfaces.Governance;
using PlcMiddleware.Core.Models.Governance;
using PlcMiddleware.Core.Security;
using PlcMiddleware.Data;
using PlcMiddleware.Data.Entities;

namespace PlcMiddleware.Services.Governance;

public sealed class GovernanceService : IGovernanceService
{
    /// <summary>
    /// Shared by every method. Reads use AsNoTracking, while writes load tracked rows so that
    /// SaveChangesAsync picks up the changed properties.
    /// </summary>
    private readonly MiddlewareDbContext _db;
    private readonly JsonSerializerOptions _json;

    public GovernanceService(MiddlewareDbContext db)
    {
        _db = db;
        // Web defaults give camelCase names and case-insensitive reading. The same options
        // serialize and deserialize, so stored Json reads back into the same DTO shape.
        _json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
    }

    public async Task<IReadOnlyList<PlcPolicySummaryDto>> ListPlcPoliciesAsync(CancellationToken ct = default)
    {
        var rows = await _db.PlcPolicyOverrides.AsNoTracking().OrderBy(x => x.PlcId).ToListAsync(ct);

        var result = new List<PlcPolicySummaryDto>(rows.Count);
        foreach (var row in rows)
        {
            // Unreadable Json gives a null policy here, which makes tagCount 0 instead of
            // throwing.
            var policy = SafeDeserialize<PlcPolicyDto>(row.Json);
            var tagCount = policy?.TagPolicies?.Count ?? 0;
            // A status parsed from the Status column takes priority over the status in the Json.
            // UpdatedBy falls back to the Json value only when the column is blank.
            result.Add(new PlcPolicySummaryDto
            {
                PlcId = row.PlcId,
                Status = ParseStatus(row.Status, policy?.Status),
                TagPoliciesCount = tagCount,
                OverridesCount = tagCount,
                UpdatedAtUtc = row.UpdatedAtUtc,
                UpdatedBy = !string.IsNullOrWhiteSpace(row.UpdatedBy) ? row.UpdatedBy : policy?.UpdatedBy
            });
        }

        return result;
    }

    public async Task<PlcPolicyDto?> GetPlcPolicyAsync(string plcId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(plcId))
        {
            throw new ArgumentException("plcId is required", nameof(plcId));
        }

        // An unknown PLC gives null rather than an exception, so callers can map it to not-found.
        var row = await _db.PlcPolicyOverrides.AsNoTracking().FirstOrDefaultAsync(x => x.PlcId == plcId, ct);
        if (row is null)
        {
            return null;
        }

        // If the Json cannot be read, a bare DTO carrying only the PlcId is used, so the column
        // metadata is still returned.
        var dto = SafeDeserialize<PlcPolicyDto>(row.Json) ?? new PlcPolicyDto { PlcId = plcId };
        // The requested plcId replaces any PlcId stored inside the Json.
        return dto with
        {
            PlcId = plcId,
            Status = ParseStatus(row.Status, dto.Status),
            UpdatedAtUtc = row.UpdatedAtUtc,
            UpdatedBy = string.IsNullOrWhiteSpace(row.UpdatedBy) ? dto.UpdatedBy : row.UpdatedBy
        };
    }

    public async Task<PlcPolicyDto> UpsertPlcPolicyAsync(PlcPolicyDto policy, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(policy.PlcId))
        {
            throw new ArgumentException("PlcId is required", nameof(policy));
        }

        var now = DateTime.UtcNow;
        // Any incoming Status is dropped. Editing a published policy through upsert turns it back
        // into a Draft until it is published again.
        var normalized = policy with
        {
            Status = PolicyStatus.Draft,
            UpdatedAtUtc = now
        };

        // This query is tracked, unlike the reads, because the changes made below must be saved.
        var row = await _db.PlcPolicyOverrides.FirstOrDefaultAsync(x => x.PlcId == normalized.PlcId, ct);
        if (row is null)
        {
            row = new PlcPolicyOverrideEntity { PlcId = normalized.PlcId };
            _db.PlcPolicyOverrides.Add(row);
        }

        row.Status = PolicyStatus.Draft.ToString();
        row.UpdatedAtUtc = now;
        // Precedence is the caller's value, then the existing row value, then "system". For
        // example, a new row with a blank caller value gets "system".
        row.UpdatedBy = string.IsNullOrWhiteSpace(normalized.UpdatedBy)
            ? (string.IsNullOrWhiteSpace(row.UpdatedBy) ? "system" : row.UpdatedBy)
            : normalized.UpdatedBy;
        // The Json is built from the final column values, so the Json and the columns agree after
        // saving.
        row.Json = JsonSerializer.Serialize(normalized with
        {
            PlcId = row.PlcId,
            Status = PolicyStatus.Draft,
            UpdatedAtUtc = row.UpdatedAtUtc,
            UpdatedBy = row.UpdatedBy
        }, _json);

        await _db.SaveChangesAsync(ct);

        // The returned DTO matches what was just saved, including the resolved UpdatedBy.
        return normalized with
        {
            PlcId = row.PlcId,
            Status = PolicyStatus.Draft,
            UpdatedAtUtc = row.UpdatedAtUtc,
            UpdatedBy = row.UpdatedBy
        };
    }

    public async Task<PlcPolicyDto?> PublishPlcPolicyAsync(string plcId, string publishedBy, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(plcId))
        {
            throw new ArgumentException("plcId is required", nameof(plcId));
        }

        var row = await _db.PlcPolicyOverrides.FirstOrDefaultAsync(x => x.PlcId == plcId, ct);
        if (row is null)
        {
            return null;
        }

        var current = SafeDeserialize<PlcPolicyDto>(row.Json) ?? new PlcPolicyDto { PlcId = plcId };
        var now = DateTime.UtcNow;
        // When no publisher is given, the last updater recorded in the Json is kept.
        var effectiveBy = string.IsNullOrWhiteSpace(publishedBy) ? current.UpdatedBy : publishedBy;

        var published = current with
        {
            PlcId = plcId,
            Status = PolicyStatus.Published,
            UpdatedAtUtc = now,
            UpdatedBy = effectiveBy
        };

        row.Status = PolicyStatus.Published.ToString();
        row.UpdatedAtUtc = now;
        // This is the same fallback chain as in UpsertPlcPolicyAsync: the publisher, then the
        // existing row value, then "system".
        row.UpdatedBy = string.IsNullOrWhiteSpace(published.UpdatedBy) ? (string.IsNullOrWhiteSpace(row.UpdatedBy) ? "system" : row.UpdatedBy) : published.UpdatedBy;
        // The policy content in the Json is kept as it was stored. Only the status and the update
        // metadata change.
        row.Json = JsonSerializer.Serialize(published with
        {
            UpdatedAtUtc = row.UpdatedAtUtc,
            UpdatedBy = row.UpdatedBy
        }, _json);

        await _db.SaveChangesAsync(ct);

        return published with
        {
            UpdatedAtUtc = row.UpdatedAtUtc,
            UpdatedBy = row.UpdatedBy
        };
    }

    /// <summary>
    /// Deleting a policy that does not exist does nothing, so repeated calls do not fail.
    /// </summary>
    public async Task DeletePlcPolicyAsync(string plcId, CancellationToken ct = default)
    {
        var row = await _db.PlcPolicyOverrides.FirstOrDefaultAsync(x => x.PlcId == plcId, ct);
        if (row is null)
        {
            return;
        }

        _db.PlcPolicyOverrides.Remove(row);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<PolicyTemplateDto>> ListTemplatesAsync(CancellationToken ct = default)
    {
        var rows = await _db.PolicyTemplates.AsNoTracking().OrderBy(x => x.Name).ToListAsync(ct);
        var result = new List<PolicyTemplateDto>(rows.Count);
        foreach (var row in rows)
        {
            // This fallback is built from the columns when the stored Json cannot be read.
            var dto = SafeDeserialize<PolicyTemplateDto>(row.Json) ?? new PolicyTemplateDto
            {
                Id = row.TemplateId,
                Name = row.Name,
                Description = row.Description,
                RiskClass = row.RiskClass,
                UpdatedAtUtc = row.UpdatedAtUtc
            };

            // Id, Name, Description, RiskClass and timestamp always come from the columns and
            // override the Json values.
            result.Add(dto with
            {
                Id = row.TemplateId,
                Name = row.Name,
                Description = row.Description,
                RiskClass = row.RiskClass,
                UpdatedAtUtc = row.UpdatedAtUtc
            });
        }

        return result;
    }

    public async Task<PolicyTemplateDto> UpsertTemplateAsync(PolicyTemplateDto template, CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        // A blank Id creates a new id of "tpl-" followed by 32 hex digits (Guid format N), so such
        // a call always inserts a row.
        var id = string.IsNullOrWhiteSpace(template.Id) ? $"tpl-{Guid.NewGuid():N}" : template.Id;

        // A blank Scope defaults to "TagPolicy" both in the Json and in the returned DTO.
        var normalized = template with
        {
            Id = id,
            Scope = string.IsNullOrWhiteSpace(template.Scope) ? "TagPolicy" : template.Scope,
            UpdatedAtUtc = now
        };

        var row = await _db.PolicyTemplates.FirstOrDefaultAsync(x => x.TemplateId == id, ct);
        if (row is null)
        {
            row = new PolicyTemplateEntity { TemplateId = id };
            _db.PolicyTemplates.Add(row);
        }

        row.Name = normalized.Name;
        row.Description = normalized.Description;
        // The "Safe" default applies only to the column. The Json and the returned DTO keep the
        // blank RiskClass, but ListTemplatesAsync later lays the column over it and shows "Safe".
        row.RiskClass = string.IsNullOrWhiteSpace(normalized.RiskClass) ? "Safe" : normalized.RiskClass;
        row.UpdatedAtUtc = now;
        row.Json = JsonSerializer.Serialize(normalized, _json);

        await _db.SaveChangesAsync(ct);
        return normalized;
    }

    public async Task DeleteTemplateAsync(string templateId, CancellationToken ct = default)
    {
        var row = await _db.PolicyTemplates.FirstOrDefaultAsync(x => x.TemplateId == templateId, ct);
        if (row is null)
        {
            return;
        }

        _db.PolicyTemplates.Remove(row);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<IntegrationClientDto>> ListClientsAsync(CancellationToken ct = default)
    {
        // Newest first, so a client whose credential was just issued appears at the top.
        var rows = await _db.IntegrationClients.AsNoTracking().OrderByDescending(x => x.UpdatedAtUtc).ToListAsync(ct);
        var result = new List<IntegrationClientDto>(rows.Count);
        foreach (var row in rows)
        {
            var dto = SafeDeserialize<IntegrationClientDto>(row.Json) ?? new IntegrationClientDto
            {
                Id = row.ClientId,
                Name = row.Name,
                UpdatedAtUtc = row.UpdatedAtUtc
            };

            // Credential state comes only from the columns. HasRestCredential is true whenever a
            // hash is stored, whatever the Json says.
            result.Add(dto with
            {
                Id = row.ClientId,
                Name = row.Name,
                Enabled = row.Enabled,
                HasRestCredential = !string.IsNullOrWhiteSpace(row.RestCredentialHash),
                RestCredentialIssuedAtUtc = row.RestCredentialIssuedAtUtc,
                LastSeenAtUtc = row.LastSeenAtUtc,
                UpdatedAtUtc = row.UpdatedAtUtc
            });
        }

        return result;
    }

    public async Task<IntegrationClientDto> UpsertClientAsync(IntegrationClientDto client, CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        // A blank Id creates a new id of "client-" followed by 32 hex digits.
        var id = string.IsNullOrWhiteSpace(client.Id) ? $"client-{Guid.NewGuid():N}" : client.Id;
        var normalized = client with { Id = id, UpdatedAtUtc = now };

        var row = await _db.IntegrationClients.FirstOrDefaultAsync(x => x.ClientId == id, ct);
        if (row is null)
        {
            row = new IntegrationClientEntity { ClientId = id };
            _db.IntegrationClients.Add(row);
        }

        row.Name = normalized.Name;
        // The Type enum is stored by its name.
        row.Type = normalized.Type.ToString();
        row.Enabled = normalized.Enabled;
        row.UpdatedAtUtc = now;
        row.Json = JsonSerializer.Serialize(normalized, _json);

        await _db.SaveChangesAsync(ct);

        // Upsert never writes the credential or last-seen columns. The returned values show what
        // the row already held, and for a new row that is no credential.
        return normalized with
        {
            HasRestCredential = !string.IsNullOrWhiteSpace(row.RestCredentialHash),
            RestCredentialIssuedAtUtc = row.RestCredentialIssuedAtUtc,
            LastSeenAtUtc = row.LastSeenAtUtc
        };
    }

    public async Task<IntegrationClientCredentialDto?> IssueRestCredentialAsync(string clientId, CancellationToken ct = default)
    {
        var row = await _db.IntegrationClients.FirstOrDefaultAsync(x => x.ClientId == clientId, ct);
        if (row is null)
        {
            return null;
        }

        // A new credential is created on each call. The row stores only its hash, and this return
        // value is the only place where the plain credential appears. Calling again overwrites the
        // earlier hash.
        var credential = IntegrationClientCredential.Create(row.ClientId);
        row.RestCredentialHash = IntegrationClientCredential.Hash(credential);
        row.RestCredentialIssuedAtUtc = DateTime.UtcNow;
        // The update time is set to the issue time, which moves the client to the top of
        // ListClientsAsync.
        row.UpdatedAtUtc = row.RestCredentialIssuedAtUtc.Value;
        await _db.SaveChangesAsync(ct);

        return new IntegrationClientCredentialDto
        {
            ClientId = row.ClientId,
            RestCredential = credential
        };
    }

    public async Task DeleteClientAsync(string clientId, CancellationToken ct = default)
    {
        var row = await _db.IntegrationClients.FirstOrDefaultAsync(x => x.ClientId == clientId, ct);
        if (row is null)
        {
            return;
        }

        _db.IntegrationClients.Remove(row);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<OwnershipSettingsDto> GetOwnershipSettingsAsync(CancellationToken ct = default)
    {
        // The settings live in a single row with Id 1. When that row is missing or its Json is
        // unreadable, the same defaults are returned: disabled, 5000 ms lease, 2000 ms renewal,
        // ownership not required for writes.
        var row = await _db.OwnershipSettings.AsNoTracking().FirstOrDefaultAsync(x => x.Id == 1, ct);
        return row is null
            ? new OwnershipSettingsDto { Enabled = false, DefaultLeaseMs = 5000, RenewalMs = 2000, RequireOwnershipForWrites = false }
            : SafeDeserialize<OwnershipSettingsDto>(row.Json) ?? new OwnershipSettingsDto { Enabled = false, DefaultLeaseMs = 5000, RenewalMs = 2000, RequireOwnershipForWrites = false };
    }

    public async Task<OwnershipSettingsDto> SaveOwnershipSettingsAsync(OwnershipSettingsDto settings, CancellationToken ct = default)
    {
        // Always Id 1, so saving replaces the single settings record instead of adding a new one.
        var row = await _db.OwnershipSettings.FirstOrDefaultAsync(x => x.Id == 1, ct);
        if (row is null)
        {
            row = new OwnershipSettingsEntity { Id = 1 };
            _db.OwnershipSettings.Add(row);
        }

        row.UpdatedAtUtc = DateTime.UtcNow;
        row.Json = JsonSerializer.Serialize(settings, _json);
        await _db.SaveChangesAsync(ct);
        // The input is returned as given, without being read back from the database.
        return settings;
    }

    /// <summary>
    /// Any exception thrown during deserialization becomes default(T), which is null for these DTO
    /// types. Callers use that null to choose their fallbacks.
    /// </summary>
    private T? SafeDeserialize<T>(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json, _json);
        }
        catch
        {
            return default;
        }
    }

    private static PolicyStatus ParseStatus(string? status, PolicyStatus? fallback)
    {
        // Parsing ignores case, so "published" gives Published. Enum.TryParse also accepts a
        // numeric string such as "1".
        if (!string.IsNullOrWhiteSpace(status) && Enum.TryParse<PolicyStatus>(status, true, out var parsed))
        {
            return parsed;
        }

        // When the column is blank or cannot be parsed, the status from the Json is used, and
        // Draft is used when there is none.
        return fallback ?? PolicyStatus.Draft;
    }
}
