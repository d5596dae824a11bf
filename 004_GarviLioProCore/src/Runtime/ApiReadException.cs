/*
 * A request failure whose error code is also the exception message, carrying the HTTP status.
 */
using System.Text.Json;

namespace GarviLio.Pro.Core.Runtime;

public sealed class ApiReadException : HttpRequestException, IApiFailure
{
    public ApiReadException(string code, System.Net.HttpStatusCode status) : base(code, null, status) => Code = code;

    public string Code { get; }
}
