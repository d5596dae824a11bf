/*
 * Plain data shapes for printing a business document: a header, its lines, tax and grand totals,
 * the issuing company, branding, a print profile and an archived PDF row. None adds behavior or
 * validation. Non-nullable strings start as literal defaults rather than null, so readers need no
 * null check on them. The two public records take trailing optional parameters, so callers may
 * pass only the leading values.
 */
using System;
using System.Collections.Generic;

namespace GarviLio.Pro.Api.Documents;

internal sealed class DocumentRenderHeader
{
    public string DocumentTypeCode { get; set; } = "";
    public string DocumentTypeName { get; set; } = "";
    public long DocumentId { get; set; }
    public string OfficialNumber { get; set; } = "";
    public DateTimeOffset DocumentDate { get; set; }
    public DateTimeOffset? PostingDate { get; set; }
    public string Status { get; set; } = "";
    public string CounterpartyName { get; set; } = "";
    public string? CounterpartyReference { get; set; }
    public string? CounterpartySnapshotJson { get; set; }
    public string? LegalSnapshotJson { get; set; }
    public string? PaymentMethod { get; set; }
    public string PaymentStatus { get; set; } = "";
    public decimal PaidAmount { get; set; }
    public decimal GlobalDiscountAmount { get; set; }
    /// <summary>
    /// Starts as "none" with a zero value, while DiscountMode in DocumentRenderLine starts as
    /// "percent", so a fresh header and a fresh line begin in different discount modes.
    /// </summary>
    public string GlobalDiscountMode { get; set; } = "none";
    public decimal GlobalDiscountValue { get; set; }
    public DateTimeOffset? LastPaymentDate { get; set; }
    public string? Notes { get; set; }
    public DateTimeOffset? ValidUntil { get; set; }
    public string? SourceProformaNumber { get; set; }
    public DateTimeOffset? ValidatedAt { get; set; }
}

/// <summary>
/// Trailing parameters default to zero or null, so a line built from only the first eight values
/// carries zero net and tax amounts and no discount mode. The nullable decimals let an absent value
/// be told apart from a real zero.
/// </summary>
public sealed record DocumentPrintLine(
    string ProductSku, string ProductName, string UnitCode,
    decimal Quantity, decimal UnitPrice, decimal DiscountPercent,
    decimal TaxRate, decimal LineTotal,
    decimal LineHt = 0m, decimal LineTaxAmount = 0m,
    string? DiscountMode = null,
    decimal? DiscountValue = null,
    decimal? LineHtBeforeGlobalDiscount = null);

/// <summary>Ligne totaux d'imposition.</summary>
public sealed record DocumentPrintTaxLine(decimal Rate, decimal BaseHt, decimal TaxAmount);

/// <summary>
/// Only the first three amounts are required. TaxBreakdown stays null, not empty, when omitted, so
/// a reader has to treat null as having no breakdown.
/// </summary>
public sealed record DocumentPrintTotals(
    decimal TotalTtc, decimal PaidAmount, decimal RemainingAmount,
    decimal TotalHt = 0m, decimal TotalTax = 0m,
    string? TotalTtcInWords = null, string? TotalTtcInWordsAr = null,
    IReadOnlyCollection<DocumentPrintTaxLine>? TaxBreakdown = null,
    decimal GlobalDiscountAmount = 0m,
    string? GlobalDiscountMode = null,
    decimal? GlobalDiscountValue = null,
    decimal? SubtotalBeforeGlobalDiscount = null);

internal sealed class DocumentRenderLine
{
    public string ProductSku { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string UnitCode { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountPercent { get; set; }
    public decimal DiscountValue { get; set; }
    public string DiscountMode { get; set; } = "percent";
    /// <summary>
    /// The line's own discount and an amount named for the header's global discount are kept as
    /// separate fields rather than summed.
    /// </summary>
    public decimal LineDiscountAmount { get; set; }
    public decimal LineGlobalDiscountAmount { get; set; }
    public decimal TaxRate { get; set; }
    public decimal LineTotal { get; set; }
    public decimal LineSubtotal { get; set; }
    public decimal LineTax { get; set; }
}

internal sealed class DocumentRenderCompany
{
    public string LegalName { get; set; } = "";
    public string? TradeName { get; set; }
    public string? LegalForm { get; set; }
    public string? ActivityNature { get; set; }
    public string? CapitalSocial { get; set; }
    public string? Rc { get; set; }
    public string? Nif { get; set; }
    public string? Nis { get; set; }
    public string? Ai { get; set; }
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? Country { get; set; }
    public string? Phone { get; set; }
    public string? Fax { get; set; }
    public string? Email { get; set; }
}

internal sealed class DocumentRenderBranding
{
    /// <summary>
    /// Starts as a six-digit hex color string, so the accent is never empty unless it is
    /// overwritten.
    /// </summary>
    public string HeaderAccentColor { get; set; } = "#1F4E79";
    public string? LogoFileName { get; set; }
    public string? LogoContentType { get; set; }
    public byte[]? LogoBytes { get; set; }
    public string? FooterText { get; set; }
    public string? BankDetails { get; set; }
}

internal sealed class DocumentRenderProfile
{
    public string LayoutKind { get; set; } = "standard";
    public string PaperKind { get; set; } = "a4";
    public bool IncludeLogo { get; set; }
    public bool IncludeSignature { get; set; }
    /// <summary>
    /// Archiving on post starts enabled, and copies start at one. DefaultCopies is a plain int with
    /// no bound enforced here.
    /// </summary>
    public bool ArchivePdfOnPost { get; set; } = true;
    public int DefaultCopies { get; set; } = 1;
    public string? PrinterName { get; set; }
}

internal sealed class DocumentRenderArchiveRow
{
    public long DocumentId { get; set; }
    public string FileName { get; set; } = "";
    public string ContentType { get; set; } = "";
    /// <summary>
    /// Starts as an empty array, so a new row holds zero bytes rather than null.
    /// </summary>
    public byte[] PdfBytes { get; set; } = [];
    public string Sha256Hex { get; set; } = "";
}
