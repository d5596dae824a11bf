using GarviLio.Pro.Core.Shared;

namespace DorleRa;

/// <summary>
/// Carte <c>ux-top5-produits</c> : nom du produit, valeur
/// et barre proportionnelle au maximum.
/// </summary>
public sealed class DashboardTopProductCard
{
    public string Name { get; }
    public string ValueText { get; }
    public double BarWidth { get; }

    public DashboardTopProductCard(string name, decimal value, decimal max)
    {
        Name = name;
        ValueText = UiDisplayFormat.AmountWithCurrency(value);
        // The bar is scaled to 150 at the maximum value, with a 4-unit minimum so small values
        // stay visible. For example, value 30 with max 120 gives 37.5.
        BarWidth = max > 0 ? Math.Max(4, (double)(value / max) * 150) : 4;
    }
}
