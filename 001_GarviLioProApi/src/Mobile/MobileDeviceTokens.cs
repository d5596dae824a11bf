/*
 * Issues and reads opaque device tokens through ASP.NET Core Data Protection: each token is a
 * protected JSON Ticket holding a device id, a generation and a fresh random secret. A second
 * protector with its own purpose string wraps stored refresh responses, so a ticket cannot be
 * unprotected as a retry payload, or the reverse.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;

namespace GarviLio.Pro.Api.Mobile;

public sealed class MobileDeviceTokens
{
    /// <summary>
    /// 32 random bytes become 64 uppercase hex characters, the exact length Read requires.
    /// </summary>
    public static string Secret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    /// <summary>
    /// Gives 64 uppercase hex characters, which MobileDeviceService compares with stored hashes by
    /// plain string equality.
    /// </summary>
    public static string Hash(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
    private readonly IDataProtector _ticket;
    // A stored refresh response is transport state, not an independent authenticator.
    // It lets a lost refresh response be retried, but has no standalone authority.
    private readonly IDataProtector _retry;

    public MobileDeviceTokens(IDataProtectionProvider protection)
    {
        _ticket = protection.CreateProtector("GarviLio.Mobile.Device.v1");
        _retry = protection.CreateProtector("GarviLio.Mobile.DeviceRetry.v1");
    }

    public string Issue(Guid id, long generation)
        => _ticket.Protect(JsonSerializer.Serialize(new Ticket(id, generation, Secret())));

    public Ticket? Read(string? value)
    {
        // Null or empty values, and values of 2048 or more characters, are rejected before any
        // unprotect work.
        if (value is not { Length: > 0 and < 2048 }) return null;
        try
        {
            var ticket = JsonSerializer.Deserialize<Ticket>(_ticket.Unprotect(value));
            // A negative generation, a secret that is not 64 characters long, or an empty id makes
            // the ticket invalid.
            return ticket is { Generation: >= 0, Secret.Length: 64 } && ticket.Id != Guid.Empty ? ticket : null;
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or FormatException) { return null; }
    }

    public string ProtectRetry(MobileDeviceSession value) =>
        _retry.Protect(JsonSerializer.Serialize(value));

    /// <summary>
    /// No exceptions are caught here, so a payload that fails to unprotect throws to the caller.
    /// </summary>
    public MobileDeviceSession? ReadRetry(string value) =>
        JsonSerializer.Deserialize<MobileDeviceSession>(_retry.Unprotect(value));

    public sealed record Ticket(Guid Id, long Generation, string Secret);
}
