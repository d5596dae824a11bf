using GarviLio.Pro.Core.Runtime;

namespace GarviLio.Pro.Core.Payments;

/// <summary>Rounds monetary amounts using midpoint away from zero.</summary>
public static class PaymentAmounts
{
    /// <summary>
    /// Rounds to cents, with halves going away from zero: 2.345 becomes 2.35 and -2.345 becomes
    /// -2.35, unlike the default banker's rounding, which gives 2.34.
    /// </summary>
    public static decimal Round(decimal amount) =>
        decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
}

/// <summary>Thrown when the payments API returns an error envelope.</summary>
public sealed class PaymentsApiException : Exception, Runtime.IApiFailure
{
    /// <summary>
    /// The code is also used as the exception message.
    /// </summary>
    public PaymentsApiException(string code) : base(code) => Code = code;

    public string Code { get; }
}
