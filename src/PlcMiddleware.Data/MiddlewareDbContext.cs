/*
 * EF Core context for the middleware's eleven tables. Each set is exposed as a property that calls
 * Set<T>() when it is read. OnModelCreating gives every entity an explicit table name and a
 * primary key. Integer Id keys on most tables are generated on insert. The two single-row tables
 * set their own Id. String keys such as CorrelationId, LeaseId, IdempotencyKey, PlcId and ClientId
 * are not generated, so the code that adds a row must set them.
 */
using Microsoft.EntityFrameworkCore;
using PlcMiddleware.Data.Entities;

namespace PlcMiddleware.Data;

public class MiddlewareDbContext : DbContext
{
    public MiddlewareDbContext(DbContextOptions<MiddlewareDbContext> options)
        : base(options)
    {
    }

    public DbSet<AuditLogEntity> AuditLog => Set<AuditLogEntity>();
    public DbSet<CommandStatusEntity> CommandStatus => Set<CommandStatusEntity>();
    public DbSet<ConfigCurrentEntity> ConfigCurrent => Set<ConfigCurrentEntity>();
    public DbSet<ConfigHistoryEntity> ConfigHistory => Set<ConfigHistoryEntity>();
    public DbSet<ControlLeaseEntity> ControlLeases => Set<ControlLeaseEntity>();
    public DbSet<IdempotencyKeyEntity> IdempotencyKeys => Set<IdempotencyKeyEntity>();
    public DbSet<PlcPolicyOverrideEntity> PlcPolicyOverrides => Set<PlcPolicyOverrideEntity>();
    public DbSet<PolicyTemplateEntity> PolicyTemplates => Set<PolicyTemplateEntity>();
    public DbSet<IntegrationClientEntity> IntegrationClients => Set<IntegrationClientEntity>();
    public DbSet<OwnershipSettingsEntity> OwnershipSettings => Set<OwnershipSettingsEntity>();
    public DbSet<SetpointBufferEntity> SetpointBuffer => Set<SetpointBufferEntity>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Table names are given explicitly, so renaming an entity class or a DbSet property does
        // not change the table it maps to.
        modelBuilder.Entity<AuditLogEntity>(e =>
        {
            e.ToTable("audit_log");
            e.HasKey(x => x.Id);
        });

        modelBuilder.Entity<CommandStatusEntity>(e =>
        {
            e.ToTable("command_status");
            // A second insert with the same correlation id breaks the primary key.
            e.HasKey(x => x.CorrelationId);
        });

        // Both single-row tables always use Id 1, set by the code.
        modelBuilder.Entity<ConfigCurrentEntity>(e =>
        {
            e.ToTable("config_current");
            e.HasKey(x => x.Id);
            // ValueGeneratedNever makes EF Core insert the Id that the code sets instead of
            // expecting the database to generate one.
            e.Property(x => x.Id).ValueGeneratedNever();
        });

        modelBuilder.Entity<ConfigHistoryEntity>(e =>
        {
            e.ToTable("config_history");
            // Each applied configuration adds a row with a new generated Id.
            e.HasKey(x => x.Id);
        });

        modelBuilder.Entity<ControlLeaseEntity>(e =>
        {
            e.ToTable("control_leases");
            // Keyed by lease id alone, so rows for the same PLC and control key can coexist.
            e.HasKey(x => x.LeaseId);
        });

        modelBuilder.Entity<IdempotencyKeyEntity>(e =>
        {
            e.ToTable("idempotency_keys");
            // One key maps to at most one row, so reusing a key before its row is removed breaks
            // the primary key.
            e.HasKey(x => x.IdempotencyKey);
        });

        modelBuilder.Entity<PlcPolicyOverrideEntity>(e =>
        {
            e.ToTable("plc_policy_overrides");
            // One override row per PLC.
            e.HasKey(x => x.PlcId);
        });

        modelBuilder.Entity<PolicyTemplateEntity>(e =>
        {
            e.ToTable("policy_templates");
            e.HasKey(x => x.TemplateId);
        });

        modelBuilder.Entity<IntegrationClientEntity>(e =>
        {
            e.ToTable("integration_clients");
            // The authentication handler looks clients up by this key.
            e.HasKey(x => x.ClientId);
        });

        modelBuilder.Entity<OwnershipSettingsEntity>(e =>
        {
            e.ToTable("ownership_settings");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).ValueGeneratedNever();
        });

        modelBuilder.Entity<SetpointBufferEntity>(e =>
        {
            e.ToTable("setpoint_buffer");
            e.HasKey(x => x.Id);
        });
    }
}
