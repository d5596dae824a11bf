/*
 * Carries a cash API error code as both the exception message and the Code property.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Text.Json;
using GarviLio.Pro.Core.Runtime;

namespace GarviLio.Pro.Core.Cash;

public sealed class CashApiException(string code) : Exception(code), IApiFailure
{
    public string Code { get; } = code;
}
