using System.Globalization;
using System.Text;

namespace Seldazo.App.Infrastructure;

/// <summary>
/// قراءة الأرقام اللي بيكتبها المستخدم: أرقام عربية أو هندية أو إنجليزية، والفاصلة العشرية
/// العربية «٫»، وفواصل الآلاف — دايمًا بالثقافة الثابتة.
/// </summary>
public static class Num
{
    /// <summary>The number in the text, or 0 when it is empty or not a number.</summary>
    public static decimal Parse(string? text) => TryParse(text, out var d) ? d : 0m;

    /// <summary>
    /// Reads "1,250.5", "١٬٢٥٠٫٥" or "۱۲۵۰.۵" alike. Thousands separators (',' and '٬') are dropped
    /// before the invariant parse, so the dot is always the decimal point.
    /// </summary>
    public static bool TryParse(string? text, out decimal value)
    {
        value = 0m;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var s = Digits(text).Trim()
            .Replace('٫', '.')
            .Replace("٬", "").Replace(",", "");
        return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>Money for printed documents: two decimals with thousands separators.</summary>
    public static string Money(decimal value) => value.ToString("N2", CultureInfo.CurrentCulture);

    /// <summary>Arabic-Indic (٠-٩) and Persian (۰-۹) digits become ASCII; everything else is kept.</summary>
    public static string Digits(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var sb = new StringBuilder(text.Length);
        foreach (var c in text)
            sb.Append(c switch
            {
                >= '\u0660' and <= '\u0669' => (char)('0' + (c - '\u0660')),
                >= '\u06F0' and <= '\u06F9' => (char)('0' + (c - '\u06F0')),
                _ => c,
            });
        return sb.ToString();
    }
}
