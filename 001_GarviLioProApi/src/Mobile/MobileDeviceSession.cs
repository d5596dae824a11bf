namespace GarviLio.Pro.Api.Mobile;

/// <summary>
/// A session opened for a remembered device, with the device token that replaces the presented one.
/// </summary>
public sealed record MobileDeviceSession(string AccessToken, DateTimeOffset ExpiresAt, string DeviceToken);
