/*
 * Declares immutable records that carry per-line pricing inputs, per-line and document-level
 * discount results, stored totals and a reversal share, with value equality and no behavior.
 */
using System.Collections.Generic;

namespace GarviLio.Pro.Core.Calculations;

public readonly record struct DocumentStoredTotals(decimal Subtotal, decimal Tax, decimal Total);

public readonly record struct LineAmounts(
    decimal Gross,
    decimal Discount,
    decimal Subtotal,
    decimal Tax);

/// <summary>
/// SerialGrossAmount defaults to null, so callers may omit it.
/// </summary>
public sealed record DocumentLineInput(
    decimal Quantity,
    decimal EffectiveUnitPrice,
    string DiscountMode,
    decimal DiscountValue,
    decimal TaxRate,
    bool Taxable,
    decimal? SerialGrossAmount = null);

public sealed record DocumentLineResult(
    decimal Gross,
    decimal LineDiscount,
    decimal GlobalDiscountShare,
    decimal Net,
    decimal Tax);

/// <summary>
/// Lines is typed as a read-only list, so consumers of this record cannot add or remove line
/// results.
/// </summary>
public sealed record DocumentDiscountResult(
    IReadOnlyList<DocumentLineResult> Lines,
    decimal SubtotalBeforeGlobalDiscount,
    decimal GlobalDiscountAmount,
    decimal Subtotal,
    decimal TaxAmount,
    decimal Total);

public sealed record QuantityReversalShare(
    decimal LineDiscount,
    decimal GlobalDiscount,
    decimal Net,
    decimal Tax);
