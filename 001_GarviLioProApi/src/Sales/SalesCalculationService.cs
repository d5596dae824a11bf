/*
 * Derives line amounts for sales order requests: serial-tracked lines take their prices from their
 * units, and other lines use the entered unit price, floored at zero.
 */
using System;
using GarviLio.Pro.Core.Calculations;

namespace GarviLio.Pro.Api.Sales;

internal static class SalesCalculationService
{
    public static decimal? SerialGrossAmount(SalesOrderLineCreateRequest line)
        => SerialLineAmounts.SumPrices(line.SerialUnits?.Select(s => s.ActualSalePrice) ?? []);

    public static decimal EffectiveUnitPrice(SalesOrderLineCreateRequest line)
    {
        if (line.SerialUnits is { Count: > 0 })
        {
            return SerialLineAmounts.AveragePrices(line.SerialUnits.Select(x => x.ActualSalePrice));
        }

        return Math.Max(0m, line.UnitPrice);
    }
}
