/*
 * Records that carry everything needed to print a document: company identity, header, item lines,
 * totals with tax breakdown, logo and print settings. DocumentPrintPayload nests the smaller
 * records below. Trailing parameters with defaults can be left out when a record is constructed.
 * Numeric ones then read as zero and the others as null.
 */
namespace GarviLio.Pro.Core.Documents;

/// <summary>
/// Client copy of the API's print payload (documents/{id}/print-payload, purchase credit-note preview).
/// </summary>
public sealed record DocumentPrintPayload(
    long DocumentId,
    string DocumentTypeCode,
    string OfficialNumber,
    string PaperKind,
    string LayoutKind,
    int DefaultCopies,
    string PrinterName,
    string HeaderAccentColor,
    DocumentPrintCompany Company,
    DocumentPrintHeader Header,
    IReadOnlyCollection<DocumentPrintLine> Items,
    DocumentPrintTotals Totals,
    string FooterText,
    string BankDetails,
    string LogoContentType,
    byte[]? LogoBytes,
    bool IncludeLogo,
    bool IncludeSignature,
    IReadOnlyCollection<string> Lines);

/// <summary>
/// The counterparty's legal identifiers, contact details and extra dates are optional. A header
/// built with only the first nine values leaves them all null.
/// </summary>
public sealed record DocumentPrintHeader(
    string DocumentTypeName,
    string OfficialNumber,
    DateTimeOffset DocumentDate,
    DateTimeOffset PostingDate,
    string CounterpartyName,
    string? CounterpartyReference,
    string PaymentStatus,
    string PaymentMethod,
    string? Notes,
    string? CounterpartyAddress = null,
    string? CounterpartyLegalForm = null,
    string? CounterpartyActivityNature = null,
    string? CounterpartyRc = null,
    string? CounterpartyNif = null,
    string? CounterpartyNis = null,
    string? CounterpartyAi = null,
    DateTimeOffset? ValidUntil = null,
    string? SourceProformaNumber = null,
    string? CounterpartyPhone = null,
    string? CounterpartyFax = null,
    string? CounterpartyEmail = null,
    DateTimeOffset? LastPaymentDate = null,
    DateTimeOffset? ValidatedAt = null);

/// <summary>
/// Every member is nullable, so printing code has to allow for any company field being absent.
/// </summary>
public sealed record DocumentPrintCompany(
    string? LegalName,
    string? TradeName,
    string? LegalForm,
    string? ActivityNature,
    string? CapitalSocial,
    string? Rc,
    string? Nif,
    string? Nis,
    string? Ai,
    string? Address,
    string? City,
    string? Country,
    string? Phone,
    string? Fax,
    string? Email);

/// <summary>
/// A line carries both DiscountPercent and the optional DiscountMode/DiscountValue pair. LineHt and
/// LineTaxAmount default to 0m, so a line built without them reports zero rather than a figure
/// worked out from quantity and price.
/// </summary>
public sealed record DocumentPrintLine(
    string ProductSku, string ProductName, string UnitCode,
    decimal Quantity, decimal UnitPrice, decimal DiscountPercent,
    decimal TaxRate, decimal LineTotal,
    decimal LineHt = 0m, decimal LineTaxAmount = 0m,
    string? DiscountMode = null,
    decimal? DiscountValue = null,
    decimal? LineHtBeforeGlobalDiscount = null);

/// <summary>
/// One row of the tax breakdown: the HT base and the tax amount taxed at one rate.
/// </summary>
public sealed record DocumentPrintTaxLine(decimal Rate, decimal BaseHt, decimal TaxAmount);

/// <summary>
/// TaxBreakdown stays null when not supplied, so readers must handle null as well as an empty
/// collection. The global discount fields default to zero or null when there is no document-level
/// discount.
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
