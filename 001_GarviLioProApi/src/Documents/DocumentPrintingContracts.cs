/*
 * Two immutable records for printing a document: one holds the full content to print, and the
 * other holds only its print settings.
 */
using System.Collections.Generic;

namespace GarviLio.Pro.Api.Documents;

/// <summary>
/// LogoBytes is nullable, so IncludeLogo being true does not by itself guarantee that logo data is
/// present.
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
/// Carries the same layout, paper, copies and printer settings as DocumentPrintPayload, with no
/// content, and adds ArchivePdfOnPost.
/// </summary>
public sealed record DocumentPrintProfileResult(
    long DocumentId,
    string DocumentTypeCode,
    string LayoutKind,
    string PaperKind,
    bool IncludeLogo,
    bool IncludeSignature,
    bool ArchivePdfOnPost,
    int DefaultCopies,
    string PrinterName);
