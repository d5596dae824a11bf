using System.ComponentModel.DataAnnotations;

namespace GarviLio.Pro.Core.Sales;

/// <summary>
/// Proforma is also identified by the ProformaPolicy.DocumentType string code.
/// </summary>
public enum SalesDocumentType { Delivery, Invoice, Proforma }
