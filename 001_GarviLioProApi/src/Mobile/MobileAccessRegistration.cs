/*
 * Registers the mobile access feature in the service container and, at startup, adds a loopback
 * listener for it. AddMobileAccess binds the MobileAccess and MobileConnector sections and checks
 * the rules between them. It then registers the licensing, origin verification, session, device
 * and rate-limiting services. The connector stores, connector HTTP client and preparation service
 * are registered only when the connector is enabled. AddMobileListener runs later on the built
 * application and reads the MobileAccessOptions instance created here, wrapped with
 * Options.Create, to add a port reserved for mobile traffic.
 */
using GarviLio.Pro.Core.Ops;
using Microsoft.AspNetCore.DataProtection;

namespace GarviLio.Pro.Api.Mobile;

public static class MobileAccessRegistration
{
    public static void AddMobileAccess(this IServiceCollection services, IConfiguration configuration)
    {
        // A missing section falls back to default-constructed options, which still go through
        // Validate before anything is registered.
        var options = configuration.GetSection("MobileAccess").Get<MobileAccessOptions>() ?? new MobileAccessOptions();
        options.Validate();
        services.AddSingleton(Microsoft.Extensions.Options.Options.Create(options));
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<MobilePresentation>();
        services.AddSingleton<MobileLicense>();
        // The interface resolves to the same singleton as the concrete MobileLicense, so both
        // names share one instance and its state.
        services.AddSingleton<IMobileLicense>(provider => provider.GetRequiredService<MobileLicense>());
        // These map interfaces onto concrete licensing types resolved from the container;
        // GetRequiredService throws on first resolution if those types are not registered.
        services.AddSingleton<GarviLio.Pro.Api.Licensing.ILocalLicenseStateReader>(provider => provider.GetRequiredService<GarviLio.Pro.Api.Licensing.LocalLicenseStateStore>());
        services.AddSingleton<GarviLio.Pro.Api.Licensing.ILicenseMachineFingerprint>(provider => provider.GetRequiredService<GarviLio.Pro.Api.Licensing.LocalMachineFingerprintService>());
        services.AddScoped<IMobileLicenseRenewalSource, MobileLicenseRenewalSource>();
        var connector = configuration.GetSection("MobileConnector").Get<MobileConnectorOptions>() ?? new MobileConnectorOptions();
        services.AddSingleton(Microsoft.Extensions.Options.Options.Create(connector));
        // Origin verification requires mobile access and the connector to both be enabled and
        // Runtime:ManagedBackgroundService to be true; a missing key reads as false and fails the
        // check.
        if (options.VerifyPublicOrigin)
        {
            if (!options.Enabled || !connector.Enabled ||
                !configuration.GetValue<bool>("Runtime:ManagedBackgroundService"))
            {
                throw new InvalidOperationException("mobile_origin_verification_configuration_invalid");
            }
        }
        services.AddSingleton<MobileOriginVerifier>();
        // The verification client follows no redirects and uses no cookies or proxy, so each probe
        // goes straight to the configured address and a 3xx answer is seen as it is.
        services.AddHttpClient("MobileOriginVerification", http =>
        {
            http.Timeout = TimeSpan.FromSeconds(10);
        }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false
        });
        if (options.VerifyPublicOrigin)
        {
            services.AddHostedService<MobileOriginVerificationService>();
        }
        if (connector.Enabled)
        {
            // Both connector stores share one keys directory under the machine-wide application
            // data folder, and the settings file compared during staging sits in the parent
            // folder.
            var machine = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "DorleRa");
            var keys = Path.Combine(machine, "DataProtectionKeys");
            services.AddSingleton(provider => new MobileConnectorIdentityStore(
                provider.GetRequiredService<IDataProtectionProvider>(), keys));
            services.AddSingleton(new MobileConnectorSetupStore(keys));
            services.AddHttpClient("MobileConnector", (provider, http) =>
            {
                var local = provider.GetRequiredService<Microsoft.Extensions.Options.IOptions<GarviLio.Pro.Api.Licensing.LocalLicenseOptions>>().Value;
                http.BaseAddress = new Uri(local.BaseUrl.TrimEnd('/') + "/");
                http.Timeout = TimeSpan.FromSeconds(30);
            }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false })
                .AddTypedClient((http, _) => new MobileConnectorApiClient(
                    http,
                    connector.AddressDomain));
            services.AddScoped<IMobileConnectorPreparation>(provider =>
                new MobileConnectorPreparation(
                    provider.GetRequiredService<MobileConnectorIdentityStore>(),
                    provider.GetRequiredService<MobileConnectorSetupStore>(),
                    provider.GetRequiredService<MobileConnectorApiClient>(),
                    provider.GetRequiredService<Microsoft.Extensions.Options.IOptions<MobileConnectorOptions>>(),
                    provider.GetRequiredService<Microsoft.Extensions.Options.IOptions<MobileAccessOptions>>(),
                    Path.Combine(machine, "api-appsettings.json")));
        }
        services.AddHostedService<MobileLicenseRenewalService>();
        services.AddHttpClient<ClientLicenseApiClient>((provider, http) =>
        {
            var local = provider.GetRequiredService<Microsoft.Extensions.Options.IOptions<GarviLio.Pro.Api.Licensing.LocalLicenseOptions>>().Value;
            // The license base URL must be absolute and use https, otherwise creating the client
            // throws; this runs when a ClientLicenseApiClient is created, not at startup.
            if (!Uri.TryCreate(local.BaseUrl, UriKind.Absolute, out var uri) ||
                uri.Scheme != "https")
            {
                throw new InvalidOperationException("mobile_license_url_invalid");
            }
            http.BaseAddress = new Uri(local.BaseUrl.TrimEnd('/') + "/");
            http.Timeout = TimeSpan.FromSeconds(10);
        });
        services.AddScoped<MobileSessionService>();
        services.AddDataProtection();
        services.AddSingleton<MobileDeviceTokens>();
        services.AddScoped<MobileDeviceService>();
        services.AddRateLimiter(limiter =>
        {
            limiter.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            // Named policies that endpoints opt into. With QueueLimit 0 nothing waits: a sixth
            // login attempt inside one fixed one-minute window is rejected at once with 429.
            limiter.AddFixedWindowLimiter("mobile-login", window =>
            {
                window.PermitLimit = 5;
                window.Window = TimeSpan.FromMinutes(1);
                window.QueueLimit = 0;
                window.QueueProcessingOrder = System.Threading.RateLimiting.QueueProcessingOrder.OldestFirst;
            });
            limiter.AddFixedWindowLimiter("mobile-refresh", window =>
            {
                // Refresh allows 60 requests per fixed one-minute window, also without queueing.
                window.PermitLimit = 60;
                window.Window = TimeSpan.FromMinutes(1);
                window.QueueLimit = 0;
            });
        });
    }

    public static void AddMobileListener(this WebApplication app)
    {
        var options = app.Services.GetRequiredService<Microsoft.Extensions.Options.IOptions<MobileAccessOptions>>().Value;
        if (!options.Enabled) return;
        var endpoints = app.Configuration.GetSection("Kestrel:Endpoints").GetChildren();
        // Only URL-based binding is supported, so any configured Kestrel endpoint stops startup.
        if (endpoints.Any())
        {
            throw new InvalidOperationException("mobile_explicit_endpoints_unsupported");
        }
        var urls = app.Urls.Count > 0
            ? app.Urls.ToArray()
            : (app.Configuration["urls"] ?? "http://localhost:5000")
                .Split(';', StringSplitOptions.RemoveEmptyEntries);
        if (urls.Any(address => Uri.TryCreate(address
                .Replace("*", "localhost", StringComparison.Ordinal)
                .Replace("+", "localhost", StringComparison.Ordinal),
                UriKind.Absolute, out var uri) && uri.Port == options.Port))
        {
            throw new InvalidOperationException("mobile_port_conflict");
        }
        // Once app.Urls has entries the server listens only on that list, so the configured
        // addresses are copied in before the mobile one to keep them bound.
        foreach (var address in urls)
        {
            if (!app.Urls.Contains(address)) app.Urls.Add(address);
        }
        app.Urls.Add($"http://127.0.0.1:{options.Port}");
    }
}
