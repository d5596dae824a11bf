/*
 * Pairs a coded, titled check with its connection-based probe, and records each check's outcome.
 */
using Npgsql;

internal sealed record CoherenceCheck(
    string Code,
    string Title,
    Func<NpgsqlConnection, Task<IReadOnlyCollection<string>>> Run);

internal sealed record CheckResult(
    string Code,
    string Title,
    bool Passed,
    IReadOnlyCollection<string> Failures);
