/*
 * Immutable records describing a transfer between two accounts, and a report summarising a period
 * with metrics and per-account balances.
 */
using System;
using System.Collections.Generic;

namespace GarviLio.Pro.Core.Cash;

public sealed record TreasuryTransferRequest(
    long SourceAccountId,
    long DestinationAccountId,
    decimal Amount,
    string MovementKind,
    string Notes,
    string IdempotencyKey);

/// <summary>
/// From and To bound the reported period, and metrics and balances are exposed as read-only
/// collections.
/// </summary>
public sealed record TreasuryReportSummary(
    DateTimeOffset From,
    DateTimeOffset To,
    IReadOnlyCollection<TreasuryReportMetric> Metrics,
    IReadOnlyCollection<TreasuryAccountBalance> Balances);

public sealed record TreasuryReportMetric(
    string Key,
    decimal Amount,
    string Kind);

public sealed record TreasuryAccountBalance(
    long AccountId,
    string Code,
    string Name,
    string AccountType,
    decimal Balance);
