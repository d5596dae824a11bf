/*
 * Binds RuntimeCompatibilityOptions to the RuntimeCompatibility configuration section and
 * registers one shared RuntimeCompatibilityService, which the compatibility middleware receives
 * per request.
 */
using Microsoft.Extensions.Options;

namespace GarviLio.Pro.Api.Runtime;

public static class RuntimeCompatibilityRegistration
{
    public static void AddRuntimeCompatibility(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<RuntimeCompatibilityOptions>(configuration.GetSection("RuntimeCompatibility"));
        services.AddSingleton<RuntimeCompatibilityService>();
    }
}
