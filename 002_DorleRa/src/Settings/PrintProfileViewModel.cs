/*
 * Backs editable rows for print profiles and document numbering series, one per document type.
 * Each row copies its source item into private fields. Each editable property writes through
 * SetField, which stores the value and raises PropertyChanged only when the value differs.
 * Document type names come from DisplayDocumentType, which the series row reuses, so both tables
 * show the same localized title for a code and fall back to the name carried by the item.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using GarviLio.Pro.Core.Settings;

namespace DorleRa.Settings;

public sealed class PrintProfileViewModel : INotifyPropertyChanged
{
    private string _layoutKind;
    private string _paperKind;
    private bool _includeLogo;
    private bool _includeSignature;
    private bool _archivePdfOnPost;
    private int _defaultCopies;
    private string _printerName;

    public PrintProfileViewModel(DocumentPrintProfileItem item)
    {
        DocumentTypeCode = item.DocumentTypeCode;
        // The display name is resolved once here and stays fixed even if the application resources
        // change later.
        DocumentTypeName = DisplayDocumentType(item.DocumentTypeCode, item.DocumentTypeName);
        _layoutKind = item.LayoutKind;
        _paperKind = item.PaperKind;
        _includeLogo = item.IncludeLogo;
        _includeSignature = item.IncludeSignature;
        _archivePdfOnPost = item.ArchivePdfOnPost;
        _defaultCopies = item.DefaultCopies;
        _printerName = item.PrinterName;
    }

    public string DocumentTypeCode { get; }
    public string DocumentTypeName { get; }
    public string LayoutKind { get => _layoutKind; set => SetField(ref _layoutKind, value); }
    public string PaperKind { get => _paperKind; set => SetField(ref _paperKind, value); }
    public bool IncludeLogo { get => _includeLogo; set => SetField(ref _includeLogo, value); }
    public bool IncludeSignature { get => _includeSignature; set => SetField(ref _includeSignature, value); }
    public bool ArchivePdfOnPost { get => _archivePdfOnPost; set => SetField(ref _archivePdfOnPost, value); }
    public int DefaultCopies { get => _defaultCopies; set => SetField(ref _defaultCopies, value); }
    public string PrinterName { get => _printerName; set => SetField(ref _printerName, value); }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Skips both the write and the event when the value is equal under the default comparer, so
    /// setting the same value again raises nothing. The property name comes from the calling setter
    /// through CallerMemberName, and the result says whether anything changed.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }

    /// <summary>
    /// Maps a known code to a resource key and looks it up in the running WPF application's
    /// resources. For example, "sales_invoice" looks up "SalesDocuments.SalesInvoice". An unknown
    /// code such as "stock_transfer" maps to an empty key and returns fallback straight away, and a
    /// key with no string resource also returns fallback.
    /// </summary>
    public static string DisplayDocumentType(string code, string fallback)
    {
        var key = code switch
        {
            "sales_proforma" => "Proformas.DocumentTitle",
            "sales_invoice" => "SalesDocuments.SalesInvoice",
            "sales_delivery" => "SalesDocuments.SalesDelivery",
            "sales_credit_note" => "SalesDocuments.SalesCreditNote",
            "purchase_invoice" => "Transactions.PurchaseInvoice",
            "purchase_receipt" => "Transactions.PurchaseReceipt",
            "purchase_credit_note" => "Transactions.PurchaseCreditNote",
            _ => ""
        };
        return string.IsNullOrWhiteSpace(key)
            ? fallback
            : System.Windows.Application.Current.TryFindResource(key) as string ?? fallback;
    }
}

public sealed class DocumentSeriesViewModel : INotifyPropertyChanged
{
    private string _name;
    private string _prefix;
    private string _periodKind;
    private int _sequencePadding;

    public DocumentSeriesViewModel(DocumentSeriesSettingsItem item)
    {
        Id = item.Id;
        DocumentTypeCode = item.DocumentTypeCode;
        // Shares the print profile lookup so that a code gets the same title in both views.
        DocumentTypeName = PrintProfileViewModel.DisplayDocumentType(item.DocumentTypeCode, item.DocumentTypeName);
        _name = item.Name;
        _prefix = item.Prefix;
        _periodKind = item.PeriodKind;
        _sequencePadding = item.SequencePadding;
        // CurrentYear, SiteCode and IsActive are set once here and have no setters, so they never
        // raise change events; a null SiteCode becomes empty.
        CurrentYear = item.CurrentYear;
        SiteCode = item.SiteCode ?? "";
        IsActive = item.IsActive;
    }

    public long Id { get; }
    public string DocumentTypeCode { get; }
    public string DocumentTypeName { get; }
    public string Name { get => _name; set => SetField(ref _name, value); }
    public string Prefix { get => _prefix; set => SetField(ref _prefix, value); }
    public string PeriodKind { get => _periodKind; set => SetField(ref _periodKind, value); }
    public int SequencePadding { get => _sequencePadding; set => SetField(ref _sequencePadding, value); }
    public int? CurrentYear { get; }
    public string SiteCode { get; }
    public bool IsActive { get; }

    public event PropertyChangedEventHandler PropertyChanged;

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }
}
