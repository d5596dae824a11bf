namespace GarviLio.Pro.Core.Services;

public sealed record ApiServiceStatus(string Status, bool IsRunning, string RawStatus);

public sealed class ApiServiceException : InvalidOperationException
{
    /// <summary>
    /// Code carries a machine-readable failure identifier separately from the human-readable
    /// message.
    /// </summary>
    public ApiServiceException(string code, string message, Exception? innerException = null)
        : base(message, innerException) => Code = code;
    public string Code { get; }
}
