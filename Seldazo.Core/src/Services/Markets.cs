using Seldazo.Core.Localization;

namespace Seldazo.Core.Services;

// The market catalogue: each market's currency and its standard tax rate. It is a STARTING
// point — the accountant can change any figure afterwards, because tax law changes. The rates
// are noted as "the standard rate" so nobody mistakes them for a law.
// Each rate is tied to the market it belongs to.
//
// The name, currency and note are localization KEYS — Market.Name, Market.Currency and
// Market.TaxNote resolve them through L.T, so the app reads them in the language it's set to.
public sealed record Market(
    string Code,
    string NameKey,
    string CurrencyKey,
    decimal TaxRate,
    string TaxNoteKey)
{
    // The live values. What's pinned by Code stays the code; these read as text.
    public string Name     => L.T(NameKey);
    /// <summary>
    /// Resolved on every read, so switching the app language changes the text without rebuilding
    /// the catalogue; for the custom market the key is empty.
    /// </summary>
    public string Currency => L.T(CurrencyKey);
    public string TaxNote  => L.T(TaxNoteKey);

    // "Other" carries no currency of its own — the figures are entered by hand.
    public override string ToString() => Code == Markets.CustomCode ? Name : $"{Name} ({Currency})";
}

public static class Markets
{
    // The custom code stays English — it's the pin, not text.
    public const string CustomCode = "OTHER";

    // A note shared by every market with no fixed rate behind it.
    private const string ManualTax = "اضبط نسبة الضريبة يدوياً حسب قوانين بلدك";
    /// <summary>
    /// Unlike ManualTax, this note goes with markets that do carry a nonzero default rate, telling
    /// the operator it can still be overridden per item or section.
    /// </summary>
    private const string CheckTax  = "النسبة العامة للضريبة — تقدر تغيّرها لأي صنف أو قسم";

    /// <summary>
    /// An unknown or stale code never throws: it falls back to the first entry, Egypt, so a
    /// settings value that names no market still yields a usable currency and rate.
    /// </summary>
    public static Market Get(string code) => All.FirstOrDefault(m => m.Code == code) ?? All[0];

    /// <summary>
    /// Read afresh each time, so a change to AppSettings.Market takes effect on the next access
    /// with nothing cached here.
    /// </summary>
    public static Market Current => Get(AppSettings.Market);

    // The currencies on offer: every market's own, plus any the operator has added. ONE list,
    // whichever page is asking — a market's currency is entered once, here, not on every screen.
    public static System.Collections.Generic.List<string> CurrencyOptions() =>
        All.Where(m => m.CurrencyKey != "")
           .Select(m => m.Currency)
           .Concat(AppSettings.CustomCurrencies)
           .Distinct(System.StringComparer.OrdinalIgnoreCase)
           .ToList();

    // Any flavour's spelling → the market's currency KEY. Settings merges both languages'
    // spellings into one list, and pickers compare against a fresh category's list; matching in
    // English kept an Arabic-in-Catalog row showing no currency symbol.
    public static string NormalizeCurrency(string value) => All
        .FirstOrDefault(m => m.CurrencyKey != "" && (m.CurrencyKey == value
            || string.Equals(m.Currency, value, System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(Localization.L.English(m.CurrencyKey), value, System.StringComparison.OrdinalIgnoreCase)))
        ?.CurrencyKey ?? value;

    /// <summary>
    /// Both sides go through the key, so a value spelled in either language counts as known; the
    /// custom market's empty key is excluded, so an empty string is never a known currency.
    /// </summary>
    public static bool IsKnownCurrency(string value) =>
        All.Any(m => m.CurrencyKey != "" && m.CurrencyKey == NormalizeCurrency(value));

    /// <summary>
    /// Order matters: the first entry is the fallback for Get, and it also fixes the order of
    /// CurrencyOptions. Codes must stay unique, since Get takes the first match.
    /// </summary>
    public static IReadOnlyList<Market> All { get; } = new List<Market>
    {
        new("EG",  "مصر",                "ج.م",     14m, "ضريبة القيمة المضافة 14% — الأدوية والسلع المعفاة بتتظبط نسبتها صفر من القسم أو الصنف"),
        new("SA",  "السعودية",            "ر.س",     15m, "ضريبة القيمة المضافة 15%"),
        new("UAE", "الإمارات",             "د.إ",     5m,  "ضريبة القيمة المضافة 5%"),
        new("KW",  "الكويت",              "د.ك",     0m,  ManualTax),
        new("QA",  "قطر",                 "ر.ق",     0m,  ManualTax),
        new("BH",  "البحرين",             "د.ب",     10m, CheckTax),
        new("OM",  "عُمان",              "ر.ع",     5m,  CheckTax),
        new("JO",  "الأردن",              "د.أ",     16m, CheckTax),
        new("IQ",  "العراق",              "د.ع",     0m,  ManualTax),
        new("LB",  "لبنان",              "ل.ل",     11m, CheckTax),
        new("SY",  "سوريا",               "ل.س",     0m,  ManualTax),
        // Palestine trades in the shekel (شيكل), with a 16% standard rate.
        new("PS",  "فلسطين",              "شيكل",    16m, CheckTax),
        new("YE",  "اليمن",               "ر.ي",     0m,  ManualTax),
        new("SD",  "السودان",             "ج.س",     0m,  ManualTax),
        new("LY",  "ليبيا",               "د.ل",     0m,  ManualTax),
        new("TN",  "تونس",                "د.ت",     19m, CheckTax),
        new("DZ",  "الجزائر",             "د.ج",     19m, CheckTax),
        new("MA",  "المغرب",              "د.م",     20m, CheckTax),
        new("MR",  "موريتانيا",           "أوقية",   0m,  ManualTax),
        // International — USD/EUR without setting a local tax rate as the default.
        new("US",  "دولي — دولار أمريكي",       "دولار", 0m, ManualTax),
        new("EU",  "أوروبا — يورو",              "يورو",  0m, ManualTax),
        // Any other country (non-listed): no currency, no tax rate baked in — fill both below.
        new(CustomCode, "دولة أخرى — عملة أخرى", "", 0m, ManualTax),
    };
}
