namespace GarviLio.Pro.Api.Shared;

public static class ClientRequestIdHelper
{
    /// <summary>Trims the id; a blank or over-long id throws the caller's error code.</summary>
    public static string Normalize(string? value, int maxLength, string errorCode)
    {
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed) || trimmed.Length > maxLength) throw new InvalidOperationException(errorCode);
        return trimmed;
    }
}
