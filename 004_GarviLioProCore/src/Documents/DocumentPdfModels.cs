/*
 * Data used by the document PDF client: a print profile, a downloaded file's name and bytes, and
 * an exception whose Code carries the failure code.
 */
namespace GarviLio.Pro.Core.Documents;

using System.Net.Http.Headers;
using System.Text.Json;
using GarviLio.Pro.Core.Runtime;

public sealed record DocumentPrintProfile(
    long DocumentId, string DocumentTypeCode, string LayoutKind, string PaperKind,
    bool IncludeLogo, bool IncludeSignature, bool ArchivePdfOnPost,
    int DefaultCopies, string PrinterName);
public sealed record DocumentPdfDownload(string FileName, byte[] Bytes);
public sealed class DocumentPdfApiException(string code) : Exception(code), IApiFailure
{
    public string Code { get; } = code;
}
