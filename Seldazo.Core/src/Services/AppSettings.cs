using System.Globalization;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;

namespace Seldazo.Core.Services;

/// <summary>
/// Shop settings — a simple key/value layer over the Settings table.
/// Everything the owner customises lives here: shop info, currency, receipt
/// wording, tax and accent colour.
/// </summary>
public static class AppSettings
{
    /// <summary>
    /// Every getter reads only this in-memory copy, so values stay at their defaults until Load has
    /// run; Load replaces the whole dictionary rather than merging into it.
    /// </summary>
    private static Dictionary<string, string> _cache = new();

    public static void Load()
    {
        using var db = Db.Create();
        // Keys come straight from the table, so a duplicate key in Settings would make
        // ToDictionary throw and Load would fail.
        _cache = db.Settings.ToDictionary(s => s.Key, s => s.Value);
    }

    /// <summary>
    /// A stored null counts as missing and returns the default, but a stored empty string is
    /// returned as it is.
    /// </summary>
    public static string Get(string key, string defaultValue = "")
        => _cache.TryGetValue(key, out var v) && v is not null ? v : defaultValue;

    public static void Set(string key, string value)
    {
        using var db = Db.Create();
        var setting = db.Settings.Find(key);
        if (setting is null)
            db.Settings.Add(new Setting { Key = key, Value = value });
        else
            setting.Value = value;
        // The row is saved before the cache is updated, so if SaveChanges throws the cache keeps
        // its old value.
        db.SaveChanges();
        _cache[key] = value;
    }

    /// <summary>Save within an existing DbContext (when you're batching).</summary>
    public static void SetIn(AppDbContext db, string key, string value)
    {
        // Find also sees entities already tracked by this context, so two SetIn calls for the same
        // key in one batch update a single row.
        var setting = db.Settings.Find(key);
        if (setting is null)
            db.Settings.Add(new Setting { Key = key, Value = value });
        else
            setting.Value = value;
        // The cache changes at once even though nothing is saved here; if the caller never calls
        // SaveChanges, the cache and the database disagree until the next Load.
        _cache[key] = value;
    }

    /// <summary>
    /// Parsing uses the invariant culture, so "14.5" reads the same under any UI language; text
    /// that does not parse falls back to def.
    /// </summary>
    public static decimal GetDecimal(string key, decimal def)
        => decimal.TryParse(Get(key), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : def;

    public static void SetDecimal(string key, decimal value) => Set(key, value.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// bool.TryParse only accepts "True"/"False" in any letter case, which matches what SetBool
    /// writes through bool.ToString().
    /// </summary>
    public static bool GetBool(string key, bool def = false)
        => bool.TryParse(Get(key), out var b) ? b : def;

    /// <summary>
    /// int.TryParse uses the current culture here, unlike GetDecimal, so a value that cannot be
    /// read gives def.
    /// </summary>
    public static int GetInt(string key, int def)
        => int.TryParse(Get(key), out var i) ? i : def;

    private static void SetBool(string key, bool value) => Set(key, value.ToString());

    // ---- strongly-typed accessors ----
    public static string ShopName
    {
        get => Get("ShopName", Localization.L.T("المحل"));
        set => Set("ShopName", value);
    }
    public static string ShopPhone { get => Get("ShopPhone"); set => Set("ShopPhone", value); }
    public static string ShopAddress { get => Get("ShopAddress"); set => Set("ShopAddress", value); }
    public static string TaxNumber { get => Get("TaxNumber"); set => Set("TaxNumber", value); }
    public static string CommercialRegister { get => Get("CommercialRegister"); set => Set("CommercialRegister", value); }
    /// <summary>Country tag (EG/SA/AE) — seeds the default currency.</summary>
    public static string Market { get => Get("Market", "EG"); set => Set("Market", value); }
    /// <summary>Resolved for the current UI language right away.</summary>
    public static string Currency
    {
        // The stored value, or the market's default key if there is none, goes through the
        // translator so the display name follows the current UI language.
        get => Localization.L.T(Get("Currency", Markets.Get(Market).CurrencyKey));
        // The value is trimmed and normalised before it is stored; a null value would throw on
        // Trim.
        set => Set("Currency", Markets.NormalizeCurrency(value.Trim()));
    }
    /// <summary>The raw stored value (may be a currency key).</summary>
    public static string CurrencyKey => Get("Currency", Markets.Get(Market).CurrencyKey);

    /// <summary>User-added currencies (pipe separated) for the dropdowns.</summary>
    public static List<string> CustomCurrencies
    {
        // Empty and blank entries are dropped on read, so "USD||EUR " gives two items.
        get => Get("CustomCurrencies").Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        // Entries are trimmed, and blanks and exact duplicates (case-sensitive) are removed before
        // joining with '|'.
        set => Set("CustomCurrencies", string.Join('|', value.Select(v => v.Trim()).Where(v => v != "").Distinct()));
    }
    /// <summary>Interface language: "ar" or "en".</summary>
    public static string Language { get => Get("Language", "ar"); set => Set("Language", value == "en" ? "en" : "ar"); }
    public static string ReceiptFooter { get => Get("ReceiptFooter", Localization.L.T("شكراً لزيارتكم")); set => Set("ReceiptFooter", value); }
    /// <summary>Accent colour as "#RRGGBB". Empty = default.</summary>
    public static string AppColor { get => Get("AppColor"); set => Set("AppColor", value); }
    /// <summary>Accent text colour as "#RRGGBB". Empty = auto.</summary>
    public static string AppInk { get => Get("AppInk"); set => Set("AppInk", value); }

    public static BusinessType BusinessType
    {
        // A missing or unknown name gives Retail, and every feature default in Features then
        // follows Retail.
        get => Enum.TryParse<BusinessType>(Get("BusinessType"), out var t) ? t : BusinessType.Retail;
        set => Set("BusinessType", value.ToString());
    }

    // tax
    public static decimal TaxRate { get => GetDecimal("TaxRate", 14m); set => SetDecimal("TaxRate", value); }
    /// <summary>
    /// Turning this off keeps TaxRate as it is; only EffectiveTaxRate drops to 0.
    /// </summary>
    public static bool TaxEnabled { get => GetBool("TaxEnabled", true); set => SetBool("TaxEnabled", value); }
    /// <summary>اللي بيتحسب فعلاً — صفر لو الضريبة مقفولة.</summary>
    public static decimal EffectiveTaxRate => TaxEnabled ? TaxRate : 0m;
    /// <summary>Egyptian retail prices usually already include tax.</summary>
    public static bool PricesIncludeTax { get => GetBool("PricesIncludeTax", true); set => SetBool("PricesIncludeTax", value); }
    /// <summary>Suppliers typically quote purchase prices WITHOUT tax.</summary>
    public static bool PurchasePricesIncludeTax { get => GetBool("PurchasePricesIncludeTax", false); set => SetBool("PurchasePricesIncludeTax", value); }

    // policies
    public static bool AllowCreditSales { get => GetBool("AllowCreditSales", true); set => SetBool("AllowCreditSales", value); }
    public static bool BlockNegativeStock { get => GetBool("BlockNegativeStock", false); set => SetBool("BlockNegativeStock", value); }
    /// <summary>تنع بيع منتج بسعر أقل من تكلفته (حماية ربح).</summary>
    public static bool BlockBelowCost { get => GetBool("BlockBelowCost", true); set => SetBool("BlockBelowCost", value); }
    /// <summary>
    /// The value is not clamped, so any decimal, including a negative one, is stored as given.
    /// </summary>
    public static decimal ServicePercent { get => GetDecimal("ServicePercent", 0m); set => SetDecimal("ServicePercent", value); }
    /// <summary>true = service on every bill; false = only when the cashier asks.</summary>
    public static bool ServiceOnAll { get => GetBool("ServiceOnAll", false); set => SetBool("ServiceOnAll", value); }
    /// <summary>رسم توصيل ثابت يضاف على الفاتورة (للمحلات اللي فيها توصيل).</summary>
    public static decimal DeliveryFee { get => GetDecimal("DeliveryFee", 0m); set => SetDecimal("DeliveryFee", value); }

    /// <summary>اختصارات الديليفري السريعة على شاشة الكاشير (أرقام مفصولة بفواصل، زي "30,50,75").</summary>
    public static string DeliveryFees
    {
        get => Get("DeliveryFees", "");
        set => Set("DeliveryFees", value);
    }

    /// <summary>
    /// Splits on Latin and Arabic commas, spaces and semicolons; anything that does not parse is
    /// dropped, duplicates are removed and at most 12 are kept. For example, "30,50,abc,30" gives
    /// [30, 50].
    /// </summary>
    public static List<decimal> DeliveryFeeOptions =>
        DeliveryFees.Split(new[] { ',', '،', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => decimal.TryParse(x.Trim(), NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : -1m)
            .Where(v => v >= 0m)
            .Distinct()
            .Take(12)
            .ToList();

    // POS items / printing
    public static bool PosSound { get => GetBool("PosSound", true); set => SetBool("PosSound", value); }
    /// <summary>Which Windows printer gets the kitchen/bar tickets.</summary>
    public static string KitchenPrinter { get => Get("KitchenPrinter"); set => Set("KitchenPrinter", value); }
    /// <summary>Print kitchen slips on a new order.</summary>
    public static bool AutoKitchenPrint { get => GetBool("AutoKitchenPrint", true); set => SetBool("AutoKitchenPrint", value); }
    /// <summary>true = print every item; false = only changes since the last send.</summary>
    public static bool KitchenAllItems { get => GetBool("KitchenAllItems", false); set => SetBool("KitchenAllItems", value); }

    // pharmacy
    /// <summary>النافذة المعروضة عند "إنتهاء قريب" (يوم).</summary>
    public static int ExpiryAlertDays { get => GetInt("ExpiryAlertDays", 90); set => Set("ExpiryAlertDays", Math.Clamp(value, 1, 730).ToString()); }
    /// <summary>منع إدخال كميات في أصناف منتهية الصلاحية عند الشراء.</summary>
    public static bool BlockExpired { get => GetBool("BlockExpired", true); set => SetBool("BlockExpired", value); }

    /// <summary>بادئة/ات باركود الميزان للموزون، مفصولة بفاصلة (مثلاً "2" أو "1111,52").</summary>
    public static string ScaleBarcodePrefixes { get => Get("ScaleBarcodePrefixes", "2"); set => Set("ScaleBarcodePrefixes", value); }

    /// <summary>طول الكود جوه الباركود.</summary>
    public static int ScaleBarcodeCodeLength { get => GetInt("ScaleBarcodeCodeLength", 5); set => Set("ScaleBarcodeCodeLength", Math.Clamp(value, 1, 8).ToString()); }

    /// <summary>طول الرقم (وزن/سعر) في الباركود.</summary>
    public static int ScaleBarcodeValueLength { get => GetInt("ScaleBarcodeValueLength", 5); set => Set("ScaleBarcodeValueLength", Math.Clamp(value, 1, 8).ToString()); }

    /// <summary>هل الرقم سعر (وإلا وزن بالغرام افتراضياً)؟</summary>
    public static bool ScaleBarcodeIsPrice { get => GetBool("ScaleBarcodeIsPrice", false); set => SetBool("ScaleBarcodeIsPrice", value); }

    /// <summary>يقسم الرقم على ده (مثلاً 1000 لتحويل الجرام لكيلو).</summary>
    public static decimal ScaleBarcodeDivisor { get => GetDecimal("ScaleBarcodeDivisor", 1000m); set => SetDecimal("ScaleBarcodeDivisor", value); }

    /// <summary>Auto-print the receipt right after a sale is saved — no dialog.</summary>
    public static bool PrintAfterSave { get => GetBool("PrintAfterSave", true); set => SetBool("PrintAfterSave", value); }

    /// <summary>طباعة لوجو المحل في الإيصال الحراري.</summary>
    public static bool ReceiptLogo { get => GetBool("ReceiptLogo", false); set => SetBool("ReceiptLogo", value); }

    /// <summary>لوجو المحل — ثابت باسم واحد في مجلد logo علشان ميتكررش ولا يبطّأ النظام.</summary>
    public static string LogoPath =>
        Path.Combine(AttachmentService.Folder, "logo", "shop-logo.png");

    /// <summary>Keep this machine logged in and skip the sign-in screen on start.</summary>
    public static bool StayLoggedIn { get => GetBool("StayLoggedIn", false); set { SetBool("StayLoggedIn", value); if (!value) ClearAutoLogin(); } }
    /// <summary>
    /// 0 means no remembered user, which is what ClearAutoLogin writes.
    /// </summary>
    public static int AutoLoginUser => GetInt("AutoLoginUser", 0);
    public static string AutoLoginMachine => Get("AutoLoginMachine");
    public static void RememberAutoLogin(int userId)
    {
        Set("AutoLoginUser", userId.ToString());
        // The machine name is stored so a caller can check that a remembered login belongs to this
        // computer.
        Set("AutoLoginMachine", Environment.MachineName);
    }
    public static void ClearAutoLogin()
    {
        Set("AutoLoginUser", "0");
        Set("AutoLoginMachine", "");
    }

    // printing
    /// <summary>Print straight to the thermal printer, no preview.</summary>
    public static bool PrintDirect { get => GetBool("PrintDirect", false); set => SetBool("PrintDirect", value); }
    public static string ReceiptPaper { get => Get("ReceiptPaper", "80mm"); set => Set("ReceiptPaper", value); }

    // weighing scale
    public static bool ScaleEnabled { get => GetBool("ScaleEnabled", false); set => SetBool("ScaleEnabled", value); }
    public static string ScalePort { get => Get("ScalePort", "COM1"); set => Set("ScalePort", value); }
    /// <summary>
    /// The value is not checked; any int is stored.
    /// </summary>
    public static int ScaleBaud { get => GetInt("ScaleBaud", 9600); set => Set("ScaleBaud", value.ToString()); }

    // الشراء بالأقساط «تقسيط» — الافتراضي: مفعّل برّه مصر، مقفول في مصر
    public static bool TamaraEnabled { get => GetBool("TamaraEnabled", Market != "EG"); set => SetBool("TamaraEnabled", value); }
    /// <summary>
    /// The default follows Market when the value is read, so changing Market flips these until a
    /// value is saved.
    /// </summary>
    public static bool TabbyEnabled { get => GetBool("TabbyEnabled", Market != "EG"); set => SetBool("TabbyEnabled", value); }

    // labels
    /// <summary>Sticker size preset — "50x25" or "80x50".</summary>
    public static string LabelSize { get => Get("LabelSize", "50x25"); set => Set("LabelSize", value); }
    /// <summary>Label width in mm.</summary>
    public static decimal LabelWidthMm { get => GetDecimal("LabelWidthMm", 50m); set => SetDecimal("LabelWidthMm", value); }
    public static decimal LabelHeightMm { get => GetDecimal("LabelHeightMm", 25m); set => SetDecimal("LabelHeightMm", value); }
    public static bool LabelShowShop { get => GetBool("LabelShowShop", true); set => SetBool("LabelShowShop", value); }
    public static bool LabelShowPrice { get => GetBool("LabelShowPrice", true); set => SetBool("LabelShowPrice", value); }

    /// <summary>"windows" = system printer driver, "zpl" = raw ZPL to the label printer.</summary>
    public static string LabelMode { get => Get("LabelMode", "windows"); set => Set("LabelMode", value == "zpl" ? "zpl" : "windows"); }
    public static string LabelPrinter { get => Get("LabelPrinter"); set => Set("LabelPrinter", value); }
    /// <summary>دقة طابعة الملصقات: 203 افتراضي، أو 300 أو 600.</summary>
    public static int LabelDpi { get => GetInt("LabelDpi", 203); set => Set("LabelDpi", value == 600 ? "600" : value == 300 ? "300" : "203"); }

    // صيانة: أيام الضمان + الشروط اللي بتطبع على ورقة الإستلام (فاضية = الكلام الافتراضي)
    public static int RepairWarrantyDays { get => GetInt("RepairWarrantyDays", 30); set => Set("RepairWarrantyDays", value.ToString()); }
    public static string RepairTerms { get => Get("RepairTerms"); set => Set("RepairTerms", value); }
    public static bool BookingMedical { get => GetBool("BookingMedical", true); set => SetBool("BookingMedical", value); }

    // حجز الميعاد: شروط الروشتة اللي بتطبع تحت ورقة الصرف للعيادة
    public static string BookingRxFooter { get => Get("BookingRxFooter"); set => Set("BookingRxFooter", value); }

    // تأجير: الشروط اللي بتطبع تحت عقد الأجرة (فاضية = الكلام الافتراضي)
    public static string RentTerms { get => Get("RentTerms"); set => Set("RentTerms", value); }

    // backup
    public static bool AutoBackupOnExit { get => GetBool("AutoBackupOnExit", true); set => SetBool("AutoBackupOnExit", value); }
    public static bool AutoBackupDaily { get => GetBool("AutoBackupDaily", true); set => SetBool("AutoBackupDaily", value); }
    public static int BackupKeep { get => GetInt("BackupKeep", 30); set => Set("BackupKeep", value.ToString()); }

    /// <summary>Extra folder copies get (e.g. a OneDrive/Google Drive folder).</summary>
    public static string BackupFolder { get => Get("BackupFolder"); set => Set("BackupFolder", value); }
    public static DateTime? LastBackupAt
    {
        // The value is written in round-trip "O" format and read back with the invariant culture;
        // empty or unreadable text gives null.
        get => DateTime.TryParse(Get("LastBackupAt"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
        // Setting null passes null through to Set, which stores a null value; Get then treats it
        // as missing.
        set => Set("LastBackupAt", value?.ToString("O", CultureInfo.InvariantCulture)!);
    }
}
