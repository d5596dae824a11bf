namespace GarviLio.Pro.Api.Mobile;

/// <summary>
/// Checks the licence at start and then every six hours, well inside the 24-hour remote-access
/// lease; a failed check is logged and retried at the next tick.
/// </summary>
public sealed class MobileLicenseRenewalService(IServiceScopeFactory scopes, ILogger<MobileLicenseRenewalService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromHours(6));
        do
        {
            try
            {
                using var scope = scopes.CreateScope();
                var renewal = await scope.ServiceProvider.GetRequiredService<IMobileLicenseRenewalSource>().CheckAsync(stoppingToken);
                logger.LogInformation("mobile_license_renewal: {Status}", renewal.Status);
            }
            catch (Exception error) when (!stoppingToken.IsCancellationRequested)
            {
                logger.LogWarning("mobile_license_renewal_failed: {Kind}", error.GetType().Name);
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
