using System.Text;
using System.Text.RegularExpressions;

namespace GarviLio.Pro.Api.Products;

/// <summary>
/// EAN-13: guard 101, digits 2-7 in L or G patterns (the parity set chosen by the first digit),
/// centre guard 01010, digits 8-13 in R patterns, guard 101.
/// </summary>
internal static class Ean13Barcode
{
    private static readonly string[] L = ["0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011"];
    private static readonly string[] Parity = ["LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG", "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL"];

    public static bool IsValid(string? code)
        => code is { Length: 13 } && code.All(char.IsAsciiDigit) && CalculateCheckDigit(code[..12]) == code[12] - '0';

    /// <summary>Weights 1 and 3 alternate from the left; 400638133393 gives 1.</summary>
    public static int CalculateCheckDigit(string payload)
    {
        if (payload.Length != 12 || !payload.All(char.IsAsciiDigit)) throw new InvalidOperationException("invalid_product_barcode");
        var sum = payload.Select((c, i) => (c - '0') * (i % 2 == 0 ? 1 : 3)).Sum();
        return (10 - sum % 10) % 10;
    }

    /// <summary>
    /// X counts after the 10-module margin the label writers add, so the left guard starts at
    /// module 11 of the 113 (quiet zones of 11 and 7 around the 95 modules).
    /// </summary>
    public static IReadOnlyList<BarcodeBar> Encode(string code)
    {
        if (!IsValid(code)) throw new InvalidOperationException("invalid_product_barcode");
        var modules = new StringBuilder("101");
        for (var i = 1; i <= 6; i++)
        {
            var pattern = L[code[i] - '0'];
            // G is R (the complement of L) mirrored.
            modules.Append(Parity[code[0] - '0'][i - 1] == 'L' ? pattern : new string(Complement(pattern).Reverse().ToArray()));
        }
        modules.Append("01010");
        for (var i = 7; i <= 12; i++) modules.Append(Complement(L[code[i] - '0']));
        return Bars(modules.Append("101").ToString(), 1);
    }

    private static string Complement(string pattern) => string.Concat(pattern.Select(c => c == '0' ? '1' : '0'));

    internal static IReadOnlyList<BarcodeBar> Bars(string modules, int offset)
        => Regex.Matches(modules, "1+").Select(m => new BarcodeBar(m.Index + offset, m.Length)).ToArray();
}

/// <summary>
/// Code 128 with the code set chosen as it goes: C for digit pairs (runs of 4 or more at the
/// start or end, 6 or more inside), A for control characters, otherwise B; then the mod 103
/// checksum and the stop. Bars start at X 0; the writers add the quiet zones.
/// </summary>
internal static class Code128Barcode
{
    // Bar and space widths of the values 0-106 (106 is the stop).
    private static readonly string[] Patterns = (
        "212222 222122 222221 121223 121322 131222 122213 122312 132212 221213 221312 231212 112232 122132 122231 113222 " +
        "123122 123221 223211 221132 221231 213212 223112 312131 311222 321122 321221 312212 322112 322211 212123 212321 " +
        "232121 111323 131123 131321 112313 132113 132311 211313 231113 231311 112133 112331 132131 113123 113321 133121 " +
        "313121 211331 231131 213113 213311 213131 311123 311321 331121 312113 312311 332111 314111 221411 431111 111224 " +
        "111422 121124 121421 141122 141221 112214 112412 122114 122411 142112 142211 241211 221114 413111 241112 134111 " +
        "111242 121142 121241 114212 124112 124211 411212 421112 421211 212141 214121 412121 111143 111341 131141 114113 " +
        "114311 411113 411311 113141 114131 311141 411131 211412 211214 211232 2331112").Split(' ');

    public static IReadOnlyList<BarcodeBar> EncodeAuto(string text)
    {
        if (text.Length == 0 || text.Any(c => c > 127)) throw new InvalidOperationException("invalid_product_barcode");
        var values = new List<int>();
        var set = ' ';
        void Switch(char to)
        {
            values.Add(set == ' ' ? to switch { 'A' => 103, 'B' => 104, _ => 105 } : to switch { 'A' => 101, 'B' => 100, _ => 99 });
            set = to;
        }
        for (var i = 0; i < text.Length;)
        {
            var digits = text.Skip(i).TakeWhile(char.IsAsciiDigit).Count();
            if (set == 'C' && digits >= 2)
            {
                values.Add((text[i] - '0') * 10 + text[i + 1] - '0');
                i += 2;
                continue;
            }
            if (set != 'C' && digits >= (i == 0 || i + digits == text.Length ? 4 : 6))
            {
                // An odd run puts its first digit in the current set; at the start, its last one.
                if (digits % 2 == 1 && set != ' ') { values.Add(text[i] - 32); i++; }
                Switch('C');
                continue;
            }
            var wanted = text[i] < 32 ? 'A' : text[i] >= 96 ? 'B' : set is 'A' or 'B' ? set : 'B';
            if (wanted != set) Switch(wanted);
            values.Add(text[i] < 32 ? text[i] + 64 : text[i] - 32);
            i++;
        }
        values.Add(values.Select((v, k) => v * Math.Max(k, 1)).Sum() % 103);
        values.Add(106);
        var modules = new StringBuilder();
        foreach (var pattern in values.Select(v => Patterns[v]))
            for (var k = 0; k < pattern.Length; k++) modules.Append(k % 2 == 0 ? '1' : '0', pattern[k] - '0');
        return Ean13Barcode.Bars(modules.ToString(), 0);
    }
}
