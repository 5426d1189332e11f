/*
 * Builds business reports from the database: each report method reads invoices through EF Core
 * without change tracking, fills a DataTable whose column captions pass through L.T, and returns
 * it together with a list of summary figures. Definitions lists the reports that can be offered,
 * adding some only while their feature flag is on. Run maps a ReportKind to its builder, turns the
 * chosen dates into a half-open day range, and wraps the output in a ReportResult with title and
 * period text. Shared helpers hold the common rules: the sales reports take only active invoices,
 * and returns count with a negative sign.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Security;

namespace Seldazo.Core.Services;

/// <summary>محرك التقارير: كل تقرير يرجع جدول بيانات جاهز للعرض والطباعة و
/// التصدير مع ملخص بالأرقام الأساسية.</summary>
public static partial class ReportService
{
    /// <summary>قائمة التقارير المتاحة — بعضها يظهر فقط لو الميزة الخاصة به مفعّلة.</summary>
    public static IReadOnlyList<ReportDefinition> Definitions
    {
        // The list is rebuilt on every read, so current feature flags and translations apply each
        // time; insertion order is display order, and conditional entries keep their place between
        // the fixed groups.
        get
        {
            var list = new List<ReportDefinition>
            {
                new(ReportKind.DailySales, L.T("المبيعات اليومية"), Perm.ReportsSales, L.T("إجمالي المبيعات والمرتجعات لكل يوم في الفترة")),
                new(ReportKind.InvoicesDetail, L.T("تفصيلي الفواتير"), Perm.ReportsSales, L.T("كل الفواتير بالمبالغ وطرق الدفع")),
                new(ReportKind.SalesByProduct, L.T("المبيعات حسب الصنف"), Perm.ReportsSales, L.T("الكميات والقيم لكل صنف — الأكثر مبيعاً")),
                new(ReportKind.SalesByCategory, L.T("المبيعات حسب القسم"), Perm.ReportsSales, L.T("توزيع المبيعات على الأقسام")),
                new(ReportKind.SalesByUser, L.T("المبيعات حسب الكاشير"), Perm.ReportsSales, L.T("أداء كل مستخدم والخصومات")),
                new(ReportKind.SalesByHour, L.T("المبيعات حسب الساعة"), Perm.ReportsSales, L.T("أوقات الذروة خلال اليوم")),
            };
            // When the flag is off, the entry is simply absent; Run can still build this report,
            // because its switch does not check Definitions.
            if (Features.OrderTypes)
                list.Add(new(ReportKind.SalesByOrderType, L.T("المبيعات حسب نوع الطلب"), Perm.ReportsSales, L.T("صالة / تيك أواي / دليفري")));

            list.AddRange(new[]
            {
                new ReportDefinition(ReportKind.Returns, L.T("مرتجع المبيعات"), Perm.ReportsSales, L.T("كل المرتجعات وأسبابها")),
                new(ReportKind.Purchases, L.T("المشتريات"), Perm.ReportsSales, L.T("فواتير الشراء ومرتجعها")),
                new(ReportKind.PurchasesBySupplier, L.T("المشتريات حسب المورد"), Perm.ReportsSales, L.T("إجمالي المشتريات من كل مورد")),
                new(ReportKind.InventoryValuation, L.T("تقييم المخزون الحالي"), Perm.ReportsSales, L.T("الكميات بالتكلفة وبسعر البيع")),
                new(ReportKind.LowStock, L.T("نواقص المخزون"), Perm.ReportsSales, L.T("الأصناف اللي وصلت لحد الطلب — للطلب من الموردين")),
            });
            if (Features.Expiry)
                list.Add(new(ReportKind.Expiring, L.T("الصلاحية"), Perm.ReportsSales, L.T("التشغيلات المنتهية واللي قربت تنتهي")));

            list.AddRange(new[]
            {
                new ReportDefinition(ReportKind.SlowMoving, L.T("الأصناف الراكدة"), Perm.ReportsSales, L.T("أصناف عليها رصيد وما اتباعتش من فترة")),
                new(ReportKind.StockMovements, L.T("حركة المخزون"), Perm.ReportsSales, L.T("الداخل والخارج لكل صنف في الفترة")),
                new(ReportKind.ExpensesByCategory, L.T("المصروفات حسب القسم"), Perm.ReportsFinancial, L.T("توزيع المصروفات على الأقسام")),
                new(ReportKind.ExpensesDetail, L.T("تفصيلي المصروفات"), Perm.ReportsFinancial, L.T("كل المصروفات في الفترة")),
                new(ReportKind.ProfitAndLoss, L.T("الأرباح والخسائر"), Perm.ReportsFinancial, L.T("صافي الربح للفترة")),
                new(ReportKind.ProductProfit, L.T("ربحية الأصناف"), Perm.ReportsFinancial, L.T("الربح ونسبته لكل صنف")),
                new(ReportKind.TaxSummary, L.T("ملخص الضريبة"), Perm.ReportsFinancial, L.T("ضريبة المبيعات والمشتريات لكل نسبة")),
                new(ReportKind.CashClosing, L.T("الخزنة وتقفيل اليومية"), Perm.ReportsFinancial, L.T("الداخل والخارج حسب طريقة الدفع")),
                new(ReportKind.CustomerBalances, L.T("أرصدة العملاء (الآجل)"), Perm.ReportsFinancial, L.T("المبالغ المستحقة على العملاء")),
                new(ReportKind.SupplierBalances, L.T("أرصدة الموردين"), Perm.ReportsFinancial, L.T("المستحق للموردين")),
            });
            return list;
        }
    }

    /// <summary>
    /// Produces a finished report for one kind over the days from `from` to `to`, both included;
    /// the time parts of the inputs are ignored.
    /// </summary>
    public static ReportResult Run(ReportKind kind, DateTime from, DateTime to)
    {
        var start = from.Date;
        // End is exclusive midnight after `to`, so queries use CreatedAt < end; for from and to on
        // the same day D, the range is [D 00:00, D+1 00:00).
        var end = to.Date.AddDays(1); // نهاية اليوم المحدد
        // Falls back to the enum name when the kind is not listed, e.g. SalesByOrderType while the
        // OrderTypes flag is off.
        var title = Definitions.FirstOrDefault(d => d.Kind == kind)?.Title ?? kind.ToString();
        // Shows to.Date rather than end, so the label names the last included day, not the
        // exclusive bound.
        var period = L.F("من {0:yyyy/MM/dd} إلى {1:yyyy/MM/dd}", start, to.Date);

        // The context is disposed when Run returns, so every builder must finish its reads before
        // handing back its table.
        using var db = Db.Create();
        // Snapshot reports such as LowStock or CustomerBalances take neither the context nor the
        // dates; each unlisted kind throws.
        var (table, summary) = kind switch
        {
            ReportKind.DailySales => DailySales(db, start, end),
            ReportKind.InvoicesDetail => InvoicesDetail(db, start, end),
            ReportKind.SalesByProduct => SalesByProduct(db, start, end),
            ReportKind.SalesByCategory => SalesByCategory(db, start, end),
            ReportKind.SalesByUser => SalesByUser(db, start, end),
            ReportKind.SalesByHour => SalesByHour(db, start, end),
            ReportKind.SalesByOrderType => SalesByOrderType(db, start, end),
            ReportKind.Returns => Returns(db, start, end),
            ReportKind.Purchases => Purchases(db, start, end),
            ReportKind.PurchasesBySupplier => PurchasesBySupplier(db, start, end),
            ReportKind.InventoryValuation => InventoryValuation(db),
            ReportKind.LowStock => LowStock(),
            ReportKind.Expiring => Expiring(),
            ReportKind.SlowMoving => SlowMoving(),
            ReportKind.StockMovements => StockMovements(db, start, end),
            ReportKind.ExpensesByCategory => ExpensesByCategory(db, start, end),
            ReportKind.ExpensesDetail => ExpensesDetail(db, start, end),
            ReportKind.ProfitAndLoss => ProfitAndLoss(db, start, end),
            ReportKind.ProductProfit => ProductProfit(db, start, end),
            ReportKind.TaxSummary => TaxSummary(db, start, end),
            ReportKind.CashClosing => CashClosing(db, start, end),
            ReportKind.CustomerBalances => CustomerBalances(),
            ReportKind.SupplierBalances => SupplierBalances(),
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };
        // For these current-state reports, the date range is meaningless, so the period text
        // becomes the moment the report was run.
        if (kind is ReportKind.InventoryValuation or ReportKind.LowStock or ReportKind.Expiring or ReportKind.SlowMoving
            or ReportKind.CustomerBalances or ReportKind.SupplierBalances)
            period = L.F("حتى {0:yyyy/MM/dd HH:mm}", DateTime.Now);
        return new ReportResult { Title = title, Period = period, Table = table, Summary = summary };
    }

    /// <summary>فواتير البيع والمرتجع في الفترة.</summary>
    private static List<Invoice> SalesSide(AppDbContext db, DateTime start, DateTime end) =>
        Invoices(db, start, end, [InvoiceType.Sale, InvoiceType.SaleReturn]);

    /// <summary>الفواتير السارية من الأنواع المطلوبة في الفترة [start, end) بسطورها.</summary>
    private static List<Invoice> Invoices(AppDbContext db, DateTime start, DateTime end, params InvoiceType[] types) =>
        db.Invoices.AsNoTracking().Include(i => i.Lines)
            .Where(i => i.CreatedAt >= start && i.CreatedAt < end && i.Status == InvoiceStatus.Active && types.Contains(i.Type))
            .OrderBy(i => i.CreatedAt).ToList();

    /// <summary>سطور الفواتير مع إشارة سالبة للمرتجعات تجعل الإجماليات تطرحها تلقائياً.</summary>
    private static IEnumerable<(InvoiceLine Line, int Sign, Invoice Invoice)> Signed(IEnumerable<Invoice> invoices)
    {
        // Invoices are yielded in input order, and each line carries its parent invoice, so
        // callers can group by invoice data without another query.
        foreach (var i in invoices)
        {
            // Both sale and purchase returns get -1, so summing Sign times a line amount subtracts
            // returned goods.
            var sign = i.Type is InvoiceType.SaleReturn or InvoiceType.PurchaseReturn ? -1 : 1;
            foreach (var l in i.Lines) yield return (l, sign, i);
        }
    }

    /// <summary>
    /// Columns are added in argument order, so the values in each later Rows.Add call must follow
    /// the same order and types.
    /// </summary>
    private static DataTable NewTable(params (string, Type)[] columns)
    {
        var t = new DataTable();
        foreach (var (name, type) in columns) t.Columns.Add(name, type);
        return t;
    }

    /// <summary>
    /// Formats with thousands grouping and two decimals under the current culture, e.g. 1234.5
    /// becomes "1,234.50".
    /// </summary>
    private static string M(decimal v) => v.ToString("#,0.00");
    private static string Q(decimal v) => Units.Qty(v);
    /// <summary>
    /// Gives return invoices a negative total, so summing Net over mixed invoices yields sales
    /// minus returns.
    /// </summary>
    private static decimal Net(Invoice i) => i.Type is InvoiceType.SaleReturn or InvoiceType.PurchaseReturn ? -i.NetTotal : i.NetTotal;

    private static (DataTable, List<SummaryItem>) DailySales(AppDbContext db, DateTime start, DateTime end)
    {
        // Only active Sale and SaleReturn invoices are included, ordered by creation time.
        var invoices = SalesSide(db, start, end);
        var t = NewTable(
            (L.T("التاريخ"), typeof(string)),
            (L.T("عدد الفواتير"), typeof(int)),
            (L.T("المبيعات"), typeof(decimal)),
            (L.T("الخصومات"), typeof(decimal)),
            (L.T("المرتجعات"), typeof(decimal)),
            (L.T("الضريبة"), typeof(decimal)),
            (L.T("صافي المبيعات"), typeof(decimal)),
            (L.T("متوسط الفاتورة"), typeof(decimal)));

        // Groups by calendar date; a day without invoices gets no row, but it still counts in the
        // daily average below.
        foreach (var g in invoices.GroupBy(i => i.CreatedAt.Date).OrderBy(g => g.Key))
        {
            var sales = g.Where(i => i.Type == InvoiceType.Sale).ToList();
            var returns = g.Where(i => i.Type == InvoiceType.SaleReturn).ToList();
            // Return totals stay positive here and are subtracted explicitly in the tax and net
            // columns.
            var salesTotal = sales.Sum(i => i.NetTotal);
            var returnsTotal = returns.Sum(i => i.NetTotal);
            // The average uses sales invoices only, and it is 0 when a day has only returns, which
            // avoids dividing by zero.
            t.Rows.Add(
                g.Key.ToString("yyyy/MM/dd ddd"),
                sales.Count,
                salesTotal,
                sales.Sum(i => i.DiscountTotal),
                returnsTotal,
                sales.Sum(i => i.TaxTotal) - returns.Sum(i => i.TaxTotal),
                salesTotal - returnsTotal,
                sales.Count > 0 ? Math.Round(salesTotal / sales.Count, 2) : 0m);
        }

        var allSales = invoices.Where(i => i.Type == InvoiceType.Sale).ToList();
        // Equals total sales minus total returns across the whole range, through the sign in Net.
        var net = invoices.Sum(Net);
        // Counts calendar days in the range, including empty ones: a single day gives 1 and a
        // seven-day range gives 7. Math.Max keeps the divisor at least 1 when `to` is before
        // `from`.
        var days = Math.Max(1, (end - start).Days);
        return (t, new List<SummaryItem>
        {
            new(L.T("عدد الفواتير"), allSales.Count.ToString(), false),
            new(L.T("صافي المبيعات"), M(net), true),
            new(L.T("المرتجعات"), M(invoices.Where(i => i.Type == InvoiceType.SaleReturn).Sum(i => i.NetTotal)), false),
            new(L.T("الخصومات"), M(allSales.Sum(i => i.DiscountTotal)), false),
            new(L.T("متوسط المبيعات اليومي"), M(net / days), false),
        });
    }

    private static (DataTable, List<SummaryItem>) InvoicesDetail(AppDbContext db, DateTime start, DateTime end)
    {
        // Unlike SalesSide, there is no status or type filter and no Include of lines, so voided,
        // purchase and return invoices all appear as headers only.
        var invoices = db.Invoices.AsNoTracking()
            .Where(i => i.CreatedAt >= start && i.CreatedAt < end)
            .OrderBy(i => i.CreatedAt)
            .ToList();
        var t = NewTable(
            (L.T("رقم الفاتورة"), typeof(string)),
            (L.T("التاريخ"), typeof(string)),
            (L.T("النوع"), typeof(string)),
            (L.T("الحالة"), typeof(string)),
            (L.T("العميل / المورد"), typeof(string)),
            (L.T("المستخدم"), typeof(string)),
            (L.T("الخصم"), typeof(decimal)),
            (L.T("الضريبة"), typeof(decimal)),
            (L.T("الإجمالي"), typeof(decimal)),
            (L.T("نقدي"), typeof(decimal)),
            (L.T("فيزا"), typeof(decimal)),
            (L.T("تحويل"), typeof(decimal)),
            (L.T("تمارا/تابي"), typeof(decimal)),
            (L.T("آجل"), typeof(decimal)));

        // The Tamara and Tabby amounts are added into one column, matching the single combined
        // caption.
        foreach (var i in invoices)
            t.Rows.Add(i.Number, i.CreatedAt.ToString("yyyy/MM/dd HH:mm"), i.TypeName, i.StatusName, i.DisplayParty, i.UserName,
                i.DiscountTotal, i.TaxTotal, i.NetTotal, i.PaidCash, i.PaidCard, i.PaidTransfer, i.PaidTamara + i.PaidTabby, i.CreditAmount);

        // The summary figures use active invoices only, while the voided count below is taken from
        // the full list.
        var active = invoices.Where(i => i.Status == InvoiceStatus.Active).ToList();
        return (t, new List<SummaryItem>
        {
            new(L.T("فواتير البيع"), active.Count(i => i.Type == InvoiceType.Sale).ToString(), false),
            new(L.T("الملغاة"), invoices.Count(i => i.Status == InvoiceStatus.Voided).ToString(), false),
            new(L.T("صافي المبيعات"), M(active.Where(i => i.IsSaleSide).Sum(Net)), true),
            new(L.T("الآجل الجديد"), M(active.Where(i => i.Type == InvoiceType.Sale).Sum(i => i.CreditAmount)), false),
        });
    }
}
