using System.Globalization;
using static Seldazo.Core.Localization.L;

namespace Seldazo.Core.Localization;

/// <summary>
/// الترجمة. الأصل في الكود عربي، والإنجليزية عبر قاموس يُبنى من الترجمات المخزّنة.
/// </summary>
public static class L
{
    /// <summary>
    /// Strings without a translation are collected here under a lock, since T can be called from
    /// several threads.
    /// </summary>
    private static readonly HashSet<string> _missing = new();
    public static string Language { get; private set; } = "ar";

    public static bool IsEnglish => Language == "en";
    public static bool IsArabic => !IsEnglish;

    /// <summary>النصوص التي لم تُترجَم — هذه قائمة عمل مقدّمة للمترجم.</summary>
    public static IReadOnlyCollection<string> Missing => _missing;

    /// <summary>
    /// ثقافة العرض: الإنجليزية الأمريكية للواجهة الإنجليزية، والعربية المصرية لغيرها.
    /// </summary>
    public static CultureInfo DisplayCulture =>
        IsEnglish ? CultureInfo.GetCultureInfo("en-US") : CultureInfo.GetCultureInfo("ar-EG");

    /// <summary>يضبط لغة الواجهة، وأي قيمة غير "en" تعني العربية.</summary>
    public static void SetLanguage(string language)
    {
        // Any value other than "en", null included, selects Arabic.
        Language = language == "en" ? "en" : "ar";
        // The dictionary is loaded only the first time English is chosen and is then reused.
        if (IsEnglish) _en ??= LoadEnglish();
    }

    /// <summary>
    /// ترجمة نص عربي ثابت. استدعِها فقط مع نصوص ثابتة نعرفها هنا —
    /// الأرقام والمبالغ تُمرَّر بعد التهيئة، لا قبلها.
    /// </summary>
    public static string T(string arabic)
    {
        // T depends on SetLanguage having loaded the dictionary whenever the language is English.
        if (!IsEnglish || string.IsNullOrEmpty(arabic)) return arabic;
        // A text that has no entry is returned in Arabic unchanged.
        if (_en!.TryGetValue(arabic, out var en)) return en;
        // لا نتركها صامتة — نجمعها لكي تُترجم بالتدريج
        if (arabic.Any(c => c >= '\u0600' && c <= '\u06FF'))
            lock (_missing) _missing.Add(arabic);
        return arabic;
    }

    /// <summary>
    /// ترجمة قالب نص عربي فيه علامات الترتيب، ثم تهيئة الوسائط.
    /// </summary>
    public static string F(string arabicFormat, params object?[] args)
    {
        // If the translated template has placeholders that do not match the arguments, the Arabic
        // template is formatted instead.
        var fmt = T(arabicFormat);
        try { return string.Format(CultureInfo.CurrentCulture, fmt, args); }
        catch (FormatException) { return string.Format(CultureInfo.CurrentCulture, arabicFormat, args); }
    }

    internal static IReadOnlyDictionary<string, string> EnglishDictionary() =>
        _en ??= LoadEnglish();

    private static Dictionary<string, string>? _en;

    /// <summary>الترجمة الإنجليزية للنص العربي، إن وُجدت.</summary>
    public static string? English(string arabic)
        => EnglishDictionary().TryGetValue(arabic, out var en) ? en : null;

    private static Dictionary<string, string> LoadEnglish()
    {
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        using var stream = asm.GetManifestResourceStream("Seldazo.Core.Localization.en.json");
        // If the resource is absent, an empty dictionary is used, so every text stays Arabic and
        // nothing throws.
        if (stream == null) return new();
        return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
    }
}
