/*
 * Holds the lowercase string codes for document types and statuses, matching literals such as
 * 'posted' and 'purchase_invoice' written directly into SQL elsewhere, so both must change
 * together.
 */
namespace GarviLio.Pro.Api.Documents;

public static class DocumentTypeCodes
{
    public const string PurchaseReceipt = "purchase_receipt";
    public const string PurchaseInvoice = "purchase_invoice";
    public const string PurchaseOrder = "purchase_order";
    public const string SalesInvoice = "sales_invoice";
    public const string SalesDelivery = "sales_delivery";
    public const string SalesCreditNote = "sales_credit_note";
    public const string PurchaseCreditNote = "purchase_credit_note";
    public const string StockTransfer = "stock_transfer";
}

public static class DocumentStatuses
{
    public const string Draft = "draft";
    public const string Validated = "validated";
    public const string Posted = "posted";
    public const string Cancelled = "cancelled";
}
