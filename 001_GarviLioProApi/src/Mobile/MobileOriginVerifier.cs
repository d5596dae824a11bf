using Microsoft.Extensions.Options;

namespace GarviLio.Pro.Api.Mobile;

/// <summary>
/// Whether the public origin was last seen to reach this installation's mobile listener.
/// </summary>
public sealed class MobileOriginVerifier
{
    private volatile bool _verified;
    public bool IsVerified => _verified;
    internal void Record(bool verified) => _verified = verified;
}

/// <summary>
/// Every ten minutes asks the public origin for /mobile/installation-proof without a session. Only
/// a request that came back through the local connector, with the public Host and a valid licence,
/// passes the mobile boundary and gets mobile_session_required; anything else leaves the origin
/// unverified.
/// </summary>
public sealed class MobileOriginVerificationService(IHttpClientFactory clients, IOptions<MobileAccessOptions> options, MobileOriginVerifier verifier, ILogger<MobileOriginVerificationService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(10));
        do
        {
            var verified = false;
            try
            {
                using var response = await clients.CreateClient("MobileOriginVerification").GetAsync(options.Value.PublicOrigin + "/mobile/installation-proof", stoppingToken);
                verified = response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                    && (await response.Content.ReadAsStringAsync(stoppingToken)).Contains("\"mobile_session_required\"", StringComparison.Ordinal);
            }
            catch (Exception error) when (!stoppingToken.IsCancellationRequested)
            {
                logger.LogWarning("mobile_origin_verification_failed: {Kind}", error.GetType().Name);
            }
            verifier.Record(verified);
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
