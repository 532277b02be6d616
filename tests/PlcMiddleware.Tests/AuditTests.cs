/*
 * Integration tests for the audit API and for CleanupWorker, sharing one MiddlewareFactory across
 * both tests of the class. Each test first seeds rows through a short-lived scoped
 * MiddlewareDbContext. It then checks them either through HTTP endpoints or by reading the
 * database again after restarting the worker. The seeded audit rows carry a different PlcId per
 * test ("audit-plc", "cleanup-plc"), so queries filtered by PlcId see only their own test's rows.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PlcMiddleware.Api.DTOs.Responses;
using PlcMiddleware.Data;
using PlcMiddleware.Data.Entities;
using PlcMiddleware.Services.Workers;

namespace PlcMiddleware.Tests;

public class AuditTests : IClassFixture<MiddlewareFactory>
{
    private readonly MiddlewareFactory _factory;

    public AuditTests(MiddlewareFactory factory)
    {
        _factory = factory;
        // The constructor runs before each test. With 5 retained days, the cleanup test's audit
        // and command rows dated 10 days back fall outside the window, while those dated 1 day
        // back stay inside it.
        _factory.Settings["Middleware:Middleware:Logging:RetainDays"] = "5";
    }

    [Fact]
    public async Task Audit_is_queried_by_filters_pages_statistics_and_command()
    {
        var now = DateTime.UtcNow;
        await SeedAsync(db => db.AuditLog.AddRange(
            Audit("a-1", now.AddHours(-3), "Applied", "audit-plc"),
            Audit("a-2", now.AddHours(-2), "Rejected", "audit-plc"),
            Audit("a-3", now.AddHours(-1), "Rejected", "audit-plc")));
        var client = _factory.CreateClient("eng", "Engineer");

        // The PlcId and Rejected filters match a-2 and a-3, so TotalCount is 2. Skipping one and
        // taking one must give a-2, which means the page is ordered newest first: a-3 (1 hour old)
        // comes before a-2 (2 hours old).
        var page = await client.GetFromJsonAsync<AuditLogPageResponse>("/api/audit?plcId=audit-plc&status=Rejected&skip=1&take=1");
        Assert.Equal(2, page!.TotalCount);
        Assert.Equal("a-2", Assert.Single(page.Items).CorrelationId);

        // The four-hour window holds all three audit-plc rows and none of the cleanup test's rows,
        // which are days old. One Applied and two Rejected rows give (3, 1, 2). Any other audit
        // rows stamped within the last four hours would change these counts.
        var stats = await client.GetFromJsonAsync<AuditStatisticsResponse>($"/api/audit/statistics?fromUtc={now.AddHours(-4):O}&toUtc={now:O}");
        Assert.Equal((3, 1, 2), (stats!.TotalCommands, stats.SuccessfulCommands, stats.RejectedCommands));

        var command = await client.GetFromJsonAsync<AuditLogEntryResponse>("/api/audit/command/a-1");
        Assert.Equal("Applied", command!.Status);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/audit/command/none")).StatusCode);
    }

    [Fact]
    public async Task Cleanup_removes_old_rows_at_start()
    {
        var now = DateTime.UtcNow;
        await SeedAsync(db =>
        {
            db.AuditLog.AddRange(Audit("old", now.AddDays(-10), "Applied", "cleanup-plc"), Audit("new", now.AddDays(-1), "Applied", "cleanup-plc"));
            db.CommandStatus.AddRange(
                new CommandStatusEntity { CorrelationId = "old", Status = "Applied", CreatedAtUtc = now.AddDays(-10) },
                new CommandStatusEntity { CorrelationId = "new", Status = "Applied", CreatedAtUtc = now.AddDays(-1) });
            db.IdempotencyKeys.AddRange(
                new IdempotencyKeyEntity { IdempotencyKey = "old", ExpiresAtUtc = now.AddMinutes(-1) },
                new IdempotencyKeyEntity { IdempotencyKey = "new", ExpiresAtUtc = now.AddMinutes(5) });
            db.ControlLeases.AddRange(
                new ControlLeaseEntity { LeaseId = "old", ExpiresAtUtc = now.AddDays(-8) },
                new ControlLeaseEntity { LeaseId = "new", ExpiresAtUtc = now.AddDays(-1) });
        });

        // Stopping and starting the registered worker makes it run after the rows above exist.
        var worker = _factory.Services.GetServices<IHostedService>().OfType<CleanupWorker>().Single();
        await worker.StopAsync(default);
        await worker.StartAsync(default);

        using var scope = _factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MiddlewareDbContext>();
        // Waiting for the old lease to disappear shows that the cleanup pass has run. The
        // assertions after this one read the other tables without waiting.
        Assert.True(await MiddlewareFactory.WaitUntilAsync(async () => !await db.ControlLeases.AnyAsync(l => l.LeaseId == "old")));
        // Both leases have expired, yet only the one expired 8 days ago should go. The idempotency
        // keys, by contrast, go as soon as they expire: the key expired 1 minute ago is removed
        // and the one expiring in 5 minutes stays.
        Assert.Equal(["new"], await db.AuditLog.Where(a => a.PlcId == "cleanup-plc").Select(a => a.CorrelationId).ToListAsync());
        // Unlike the audit query, these three reads are not filtered, so they expect the whole
        // table to hold only the "new" row.
        Assert.Equal(["new"], await db.CommandStatus.Select(c => c.CorrelationId).ToListAsync());
        Assert.Equal(["new"], await db.IdempotencyKeys.Select(k => k.IdempotencyKey).ToListAsync());
        Assert.Equal(["new"], await db.ControlLeases.Select(l => l.LeaseId).ToListAsync());
    }

    /// <summary>
    /// Seeding uses its own scope, so the saved rows are read back later through fresh contexts
    /// rather than a tracked one.
    /// </summary>
    private async Task SeedAsync(Action<MiddlewareDbContext> seed)
    {
        using var scope = _factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<MiddlewareDbContext>();
        seed(db);
        await db.SaveChangesAsync();
    }

    private static AuditLogEntity Audit(string correlationId, DateTime at, string status, string plcId) =>
        new() { CorrelationId = correlationId, TimestampUtc = at, Status = status, PlcId = plcId, IssuedBy = "eng" };
}
