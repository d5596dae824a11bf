/*
 * Holds the values for saving one document type's print profile, including copies and printer.
 */
namespace GarviLio.Pro.Core.Settings;

public sealed record SaveDocumentPrintProfileRequest(
    string DocumentTypeCode,
    string LayoutKind,
    string PaperKind,
    bool IncludeLogo,
    bool IncludeSignature,
    bool ArchivePdfOnPost,
    int DefaultCopies,
    string PrinterName);
