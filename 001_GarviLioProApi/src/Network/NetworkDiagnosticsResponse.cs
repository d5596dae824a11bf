/*
 * Records one timestamped diagnostics check as a collection of items, each with severity, code and
 * detail.
 */
using System;

namespace GarviLio.Pro.Api.Network;

public sealed record NetworkDiagnosticsResponse(
    DateTimeOffset CheckedAt,
    System.Collections.Generic.IReadOnlyCollection<NetworkDiagnosticItem> Items);

public sealed record NetworkDiagnosticItem(
    string Severity,
    string Code,
    string Detail);
