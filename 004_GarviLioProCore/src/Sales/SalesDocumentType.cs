using System.ComponentModel.DataAnnotations;

namespace GarviLio.Pro.Core.Sales;

/// <summary>
/// Proforma is also identified by the ProformaPolicy.DocumentType string code.
/// Sale names the taxed sale document, the invoice (the client taxes lines only for Invoice).
/// </summary>
public enum SalesDocumentType { Delivery, Invoice, Proforma, CreditNote, Sale = Invoice }
