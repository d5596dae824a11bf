/*
 * Bundles everything one reports print job needs into a single immutable record: the header text,
 * company, printing user and time, summary items, the five report row collections, a value
 * formatter and the job name.
 */
using System;
using System.Collections.Generic;
using DorleRa.Shared.Printing;

namespace DorleRa.Reports;

/// <summary>
/// FormatValue is supplied by the caller and turns a decimal plus a string argument into display
/// text.
/// </summary>
public sealed record ReportsPrintRequest(
    string Title,
    string RangeText,
    SituationPrintCompany Company,
    DateTime PrintedAt,
    string PrintedBy,
    IReadOnlyCollection<ReportsPrintSummaryItem> Summary,
    IReadOnlyCollection<GarviLio.Pro.Core.Reports.ReportDocumentRow> Sales,
    IReadOnlyCollection<GarviLio.Pro.Core.Reports.ReportDocumentRow> Purchases,
    IReadOnlyCollection<GarviLio.Pro.Core.Reports.ReportExpenseRow> Expenses,
    IReadOnlyCollection<GarviLio.Pro.Core.Reports.ReportBalanceRow> Balances,
    IReadOnlyCollection<GarviLio.Pro.Core.Reports.ReportInventoryRow> Inventory,
    Func<decimal, string, string> FormatValue,
    string JobName);
