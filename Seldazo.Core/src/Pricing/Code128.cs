using Seldazo.Core.Localization;

namespace Seldazo.Core.Pricing;

/// <summary>
/// باركود Code128: بيحوّل النص لعروض الخطوط والمسافات (بالوحدة الصغرى).
/// الحروف بمجموعة B، وسلاسل الأرقام الطويلة بمجموعة C (رقمين في الرمز).
/// </summary>
public static class Code128
{
    private const int StartB = 104, StartC = 105, ToB = 100, ToC = 99;

    /// <summary>Bar/space widths of symbols 0–105: six modules each, bar first.</summary>
    private static readonly string[] Patterns =
    {
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232",
    };

    /// <summary>The stop symbol with its closing bar (seven elements).</summary>
    private const string Stop = "2331112";

    /// <summary>
    /// Module widths for the whole symbol: start, data, checksum and stop. Even indexes are bars,
    /// so the list starts and ends with a bar. Throws for characters outside printable ASCII.
    /// </summary>
    public static IReadOnlyList<int> Encode(string text)
    {
        var codes = new List<int>();
        int i = 0;
        // Set C pays off for four or more digits; a text that is only an even digit pair also
        // starts in C.
        int lead = DigitRun(text, 0);
        bool inC = lead >= 4 || lead == text.Length && lead >= 2 && lead % 2 == 0;
        codes.Add(inC ? StartC : StartB);
        while (i < text.Length)
        {
            if (inC)
            {
                if (DigitRun(text, i) >= 2)
                {
                    codes.Add((text[i] - '0') * 10 + (text[i + 1] - '0'));
                    i += 2;
                }
                else { codes.Add(ToB); inC = false; }
                continue;
            }
            int run = DigitRun(text, i);
            if (run >= 4)
            {
                // An odd run leaves its first digit in B so C gets an even count.
                if (run % 2 == 1) { codes.Add(text[i] - 32); i++; }
                codes.Add(ToC); inC = true;
                continue;
            }
            char c = text[i];
            if (c < 32 || c > 127)
                throw new ArgumentException(L.F("الحرف «{0}» مينفعش يتكتب في باركود Code128", c), nameof(text));
            codes.Add(c - 32);
            i++;
        }

        // Checksum: the start value plus each symbol times its position, modulo 103.
        int sum = codes[0];
        for (int k = 1; k < codes.Count; k++) sum += codes[k] * k;
        codes.Add(sum % 103);

        var widths = new List<int>(codes.Count * 6 + 7);
        foreach (var code in codes)
            widths.AddRange(Patterns[code].Select(ch => ch - '0'));
        widths.AddRange(Stop.Select(ch => ch - '0'));
        return widths;
    }

    /// <summary>How many ASCII digits follow from position <paramref name="from"/>.</summary>
    private static int DigitRun(string text, int from)
    {
        int n = 0;
        while (from + n < text.Length && text[from + n] is >= '0' and <= '9') n++;
        return n;
    }
}
