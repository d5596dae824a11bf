/*
 * Asynchronously queries, starts, stops or installs an API service on a port, optionally adding a
 * firewall rule. Each call returns a status.
 */
namespace GarviLio.Pro.Core.Services;

public interface IApiServiceController
{
    Task<ApiServiceStatus> GetStatusAsync();
    Task<ApiServiceStatus> StartAsync();
    Task<ApiServiceStatus> StopAsync();
    Task<ApiServiceStatus> InstallAsync(string apiExecutablePath, int port, bool createFirewallRule);
}
