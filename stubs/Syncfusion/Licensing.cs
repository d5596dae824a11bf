// Compile stand-in for the licensed Syncfusion WPF controls: licensing and telemetry.
// ValidateLicense always answers false, so the client keeps its native WPF controls.
namespace Syncfusion.Licensing
{
    public enum Platform { WPF }

    public static class SyncfusionLicenseProvider
    {
        public static void RegisterLicense(string licenseKey) { }
        public static bool ValidateLicense(Platform platform) => false;
    }
}

namespace Syncfusion.Telemetry
{
    public static class Telemetry
    {
        public static void Disable() { }
    }
}

namespace Syncfusion
{
    internal static class StandIn
    {
        internal static NotSupportedException Missing() => new("syncfusion_stand_in");
    }
}
