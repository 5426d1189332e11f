/*
 * Shared vocabulary and helpers for the rental service: string codes for unit, contract and bill
 * states, their display names, contract terms text, the permission check, string trimming and the
 * period calendar. Add and Days are the date arithmetic behind Schedule, Create, Renew and End:
 * Add moves by whole periods and Days counts inclusive days. Message builds the reminder or expiry
 * text sent to a tenant.
 */
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Pricing;
using Seldazo.Core.Security;
using static Seldazo.Core.Localization.L;

namespace Seldazo.Core.Services;

/// <summary>
/// نظام إيجار الوحدات (شقق / محلات / مكاتب / أراضي / معدات) — منفصل عن المبيعات.
/// العقد بيولد مستحقات دورية، المستحقات بتتفوتر وتتحصل، والعقد بيحجز الوحدة
/// من غير ما يكرر الفاتورة. كل فاتورة بتطلع من مسار المبيع الرسمي
/// (<see cref="SalesService.CreateInvoice"/>) فالمخزون والمحاسبة والطباعة كلهم زي بعض.
/// </summary>
public static partial class RentalService
{
    public const string Available = "available", Reserved = "reserved", Rented = "rented",
        Maintenance = "maintenance", Inactive = "inactive";
    /// <summary>
    /// Cancelled and BillCancelled hold the same string, so either one matches cancelled bills.
    /// </summary>
    public const string Active = "active", Ended = "ended", Cancelled = "cancelled";
    public const string BillDue = "due", BillInvoiced = "invoiced", BillCancelled = "cancelled";

    public static readonly string[] Kinds =
        ["room", "apartment", "shop", "office", "warehouse", "villa", "hall", "land", "equipment", "car", "other"];
    public static readonly string[] Periods = ["day", "week", "month", "quarter", "half", "year"];
    public static readonly string[] UnitStatuses = { Available, Reserved, Rented, Maintenance, Inactive };
    /// <summary>
    /// Maintenance here is a bill kind whose code equals the unit status string.
    /// </summary>
    public static readonly string[] BillKinds = ["rent", "extra", "damage", Maintenance, "utility"];
    public static readonly string[] Priorities = ["low", "normal", "high", "urgent"];
    public static readonly string[] MaintStatuses = ["open", "progress", "done", "cancelled"];

    public static string KindName(string k) => k switch
    {
        "room" => T("غرفة"), "apartment" => T("شقة"), "shop" => T("محل"), "office" => T("مكتب"), "warehouse" => T("مخزن"),
        "villa" => T("فيلا"), "hall" => T("قاعة"), "land" => T("أرض"), "equipment" => T("معدة"), "car" => T("سيارة"),
        _ => T("أخرى") };

    /// <summary>
    /// Unknown period codes read as monthly, matching Add's default.
    /// </summary>
    public static string PeriodName(string p) => p switch
    {
        "day" => T("يومي"), "week" => T("أسبوعي"), "quarter" => T("ربع سنوي"), "half" => T("نصف سنوي"),
        "year" => T("سنوي"), _ => T("شهري") };

    public static string PeriodPer(string p) => p switch
    {
        "day" => T("اليوم"), "week" => T("الأسبوع"), "quarter" => T("3 شهور"), "half" => T("6 شهور"),
        "year" => T("السنة"), _ => T("الشهر") };

    public static string UnitStatusName(string s) => s switch
    {
        Available => T("فاضية"), Reserved => T("محجوزة"), Rented => T("مؤجرة"), Maintenance => T("تحت الصيانة"), _ => T("موقوفة") };

    public static string ContractStatusName(string s) => s switch
    {
        Active => T("ساري"), Ended => T("منتهي"), _ => T("ملغي") };

    public static string BillKindName(string k) => k switch
    {
        "rent" => T("إيجار"), "damage" => T("تلفيات"), Maintenance => T("صيانة على المستأجر"),
        "utility" => T("كهرباء / مياه / خدمات"), _ => T("رسوم إضافية") };

    public static string PriorityName(string p) => p switch
    {
        "low" => T("عادية"), "high" => T("مهمة"), "urgent" => T("عاجلة"), _ => T("متوسطة") };

    public static string MaintStatusName(string s) => s switch
    {
        "progress" => T("جاري التنفيذ"), "done" => T("اتعمل"), "cancelled" => T("اتلغى"), _ => T("جديد") };

    public const string MaintCostCategory = "صيانة الوحدات";

    /// <summary>الشروط اللي بتطبع في عقد الإيجار — اللي المالك متفق عليها.</summary>
    public static string DefaultTerms => T(
        "يلتزم المستأجر بسداد الإيجار في ميعاده، والمحافظة على الوحدة وتسليمها بالحالة اللي استلمها بيها.\n" +
        "التأمين بيترد عند انتهاء العقد بعد خصم أي تلفيات أو مستحقات.\n" +
        "ممنوع التأجير من الباطن أو تغيير النشاط من غير موافقة كتابية.");

    /// <summary>
    /// Custom terms from settings are used unless blank.
    /// </summary>
    public static string Terms => string.IsNullOrWhiteSpace(AppSettings.RentTerms) ? DefaultTerms : AppSettings.RentTerms;

    private static void Require()
    {
        if (!Session.Can(Perm.RentalsManage)) throw new InvalidOperationException(T("ليس لديك صلاحية هذه العملية"));
    }

    private static string? Clean(string? v, int max)
    {
        v = (v ?? "").Trim();
        // Trims, returns null for blank input and truncates to max characters; " abcd " with max 3
        // gives abc.
        return v == "" ? null : (v.Length <= max ? v : v[..max]);
    }

    // ---------- التقويم الإيجاري ----------

    /// <summary>التاريخ بعد <paramref name="n"/> فترات من <paramref name="date"/> — الشهر/السنة بـ AddMonths من غير Drift.</summary>
    public static DateTime Add(DateTime date, string period, int n = 1) => period switch
    {
        "day" => date.Date.AddDays(n), "week" => date.Date.AddDays(7 * n), "quarter" => date.Date.AddMonths(3 * n),
        "half" => date.Date.AddMonths(6 * n), "year" => date.Date.AddMonths(12 * n),
        _ => date.Date.AddMonths(n) };

    /// <summary>
    /// Inclusive count: the same day gives 1, and the 1st to the 7th gives 7.
    /// </summary>
    public static int Days(DateTime from, DateTime to) => (to.Date - from.Date).Days + 1;

    /// <summary>نص رسالة للمستأجر: تذكير بالمطلوب منه، أو تنبيه بقرب انتهاء العقد.</summary>
    public static string Message(RentContractRow r, bool expiry = false)
    {
        string body;
        if (expiry)
            body = F("أهلاً {0}، عقد إيجار {1} بينتهي يوم {2:yyyy/MM/dd}. تحب نجدده؟", r.CustomerName, r.UnitName, r.Contract.EndDate);
        else
        {
            decimal open;
            // Open counts this contract's due bills up to today; the customer's balance, floored
            // at zero, is added to it for the amount asked.
            using (var db = Db.Create())
                open = db.RentBills.AsNoTracking()
                    .Where(b => b.ContractId == r.Contract.Id && b.Status == BillDue && b.DueDate <= DateTime.Today).ToList()
                    .Sum(b => b.Amount);
            var bal = Math.Max(0m, CustomerService.GetBalance(r.Contract.CustomerId));
            body = F("أهلاً {0}، تذكير بإيجار {1} — المطلوب {2:N2} {3}.", r.CustomerName, r.UnitName, open + bal, AppSettings.Currency);
        }
        // The shop name from settings signs every message.
        return body + "\n" + AppSettings.ShopName;
    }
}
