/*
 * Prepares the Syncfusion runtime at most once per process and reports whether the pilot grids may
 * use it. IsReady runs Initialize on first access. Initialize takes the key from ReadLicense. A
 * blank key is logged and yields false. Otherwise it disables telemetry, registers the trimmed key
 * and validates it for WPF. The result, false included, is cached for the process lifetime.
 */
using Syncfusion.Licensing;
using Syncfusion.Telemetry;
using GarviLio.Pro.Core.Runtime;

namespace DorleRa.Shared.Syncfusion;

internal static class SyncfusionPilotRuntime
{
    /// <summary>
    /// Lazy&lt;bool&gt; with a value factory is thread-safe by default, so concurrent first calls
    /// share one initialization.
    /// </summary>
    private static readonly Lazy<bool> Ready = new(Initialize);
    internal static bool IsReady => Ready.Value;

    private static bool Initialize()
    {
        var key = ReadLicense(System.Environment.GetEnvironmentVariable);
        if (string.IsNullOrWhiteSpace(key))
        {
            StartupDiagnostics.Log("syncfusion_pilot_license_missing");
            return false;
        }
        Telemetry.Disable();
        SyncfusionLicenseProvider.RegisterLicense(key.Trim());
        var valid = SyncfusionLicenseProvider.ValidateLicense(Platform.WPF);
        if (!valid) StartupDiagnostics.Log("syncfusion_pilot_license_invalid");
        return valid;
    }

    // Embedded resource first, then process, then user.
    internal static string? ReadLicense(System.Func<string, System.EnvironmentVariableTarget, string?> environment)
    {
        using var stream = typeof(SyncfusionPilotRuntime).Assembly.GetManifestResourceStream("GarviLio.Syncfusion.License");
        if (stream is not null)
        {
            using var reader = new System.IO.StreamReader(stream);
            return reader.ReadToEnd().Trim();
        }
        return environment("GARVILIO_SYNCFUSION_LICENSE", System.EnvironmentVariableTarget.Process)
            ?? environment("GARVILIO_SYNCFUSION_LICENSE", System.EnvironmentVariableTarget.User);
    }
}
