/*
 * Composes and starts the middleware host. It binds the "Middleware" configuration section and
 * registers the SQLite DbContext, the process-wide singletons, and the per-scope repositories and
 * services that use the DbContext. It also adds three background workers, the authentication
 * schemes and the role policies. It then builds the app, makes sure the database schema exists,
 * and maps controllers and three SignalR hubs at configured paths. The configuration manager is a
 * singleton and gets its own DbContext instead of a scoped one. The schema is created before
 * app.Run starts the hosted services, and authentication is placed ahead of authorization in the
 * pipeline.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using PlcMiddleware.Api.Authentication;
using PlcMiddleware.Api.Cloud;
using PlcMiddleware.Api.Hubs;
using PlcMiddleware.Api.Telemetry;
using PlcMiddleware.Configuration.Services;
using PlcMiddleware.Core.Interfaces.Commands;
using PlcMiddleware.Core.Interfaces.Configuration;
using PlcMiddleware.Core.Interfaces.Drivers;
using PlcMiddleware.Core.Interfaces.Governance;
using PlcMiddleware.Core.Interfaces.Services;
using PlcMiddleware.Core.Models.Configuration;
using PlcMiddleware.Core.Security;
using PlcMiddleware.Data;
using PlcMiddleware.Data.Repositories;
using PlcMiddleware.Drivers;
using PlcMiddleware.Services.Audit;
using PlcMiddleware.Services.Commands;
using PlcMiddleware.Services.Governance;
using PlcMiddleware.Services.Ownership;
using PlcMiddleware.Services.Workers;

namespace PlcMiddleware.Host;

public partial class Program
{
    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var services = builder.Services;
        services.Configure<MiddlewareConfig>(builder.Configuration.GetSection("Middleware"));
        // The options lifetime is set to singleton so the singleton configuration manager below
        // can resolve DbContextOptions from the root provider; the context itself stays scoped.
        services.AddDbContext<MiddlewareDbContext>((sp, o) =>
        {
            // Persistence.Sqlite may be missing from configuration; a new SqliteSettings is then
            // used, so FilePath comes from that type's own initial value.
            var sqlite = sp.GetRequiredService<IOptions<MiddlewareConfig>>().Value.Persistence.Sqlite ?? new SqliteSettings();
            // A relative FilePath is resolved against the current working directory, and its
            // folder is created first because SQLite creates the database file but not missing
            // directories.
            var dbPath = Path.GetFullPath(sqlite.FilePath);
            Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);
            o.UseSqlite($"Data Source={dbPath}");
        }, optionsLifetime: ServiceLifetime.Singleton);

        // State that lives once per process.
        services.AddSingleton<IPlcDriverFactory, PlcDriverFactory>();
        services.AddSingleton<IConfigurationChangeNotifier, ConfigurationChangeNotifier>();
        services.AddSingleton<IConfigurationValidator, ConfigurationValidator>();
        services.AddSingleton<ILiveTelemetrySnapshotStore, LiveTelemetrySnapshotStore>();
        services.AddSingleton<ITelemetryPublisher, SignalRTelemetryPublisher>();
        // One instance serves as the concrete queue, the interface and a hosted service;
        // registering it with AddHostedService<RemoteGatewayTelemetryQueue>() instead would build
        // a second, separate queue.
        services.AddSingleton<RemoteGatewayTelemetryQueue>();
        services.AddSingleton<IRemoteGatewayTelemetryQueue>(sp => sp.GetRequiredService<RemoteGatewayTelemetryQueue>());
        services.AddHostedService(sp => sp.GetRequiredService<RemoteGatewayTelemetryQueue>());
        services.AddSingleton<IIntegrationClientWriteRateLimiter, IntegrationClientWriteRateLimiter>();
        services.AddSingleton<IContinuousSetpointWriter, ContinuousSetpointWriter>();
        // The cached configuration's repositories share a DbContext of their own; the manager's
        // lock serialises its use.
        services.AddSingleton<IPlcConfigurationManager>(sp =>
        {
            // This context is created with new, outside any scope, so the container does not
            // dispose it; it lives as long as the manager, and both repositories share it.
            var db = new MiddlewareDbContext(sp.GetRequiredService<DbContextOptions<MiddlewareDbContext>>());
            // ActivatorUtilities fills the manager's remaining constructor parameters from the
            // container and takes the two repositories as explicit arguments.
            return ActivatorUtilities.CreateInstance<PlcConfigurationManager>(sp,
                new ConfigHistoryRepository(db), new ConfigCurrentRepository(db));
        });

        // What uses the DbContext lives per scope.
        services.AddScoped<IAuditLogRepository, AuditLogRepository>();
        services.AddScoped<ICommandStatusRepository, CommandStatusRepository>();
        services.AddScoped<IConfigCurrentRepository, ConfigCurrentRepository>();
        services.AddScoped<IConfigHistoryRepository, ConfigHistoryRepository>();
        services.AddScoped<IControlLeaseRepository, ControlLeaseRepository>();
        services.AddScoped<IIdempotencyRepository, IdempotencyRepository>();
        services.AddScoped<IPlcPolicyOverrideRepository, PlcPolicyOverrideRepository>();
        services.AddScoped<IAuditService, AuditService>();
        services.AddScoped<IIdempotencyService, IdempotencyService>();
        services.AddScoped<IPolicyEngine, PolicyEngine>();
        services.AddScoped<IGovernanceService, GovernanceService>();
        services.AddScoped<IPolicyEvaluator, PolicyEvaluator>();
        services.AddScoped<IOwnershipService, OwnershipService>();
        services.AddScoped<IAckService, AckService>();
        services.AddScoped<IDiscreteCommandExecutor, DiscreteCommandExecutor>();
        services.AddScoped<ICommandPipeline, CommandPipeline>();

        // The host starts these when app.Run begins, after the schema has been ensured below; they
        // are singletons, so any scoped service they need must come from a scope they create.
        services.AddHostedService<PollingWorker>();
        services.AddHostedService<DiscreteCommandWorker>();
        services.AddHostedService<CleanupWorker>();

        // Requests carrying an integration client credential use its scheme; all others a bearer token.
        services.AddAuthentication("BearerOrIntegrationClient")
            .AddPolicyScheme("BearerOrIntegrationClient", null, o => o.ForwardDefaultSelector = ctx =>
                ctx.Request.Headers.ContainsKey(IntegrationClientAuthenticationDefaults.HeaderName) ||
                ctx.Request.Query.ContainsKey(IntegrationClientAuthenticationDefaults.QueryName)
                    ? IntegrationClientAuthenticationDefaults.Scheme
                    : JwtBearerDefaults.AuthenticationScheme)
            .AddJwtBearer()
            .AddScheme<AuthenticationSchemeOptions, IntegrationClientAuthenticationHandler>(
                IntegrationClientAuthenticationDefaults.Scheme, null);
        // Engineer is met by Engineer or Admin, and Operator by any of the three roles or by any
        // principal carrying the integration client id claim, so integration clients pass Operator
        // endpoints without a role but not Engineer or Admin ones.
        services.AddAuthorizationBuilder()
            .AddPolicy("Admin", p => p.RequireRole("Admin"))
            .AddPolicy("Engineer", p => p.RequireRole("Engineer", "Admin"))
            .AddPolicy("Operator", p => p.RequireAssertion(ctx =>
                ctx.User.IsInRole("Operator") || ctx.User.IsInRole("Engineer") || ctx.User.IsInRole("Admin") ||
                ctx.User.HasClaim(c => c.Type == IntegrationClientClaimTypes.ClientId)));

        services.AddControllers();
        services.AddSignalR();

        var app = builder.Build();
        // A short-lived scope is needed because the DbContext is scoped; EnsureCreated creates the
        // database and schema when missing and leaves an existing database as it is, without
        // applying migrations.
        using (var scope = app.Services.CreateScope())
        {
            scope.ServiceProvider.GetRequiredService<MiddlewareDbContext>().Database.EnsureCreated();
        }

        // Authentication must come before authorization so the policies see the user produced by
        // whichever scheme the selector chose.
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapControllers();
        // Hub routes are read from configuration once at startup, so changing them takes a
        // restart.
        var hubs = app.Services.GetRequiredService<IOptions<MiddlewareConfig>>().Value.SignalR.Hubs;
        app.MapHub<TelemetryHub>(hubs.TelemetryHub);
        app.MapHub<CommandHub>(hubs.CommandHub);
        app.MapHub<ConfigHub>(hubs.ConfigHub);
        app.Run();
    }
}
