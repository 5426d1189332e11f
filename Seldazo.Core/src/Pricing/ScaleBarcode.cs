namespace Seldazo.Core.Pricing;

/// <summary>
/// فك باركودات الميزان.
/// الوزن أو الكمية لا تحتاج صنفاً مسجلاً بالباركود؛ المطلوب فقط:
///   بادئة الصنف + رمز الصنف + القيمة.
/// </summary>
public static class ScaleBarcode
{
    public sealed record Result(string ItemCode, decimal Value, bool IsPrice);

    public static Result? Parse(string code, string prefixes, int codeLength, int valueLength,
        decimal divisor, bool isPrice)
    {
        code = code.Trim();
        // Anything shorter than twelve characters or containing a non-digit is not read as a scale
        // code and yields null.
        if (code.Length < 12 || !code.All(char.IsDigit)) return null;

        // الأطول أولاً لكي لا تبتلع بادئة قصيرة بادئة أخرى
        var prefix = prefixes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .OrderByDescending(p => p.Length).FirstOrDefault(p => code.StartsWith(p));
        if (prefix == null) return null;
        if (prefix.Length + codeLength + valueLength > code.Length) return null;

        // Leading zeros are removed from the item code, and an all-zero code becomes "0" so the
        // result is never empty.
        var itemCode = code.Substring(prefix.Length, codeLength).TrimStart('0');
        var raw = code.Substring(prefix.Length + codeLength, valueLength);
        // Value 01250 with divisor 1000 gives 1.25; a divisor of zero or less yields null instead
        // of dividing.
        if (!decimal.TryParse(raw, out var value) || divisor <= 0) return null;

        return new Result(itemCode == "" ? "0" : itemCode,
            PricingEngine.Trim(value / divisor), isPrice);
    }
}
