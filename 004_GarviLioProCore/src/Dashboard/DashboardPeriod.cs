namespace GarviLio.Pro.Core.Dashboard;

/// <summary>Période résolue pour l'aperçu opérationnel.
/// La date locale arrive du poste; les bornes reviennent en UTC.</summary>
public sealed record DashboardPeriod(string Key, DateTimeOffset From, DateTimeOffset To,
    DateTimeOffset PreviousFrom, DateTimeOffset PreviousTo)
{
    /// <summary>Résout une clé de période fournie par le client.
    /// Ce module reste un pur calculateur de dates.</summary>
    public static DashboardPeriod Resolve(string key, DateTime localToday, TimeZoneInfo zone)
    {
        // Each date takes the zone offset in force at that local midnight, so bounds on either
        // side of a daylight-saving change get different offsets.
        DateTimeOffset Utc(DateTime date) => new DateTimeOffset(date, zone.GetUtcOffset(date)).ToUniversalTime();
        var today = DateTime.SpecifyKind(localToday.Date, DateTimeKind.Unspecified);
        // Upper bounds are exclusive; ending at tomorrow's midnight keeps all of today.
        var tomorrow = today.AddDays(1);
        // A null or blank key means month; any other unknown key, including a different case,
        // throws.
        var normalized = string.IsNullOrWhiteSpace(key) ? "month" : key;
        switch (normalized)
        {
            case "month":
                var monthFrom = new DateTime(today.Year, today.Month, 1);
                var monthPrevious = monthFrom.AddMonths(-1);
                // Previous month covers the same day count, capped at its length: on 15 May it
                // ends 16 April (exclusive); on 31 March it ends 1 March.
                var previousTo = monthPrevious.AddDays(Math.Min(today.Day, DateTime.DaysInMonth(monthPrevious.Year, monthPrevious.Month)));
                return new(normalized, Utc(monthFrom), Utc(tomorrow), Utc(monthPrevious), Utc(previousTo));
            case "7days":
            case "30days":
                var days = normalized == "7days" ? 7 : 30;
                // Seven days means today plus the six before it.
                var from = tomorrow.AddDays(-days);
                var prevFrom = from.AddDays(-days);
                return new(normalized, Utc(from), Utc(tomorrow), Utc(prevFrom), Utc(from));
            default:
                throw new ArgumentException("invalid_dashboard_period", nameof(key));
        }
    }
}
