using GarviLio.Pro.Api;
using GarviLio.Pro.Api.Licensing;

var builder = WebApplication.CreateBuilder(args);
ApiHost.AddApiConfiguration(builder);
ApiHost.AddApiServices(builder);
var app = builder.Build();
// The licence check stands in front of everything; tests build the same app without this line.
app.UseMiddleware<LocalLicenseGuardMiddleware>();
ApiHost.UseApiPipeline(app);
ApiHost.MapApiEndpoints(app);
await ApiHost.RunStartupStepsAsync(app);
await app.RunAsync();

namespace GarviLio.Pro.Api
{
    using System.Text;
    using GarviLio.Pro.Api.Audit;
    using GarviLio.Pro.Api.Auth;
    using GarviLio.Pro.Api.Backup;
    using GarviLio.Pro.Api.Customers;
    using GarviLio.Pro.Api.Cash;
    using GarviLio.Pro.Api.CreditNotes;
    using GarviLio.Pro.Api.Dashboard;
    using GarviLio.Pro.Api.Data;
    using GarviLio.Pro.Api.Documents;
    using GarviLio.Pro.Api.Expenses;
    using GarviLio.Pro.Api.Inventory;
    using GarviLio.Pro.Api.Mobile;
    using GarviLio.Pro.Api.Network;
    using GarviLio.Pro.Api.Ops;
    using GarviLio.Pro.Api.Payments;
    using GarviLio.Pro.Api.Proformas;
    using GarviLio.Pro.Api.Products;
    using GarviLio.Pro.Api.Purchases;
    using GarviLio.Pro.Api.Reports;
    using GarviLio.Pro.Api.Runtime;
    using GarviLio.Pro.Api.Sales;
    using GarviLio.Pro.Api.Settings;
    using GarviLio.Pro.Api.Shared;
    using GarviLio.Pro.Api.Suppliers;
    using GarviLio.Pro.Api.Treasury;
    using GarviLio.Pro.Api.Users;
    using Microsoft.AspNetCore.Authentication.JwtBearer;
    using Microsoft.IdentityModel.Tokens;

    /// <summary>
    /// The composition root, in the steps Program runs: configuration sources, registrations,
    /// pipeline, endpoints, startup steps.
    /// </summary>
    public static class ApiHost
    {
        /// <summary>The machine file the installer and the credential upgrade write; it overrides appsettings.json.</summary>
        public static readonly string MachineSettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DorleRa", "api-appsettings.json");

        public static void AddApiConfiguration(WebApplicationBuilder builder)
        {
            builder.Configuration.AddJsonFile(MachineSettingsPath, optional: true, reloadOnChange: true);
            VisualStudioApiSession.Configure(builder, MachineSettingsPath);
        }

        public static void AddApiServices(WebApplicationBuilder builder)
        {
            var services = builder.Services;
            var configuration = builder.Configuration;
            services.Configure<JwtOptions>(configuration.GetSection("Jwt"));
            services.Configure<LocalLicenseOptions>(configuration.GetSection("Licensing"));
            services.Configure<OpsOptions>(configuration.GetSection("Ops"));
            services.AddRuntimeCompatibility(configuration);
            services.AddHttpContextAccessor();

            // Shared state: one gate, one Db (its connection string is swapped before serving).
            services.AddSingleton<BackupMaintenanceGate>();
            // Backup: the bundled PostgreSQL (its tools serve backup and restore) and the restore.
            services.AddSingleton<PostgresPortableManager>();
            services.AddScoped<BackupRestoreService>();
            services.AddSingleton<Db>();
            services.AddSingleton<DatabaseInitializer>();
            services.AddSingleton<LocalMachineFingerprintService>();
            services.AddSingleton<LocalLicenseStateStore>();
            services.AddSingleton<LocalLicenseTokenValidator>();
            services.AddSingleton<LocalLicenseGuardService>();

            services.AddScoped<AuthService>();
            services.AddScoped<AuditService>();
            services.AddScoped<UsersService>();
            services.AddScoped<SettingsService>();
            services.AddScoped<NetworkDiagnosticsService>();
            services.AddScoped<DocumentComplianceService>();
            services.AddScoped<DocumentNumberingService>();
            services.AddScoped<InventoryCountService>();
            services.AddScoped<InventoryMutationService>();
            services.AddScoped<InventoryTrackingService>();
            services.AddScoped<SerialUnitQueries>();
            services.AddScoped<PaymentQueryService>();
            services.AddScoped<PurchaseDocumentsService>();
            // Customers and suppliers; their ledger rows read PostgreSQL dates into DateTime.
            Dapper.SqlMapper.AddTypeHandler(new DateOnlyDateTimeHandler());
            services.AddScoped<CustomersService>();
            services.AddScoped<SuppliersService>();
            services.AddScoped<SupplierSituationService>();
            // Commerce: purchases, sales, proformas, credit notes, documents, payments, cash, treasury.
            services.AddMemoryCache();
            services.AddScoped<PaymentSettlementService>();
            services.AddScoped<PaymentCommandService>();
            services.AddScoped<CashJournalService>();
            services.AddScoped<CashSessionService>();
            services.AddScoped<TreasuryMovementService>();
            services.AddScoped<TreasuryAccountService>();
            services.AddScoped<TreasuryReportService>();
            services.AddScoped<CustomerAccountingService>();
            services.AddScoped<SupplierAccountingService>();
            services.AddScoped<DocumentLifecycleService>();
            services.AddScoped<DocumentRenderingService>();
            services.AddScoped<PurchasesService>();
            services.AddScoped<PurchaseCorrectionService>();
            services.AddScoped<PurchaseCreditNotesService>();
            services.AddScoped<CreditNotesService>();
            services.AddScoped<SalesService>();
            services.AddScoped<SalesDocumentsService>();
            services.AddScoped<SalesCorrectionService>();
            services.AddScoped<SalesCartService>();
            services.AddScoped<ProformaService>();
            // Products and inventory
            services.AddScoped<ProductsService>();
            services.AddScoped<ProductBarcodeGenerationService>();
            services.AddScoped<ProductLabelService>();
            services.AddScoped<InventoryService>();
            services.AddScoped<InventoryAdjustmentService>();
            // Expenses, reports and dashboard
            services.AddScoped<ExpenseCalculationService>();
            services.AddScoped<ExpensesService>();
            services.AddScoped<ReportingService>();
            services.AddScoped<DashboardService>();

            // Runtime handoff to the managed background service (Windows only; the desktop asks
            // over DesktopSetupChannel).
            if (OperatingSystem.IsWindows())
            {
                services.AddSingleton<BackgroundMachineSettingsCapture>();
                services.AddScoped<BackgroundInstallAuthorization>();
                services.AddScoped<BackgroundMobileConsentCapture>();
                services.AddScoped<BackgroundRuntimeCaptureService>();
                services.AddScoped<BackgroundRuntimeHandoffService>();
                services.AddScoped<BackgroundInstallHandoff>();
                services.AddHostedService<DesktopBackgroundSetupService>();
            }

            // Mobile access: the phone web app on its own listener, its sessions, devices, licence
            // state, renewal and the login/refresh rate limits.
            services.AddMobileAccess(configuration);
            // Network and ops: handshake, configuration, nodes, LAN discovery, installations.
            services.AddScoped<NetworkConfigurationService>();
            services.AddScoped<NetworkServerIdentityService>();
            services.AddHostedService<LanDiscoveryHostedService>();
            services.AddScoped<OpsService>();
            services.AddSingleton<InstallationIdentityService>();
            services.AddSingleton<InstallationStatusService>();
            services.AddSingleton<InstallationLicensingProjectionService>();
            services.AddSingleton<InstallationUpdateProjectionService>();

            services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(options =>
            {
                var jwt = configuration.GetSection("Jwt").Get<JwtOptions>() ?? new JwtOptions();
                // Claims stay as AuthService issues them (NameIdentifier, Role, permission, database_generation).
                options.MapInboundClaims = false;
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidIssuer = jwt.Issuer,
                    ValidAudience = jwt.Audience,
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwt.SigningKey)),
                    ValidAlgorithms = [SecurityAlgorithms.HmacSha256]
                };
                options.Events = new JwtBearerEvents { OnTokenValidated = DatabaseSessionGeneration.ValidateTokenAsync };
            });
            services.AddAuthorization();
        }

        /// <summary>
        /// mobileBoundary false leaves out the mobile gate (its licence check among them), as tests
        /// leave out the licence line.
        /// </summary>
        public static void UseApiPipeline(WebApplication app, bool mobileBoundary = true)
        {
            app.AddMobileListener();
            // Outermost, so coded errors from Db.Open (session_database_changed, backup_restore_busy)
            // become JSON replies.
            app.UseMiddleware<DomainExceptionMiddleware>();
            // The mobile gate comes before authentication (it drops any Authorization header); the
            // mobile session replaces the principal after it.
            if (mobileBoundary) app.UseMiddleware<MobileBoundaryMiddleware>();
            app.UseMiddleware<MobileAssetMiddleware>();
            app.UseMiddleware<RuntimeCompatibilityMiddleware>();
            app.UseRateLimiter();
            app.UseAuthentication();
            app.UseMiddleware<MobileSessionMiddleware>();
            app.UseAuthorization();
        }

        public static void MapApiEndpoints(WebApplication app)
        {
            app.MapHealthEndpoints();
            app.MapAuthEndpoints();
            app.MapAuditEndpoints();
            app.MapUsersEndpoints();
            app.MapSettingsEndpoints();
            app.MapInventoryCountEndpoints();
            app.MapCustomersEndpoints();
            app.MapSuppliersEndpoints();
            // Commerce
            app.MapPurchasesEndpoints();
            app.MapSalesEndpoints();
            app.MapSalesCartEndpoints();
            app.MapProformaEndpoints();
            app.MapCreditNotesEndpoints();
            app.MapDocumentsEndpoints();
            app.MapPaymentsEndpoints();
            app.MapCashEndpoints();
            app.MapTreasuryEndpoints();
            // Products and inventory
            app.MapProductsEndpoints();
            app.MapInventoryEndpoints();
            app.MapMobileAuthEndpoints();
            app.MapMobileStatusEndpoints();
            // Backup: export, capabilities, restore.
            app.MapBackupEndpoints();
            // Network and ops.
            app.MapNetworkEndpoints();
            app.MapOpsEndpoints();
            // Expenses, reports and dashboard
            app.MapExpensesEndpoints();
            app.MapReportsEndpoints();
            app.MapDashboardEndpoints();
        }

        public static async Task RunStartupStepsAsync(WebApplication app)
        {
            var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("GarviLio.Pro.Api.Startup");
            // The bundled server, when enabled, must answer before anything opens the database.
            using (new StartupTiming("postgres_portable", logger))
                await app.Services.GetRequiredService<PostgresPortableManager>().StartAsync();
            // In the developer session the installed database must already hold every script.
            if (VisualStudioApiSession.Requested)
            {
                using (new StartupTiming("developer_database_validation", logger))
                    await VisualStudioApiSession.ValidateDatabaseAsync(app.Configuration);
                return;
            }
            // A switch left unfinished by an interrupted restore is finished or undone before the
            // database is opened.
            using (new StartupTiming("backup_restore_recovery", logger))
            await using (var scope = app.Services.CreateAsyncScope())
                await scope.ServiceProvider.GetRequiredService<BackupRestoreService>().RecoverStartupAsync();
            // The installed service is checked and the default database password rotated before
            // any pooled connection exists (the rotation refuses while other sessions are open).
            if (OperatingSystem.IsWindows())
            {
                var dataDirectory = app.Services.GetRequiredService<PostgresPortableManager>().DataDirectory;
                using (new StartupTiming("existing_postgres_verification", logger))
                    ExistingPostgresConfiguration.Verify(app.Configuration, dataDirectory);
                using (new StartupTiming("local_credentials", logger))
                    LocalDatabaseCredentialUpgrade.Run(app.Configuration, app.Services.GetRequiredService<Db>(), dataDirectory, new LocalCredentialDatabase());
            }
            using (new StartupTiming("database_schema", logger))
                await app.Services.GetRequiredService<DatabaseInitializer>().EnsureAsync();
        }
    }
}
