/*
 * Immutable records carry product commerce data: generated barcodes with their format, scan
 * matches that may include serial-unit details, label files for download, and label print
 * settings.
 */
using System.Collections.Generic;

namespace GarviLio.Pro.Core.Products;

public sealed record ProductBarcodeGenerationResult(
    string Format,
    IReadOnlyCollection<string> Barcodes);

public sealed record ProductScanSerialInfo(
    long SerialUnitId,
    string Imei,
    string SerialNumber,
    string ConditionCode,
    long? LotId,
    string LotCode,
    decimal PlannedSalePrice,
    string Status);

/// <summary>
/// Serial is nullable, so a match can carry a product without any serial-unit details.
/// </summary>
public sealed record ProductScanMatch(
    ProductListItem Product,
    string MatchKind,
    ProductScanSerialInfo? Serial);

/// <summary>
/// Record equality compares Bytes by reference, so two downloads with identical contents are
/// unequal unless they share one array.
/// </summary>
public sealed record ProductLabelDownload(
    string FileName,
    byte[] Bytes);

public sealed record ProductLabelPrintSettings(
    string LabelSize,
    string BarcodeSymbology,
    bool ShowProductName,
    bool ShowSalePrice,
    bool ShowBarcodeText,
    int DefaultCopies,
    string PrinterName);
