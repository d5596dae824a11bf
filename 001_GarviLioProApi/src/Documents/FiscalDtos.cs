namespace GarviLio.Pro.Api.Documents;

/// <summary>Ventilation TVA par taux.</summary>
public sealed record DocumentTaxBreakdownEntry(decimal Rate, decimal BaseHt, decimal TaxAmount);

/// <summary>
/// Totaux fiscaux d'un document.
/// </summary>
public sealed record DocumentFiscalSummary(
    decimal TotalHt,
    decimal TotalTax,
    decimal TotalTtc,
    IReadOnlyCollection<DocumentTaxBreakdownEntry> TaxBreakdown);

/// <summary>Base logique de calcul fiscal pour une ligne de document.</summary>
public sealed record DocumentFiscalLine(decimal LineHt, decimal TaxRate, decimal LineTax);
