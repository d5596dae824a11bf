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

        public static void UseApiPipeline(WebApplication app)
        {
            // Outermost, so coded errors from Db.Open (session_database_changed, backup_restore_busy)
            // become JSON replies.
            app.UseMiddleware<DomainExceptionMiddleware>();
            // Mobile (MobileBoundaryMiddleware, MobileAssetMiddleware, UseRateLimiter here and
            // MobileSessionMiddleware after UseAuthentication) joins with the mobile issue.
            app.UseMiddleware<RuntimeCompatibilityMiddleware>();
            app.UseAuthentication();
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
            app.MapCashEndpoints();
            app.MapTreasuryEndpoints();
            // Products and inventory
            app.MapProductsEndpoints();
            app.MapInventoryEndpoints();
            // Expenses, reports and dashboard
            app.MapExpensesEndpoints();
            app.MapReportsEndpoints();
            app.MapDashboardEndpoints();
        }

        public static async Task RunStartupStepsAsync(WebApplication app)
        {
            var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("GarviLio.Pro.Api.Startup");
            // In the developer session the installed database must already hold every script.
            if (VisualStudioApiSession.Requested)
            {
                using (new StartupTiming("developer_database_validation", logger))
                    await VisualStudioApiSession.ValidateDatabaseAsync(app.Configuration);
                return;
            }
            using (new StartupTiming("database_schema", logger))
                await app.Services.GetRequiredService<DatabaseInitializer>().EnsureAsync();
        }
    }
}
