/*
 * Label printing preferences: size, symbology, which fields show, default copies, printer and
 * optional layout JSON.
 */
using System.Text.Json;
using Dapper;
using GarviLio.Pro.Api.Data;

namespace GarviLio.Pro.Api.Products;

public sealed record ProductLabelPrintSettingsResult(
    string LabelSize,
    string BarcodeSymbology,
    bool ShowProductName,
    bool ShowSalePrice,
    bool ShowBarcodeText,
    int DefaultCopies,
    string? PrinterName,
    string? LayoutJson);
