/*
 * Defines the result shapes for the reports. An immutable summary record pairs a From/To window
 * with a collection of keyed decimal metrics. Mutable row classes with settable properties hold
 * document, expense, detailed-document, stock and party-balance results, so a mapper that assigns
 * properties by name can fill them row by row.
 */
using Npgsql;
using NpgsqlTypes;
using Dapper;
using Microsoft.Extensions.Options;
using GarviLio.Pro.Api.Data;

namespace GarviLio.Pro.Api.Reports;

public sealed record ReportMetric(string Key, decimal Value, string ValueKind);
/// <summary>
/// Metrics is typed as a read-only collection, so consumers of the summary can enumerate and count
/// the metrics but cannot add to them through this type.
/// </summary>
public sealed record ReportSummary(
    DateTimeOffset From,
    DateTimeOffset To,
    IReadOnlyCollection<ReportMetric> Metrics);

/// <summary>
/// Each row class has a parameterless constructor and public setters, so instances can be created
/// empty and filled one property at a time.
/// </summary>
public sealed class ReportDocumentRow
{
    public long DocumentId { get; set; }
    /// <summary>
    /// Non-nullable strings default to an empty string, so a row never holds null here even when no
    /// value was assigned. The nullable name properties on these rows can legitimately be absent.
    /// </summary>
    public string DocumentTypeCode { get; set; } = "";
    public string DocumentNumber { get; set; } = "";
    public DateTimeOffset DocumentDate { get; set; }
    public string? CounterpartyName { get; set; }
    public decimal TotalAmount { get; set; }
}

public sealed class ReportExpenseRow
{
    public long ExpenseId { get; set; }
    public string DocumentNumber { get; set; } = "";
    public DateTimeOffset VoucherDate { get; set; }
    public string? BeneficiaryName { get; set; }
    public decimal TotalAmount { get; set; }
    public string Status { get; set; } = "";
    public string PaymentMethod { get; set; } = "";
}

/// <summary>
/// Extends the document row shape with a Category string and a RowId in place of DocumentId.
/// </summary>
public sealed class ReportDetailRow
{
    public long RowId { get; set; }
    public string Category { get; set; } = "";
    public string DocumentTypeCode { get; set; } = "";
    public string DocumentNumber { get; set; } = "";
    public DateTimeOffset DocumentDate { get; set; }
    public string? CounterpartyName { get; set; }
    public decimal TotalAmount { get; set; }
}

public sealed class ReportInventoryRow
{
    public long ProductId { get; set; }
    public string Sku { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal QuantityOnHand { get; set; }
    public decimal MinimumStock { get; set; }
    public decimal ReorderPoint { get; set; }
}

public sealed class ReportBalanceRow
{
    public string PartyKind { get; set; } = "";
    public long PartyId { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal Balance { get; set; }
    /// <summary>
    /// Balance and BalanceMagnitude are separate stored properties, and nothing in this type links
    /// one value to the other.
    /// </summary>
    public decimal BalanceMagnitude { get; set; }
}
