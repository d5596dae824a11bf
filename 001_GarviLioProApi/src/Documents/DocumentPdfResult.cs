/*
 * Holds a document's PDF bytes, SHA-256 hex digest and archive-origin flag.
 */
namespace GarviLio.Pro.Api.Documents;

public sealed record DocumentPdfResult(
    long DocumentId,
    string FileName,
    string ContentType,
    byte[] Bytes,
    string Sha256Hex,
    bool FromArchive);
