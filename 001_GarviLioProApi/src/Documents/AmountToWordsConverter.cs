/*
 * Spells a money amount out in words as Algerian dinars and centimes, in Arabic for the codes "ar"
 * and "ar-DZ" and in French otherwise. ToWords splits the absolute, two-decimal amount into whole
 * dinars and centimes, and a Build method per language spells each part through its Number method.
 * Both Number methods cut the value into billion, million, thousand and unit groups, spell each
 * group through a Hundreds and an UnderHundred helper, and look the words up in the static tables
 * at the end.
 */
using System.Globalization;
using System.Text;

namespace GarviLio.Pro.Api.Documents;

public static class AmountToWordsConverter
{
    public static string ToWords(decimal amount, string language)
    {
        // The sign is dropped, so -5 and 5 give the same words; rounding to two places is away
        // from zero, so 12.345 becomes 12.35, which yields 12 dinars and 35 centimes below.
        var normalized = decimal.Round(Math.Abs(amount), 2, MidpointRounding.AwayFromZero);
        var integerPart = decimal.Truncate(normalized);
        var decimalPart = decimal.Round((normalized - integerPart) * 100m, 0, MidpointRounding.AwayFromZero);

        // The cast to long throws OverflowException for amounts beyond its range.
        var dinars = (long)integerPart;
        var centimes = (int)decimalPart;
        if (centimes == 100)
        {
            dinars++;
            centimes = 0;
        }

        string result;
        // Only these two exact codes pick Arabic; any other value, null included, falls through to
        // French.
        if (language == "ar" || language == "ar-DZ")
        {
            result = BuildArabic(dinars, centimes);
        }
        else
        {
            result = BuildFrench(dinars, centimes);
        }

        return result;
    }

    private static string BuildFrench(long dinars, int centimes)
    {
        var sb = new StringBuilder();
        sb.Append(FrenchNumber(dinars));
        // Zero and one both take the singular, so 0 gives "zéro dinar algérien".
        sb.Append(dinars > 1 ? " dinars algériens" : " dinar algérien");

        // A zero centime part is left out entirely; 1.5 yields "Un dinar algérien et cinquante
        // centimes".
        if (centimes > 0)
        {
            sb.Append(" et ");
            sb.Append(FrenchNumber(centimes));
            sb.Append(centimes > 1 ? " centimes" : " centime");
        }

        var text = sb.ToString();
        // Only the first character is upper-cased, with French casing rules; the text is never
        // empty because a number word always comes first.
        return char.ToUpper(text[0], CultureInfo.GetCultureInfo("fr-FR")) + text[1..];
    }

    private static string BuildArabic(long dinars, int centimes)
    {
        var sb = new StringBuilder();
        sb.Append(ArabicNumber(dinars));
        // The currency words are appended unchanged whatever the count.
        sb.Append(" دينار جزائري");

        if (centimes > 0)
        {
            sb.Append(" و ");
            sb.Append(ArabicNumber(centimes));
            sb.Append(" سنتيم");
        }

        return sb.ToString();
    }

    private static string FrenchNumber(long value)
    {
        if (value == 0)
        {
            return FrenchUnits[0];
        }

        // Each group is spelled separately, zero groups are skipped, and the results are joined
        // with spaces; 1_234 gives "mille deux cent trente-quatre".
        var parts = new List<string>();
        var billions = value / 1_000_000_000;
        var millions = (value / 1_000_000) % 1_000;
        var thousands = (value / 1_000) % 1_000;
        var units = value % 1_000;

        if (billions > 0)
        {
            parts.Add(FrenchHundreds(billions) + (billions > 1 ? " milliards" : " milliard"));
        }

        if (millions > 0)
        {
            parts.Add(FrenchHundreds(millions) + (millions > 1 ? " millions" : " million"));
        }

        if (thousands > 0)
        {
            // A single thousand is written "mille" with no "un" before it.
            parts.Add(thousands == 1 ? "mille" : FrenchHundreds(thousands) + " mille");
        }

        if (units > 0)
        {
            parts.Add(FrenchHundreds(units));
        }

        return string.Join(" ", parts);
    }

    private static string FrenchHundreds(long value)
    {
        var hundreds = value / 100;
        var rest = value % 100;
        var parts = new List<string>();

        if (hundreds > 0)
        {
            if (hundreds == 1)
            {
                parts.Add("cent");
            }
            else
            {
                // "cent" takes an s only when nothing follows it: 200 gives "deux cents", 250
                // gives "deux cent cinquante".
                parts.Add(FrenchUnits[hundreds] + (rest == 0 ? " cents" : " cent"));
            }
        }

        if (rest > 0)
        {
            parts.Add(FrenchUnderHundred((int)rest));
        }

        return string.Join(" ", parts);
    }

    private static string FrenchUnderHundred(int value)
    {
        if (value < 20)
        {
            return FrenchUnits[value];
        }

        var ten = value / 10;
        var unit = value % 10;

        // Seventy and ninety are built on sixty and eighty plus a word from ten to nineteen: 77
        // gives "soixante-dix-sept" and 91 "quatre-vingt-onze", with 71 the only one joined by
        // "et".
        if (ten == 7 || ten == 9)
        {
            var baseWord = ten == 7 ? "soixante" : "quatre-vingt";
            var tail = FrenchUnits[10 + unit];
            return unit == 1 && ten == 7 ? "soixante et onze" : baseWord + "-" + tail;
        }

        var word = FrenchTens[ten];
        if (unit == 0)
        {
            // Eighty alone takes an s; 81 skips the "et un" form below and becomes
            // "quatre-vingt-un".
            return ten == 8 ? "quatre-vingts" : word;
        }

        if (unit == 1 && ten != 8)
        {
            return word + " et un";
        }

        return word + "-" + FrenchUnits[unit];
    }

    private static string ArabicNumber(long value)
    {
        if (value == 0)
        {
            return ArabicOnes[0];
        }

        var parts = new List<string>();
        var billions = value / 1_000_000_000;
        var millions = (value / 1_000_000) % 1_000;
        var thousands = (value / 1_000) % 1_000;
        var units = value % 1_000;

        if (billions > 0)
        {
            parts.Add(ArabicScale(billions, "مليار", "ملياران", "مليارات"));
        }

        if (millions > 0)
        {
            parts.Add(ArabicScale(millions, "مليون", "مليونان", "ملايين"));
        }

        if (thousands > 0)
        {
            parts.Add(ArabicScale(thousands, "ألف", "ألفان", "آلاف"));
        }

        if (units > 0)
        {
            parts.Add(ArabicHundreds(units));
        }

        // Arabic groups are joined with the conjunction rather than a bare space.
        return string.Join(" و ", parts);
    }

    /// <summary>
    /// Picks the scale word's form from the group count: 1 returns the singular alone, 2 the dual
    /// alone, 3 to 10 the spelled count plus the plural, and 11 or more the spelled count plus the
    /// singular.
    /// </summary>
    private static string ArabicScale(long value, string singular, string dual, string plural)
    {
        if (value == 1)
        {
            return singular;
        }

        if (value == 2)
        {
            return dual;
        }

        if (value is >= 3 and <= 10)
        {
            return ArabicHundreds(value) + " " + plural;
        }

        return ArabicHundreds(value) + " " + singular;
    }

    private static string ArabicHundreds(long value)
    {
        var hundreds = value / 100;
        var rest = value % 100;
        var parts = new List<string>();

        if (hundreds > 0)
        {
            parts.Add(ArabicHundredsWords[hundreds]);
        }

        if (rest > 0)
        {
            parts.Add(ArabicUnderHundred((int)rest));
        }

        return string.Join(" و ", parts);
    }

    private static string ArabicUnderHundred(int value)
    {
        if (value < 20)
        {
            return ArabicOnes[value];
        }

        var ten = value / 10;
        var unit = value % 10;
        if (unit == 0)
        {
            return ArabicTens[ten];
        }

        // The unit is spelled before the ten and joined by the conjunction, so 25 reads as five
        // and twenty.
        return ArabicOnes[unit] + " و " + ArabicTens[ten];
    }

    private static readonly string[] FrenchUnits =
    [
        "zéro", "un", "deux", "trois", "quatre", "cinq", "six", "sept", "huit", "neuf",
        "dix", "onze", "douze", "treize", "quatorze", "quinze", "seize", "dix-sept", "dix-huit", "dix-neuf"
    ];

    /// <summary>
    /// Indexed by the tens digit; slots 0 and 1 are never read because values under 20 return
    /// earlier, and 7 and 9 go through the soixante and quatre-vingt branch instead.
    /// </summary>
    private static readonly string[] FrenchTens =
    [
        "", "", "vingt", "trente", "quarante", "cinquante", "soixante", "", "quatre-vingt", ""
    ];

    private static readonly string[] ArabicOnes =
    [
        "صفر", "واحد", "اثنان", "ثلاثة", "أربعة", "خمسة", "ستة", "سبعة", "ثمانية", "تسعة",
        "عشرة", "أحد عشر", "اثنا عشر", "ثلاثة عشر", "أربعة عشر", "خمسة عشر", "ستة عشر", "سبعة عشر", "ثمانية عشر", "تسعة عشر"
    ];

    private static readonly string[] ArabicTens =
    [
        "", "", "عشرون", "ثلاثون", "أربعون", "خمسون", "ستون", "سبعون", "ثمانون", "تسعون"
    ];

    /// <summary>
    /// Indexed by the hundreds digit 1 to 9; slot 0 is never read because of the hundreds &gt; 0
    /// check.
    /// </summary>
    private static readonly string[] ArabicHundredsWords =
    [
        "", "مائة", "مائتان", "ثلاثمائة", "أربعمائة", "خمسمائة", "ستمائة", "سبعمائة", "ثمانمائة", "تسعمائة"
    ];
}
