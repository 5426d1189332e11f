/*
 * Defines the permission codes as fixed dotted 'area.action' strings, and a catalogue that pairs
 * each code with a name and a group label. Session.Can passes these codes to the current role's
 * Has check, so the string value, not the property name, is what Role.Has receives. All lists
 * every declared code exactly once, in declaration order.
 */
using Seldazo.Core.Localization;

namespace Seldazo.Core.Security;

public static class Perm
{
    /// <summary>
    /// These are get-only properties with initializers, so each code is fixed for the life of the
    /// process, and changing a string value changes what Role.Has receives for that permission.
    /// </summary>
    public static string DashboardView { get; } = "dashboard.view";
    /// <summary>
    /// This is a separate code from DashboardView. Its catalogue text is about seeing financial
    /// values and profits on the dashboard.
    /// </summary>
    public static string DashboardFinancials { get; } = "dashboard.financials";
    public static string PosSell { get; } = "pos.sell";
    public static string PosReturn { get; } = "pos.return";
    /// <summary>
    /// The catalogue text covers both editing the sale price on an invoice and selling below the
    /// limit, so this one code gates both actions.
    /// </summary>
    public static string PosPriceOverride { get; } = "pos.price_override";
    public static string TablesManage { get; } = "tables.manage";
    /// <summary>
    /// Viewing and voiding invoices are separate codes, so a role can be allowed to view and
    /// reprint invoices without being allowed to void them.
    /// </summary>
    public static string InvoicesView { get; } = "invoices.view";
    public static string InvoicesVoid { get; } = "invoices.void";
    public static string EInvoiceManage { get; } = "einvoice.manage";
    public static string ProductsView { get; } = "products.view";
    public static string ProductsManage { get; } = "products.manage";
    public static string InventoryAdjust { get; } = "inventory.adjust";
    /// <summary>
    /// This code is described as seeing the cost of items and stock, and it is kept apart from
    /// ProductsView.
    /// </summary>
    public static string InventoryCost { get; } = "inventory.cost";
    public static string PurchasesManage { get; } = "purchases.manage";
    public static string SuppliersManage { get; } = "suppliers.manage";
    public static string CustomersManage { get; } = "customers.manage";
    public static string ExpensesView { get; } = "expenses.view";
    public static string ExpensesManage { get; } = "expenses.manage";
    public static string AccountsView { get; } = "accounts.view";
    public static string AccountsManage { get; } = "accounts.manage";
    /// <summary>
    /// ShiftClose covers opening and closing the user's own shift and counting the drawer, and its
    /// text says it applies when shifts are enabled. ShiftManage extends this to any user's shift
    /// and to the full shift history.
    /// </summary>
    public static string ShiftClose { get; } = "shift.close";
    public static string ShiftManage { get; } = "shift.manage";
    public static string AccountingView { get; } = "accounting.view";
    public static string AccountingManage { get; } = "accounting.manage";
    public static string ReportsSales { get; } = "reports.sales";
    public static string ReportsFinancial { get; } = "reports.financial";
    public static string UsersManage { get; } = "users.manage";
    public static string SettingsManage { get; } = "settings.manage";
    public static string BackupManage { get; } = "backup.manage";
    public static string AuditView { get; } = "audit.view";
    public static string RecipesManage { get; } = "recipes.manage";
    /// <summary>
    /// ProcurementRequest is declared among the later codes, but its group label is the same as the
    /// one used for PurchasesManage.
    /// </summary>
    public static string ProcurementRequest { get; } = "procurement.request";
    public static string LoyaltyManage { get; } = "loyalty.manage";
    public static string InstallmentsManage { get; } = "installments.manage";
    public static string SubscriptionsManage { get; } = "subscriptions.manage";
    public static string RepairsManage { get; } = "repairs.manage";
    public static string HrView { get; } = "hr.view";
    public static string HrManage { get; } = "hr.manage";
    public static string AssetsManage { get; } = "assets.manage";
    public static string BookingsManage { get; } = "bookings.manage";
    /// <summary>
    /// Its description covers the patient's medical record and writing prescriptions, which keeps
    /// them apart from the booking and reception work under BookingsManage.
    /// </summary>
    public static string BookingsMedical { get; } = "bookings.medical";
    public static string RentalsManage { get; } = "rentals.manage";
    public static string OpticalManage { get; } = "optical.manage";
    /// <summary>
    /// BiView is the last code declared and the last entry in All, yet it carries the same group
    /// label as the two report codes.
    /// </summary>
    public static string BiView { get; } = "bi.view";

    /// <summary>
    /// The property is expression-bodied, so each read builds a new list and passes every Name and
    /// Group through L.T again. Group labels do not form contiguous runs: ProcurementRequest,
    /// AssetsManage and BiView share groups with entries far above them. Any grouping therefore has
    /// to go by the Group value, not by adjacent entries.
    /// </summary>
    public static IReadOnlyList<Info> All => new List<Info>
    {
        new(DashboardView, L.T("عرض لوحة التحكم"), L.T("لوحة التحكم")),
        new(DashboardFinancials, L.T("رؤية القيم المالية والأرباح في اللوحة"), L.T("لوحة التحكم")),
        new(PosSell, L.T("البيع"), L.T("نقطة البيع")),
        new(PosReturn, L.T("مرتجع المبيعات"), L.T("نقطة البيع")),
        new(PosPriceOverride, L.T("تعديل سعر البيع في الفاتورة والبيع بأقل من الحد"), L.T("نقطة البيع")),
        new(TablesManage, L.T("الترابيزات: نقل وإلغاء الطلبات المفتوحة"), L.T("نقطة البيع")),
        new(InvoicesView, L.T("عرض الفواتير وإعادة طباعتها"), L.T("الفواتير")),
        new(InvoicesVoid, L.T("إلغاء الفواتير"), L.T("الفواتير")),
        new(EInvoiceManage, L.T("الفاتورة الإلكترونية: الإعدادات والإرسال للضرايب"), L.T("الفواتير")),
        new(ProductsView, L.T("عرض الأصناف والمخزون"), L.T("الأصناف والمخزون")),
        new(ProductsManage, L.T("إضافة وتعديل الأصناف والأسعار والأقسام"), L.T("الأصناف والمخزون")),
        new(InventoryAdjust, L.T("تسوية وجرد المخزون وإعدام التالف"), L.T("الأصناف والمخزون")),
        new(InventoryCost, L.T("رؤية تكلفة الأصناف والمخزون"), L.T("الأصناف والمخزون")),
        new(PurchasesManage, L.T("فواتير الشراء ومرتجع المشتريات"), L.T("المشتريات والموردين")),
        new(SuppliersManage, L.T("الموردين: البيانات والحساب والدفعات"), L.T("المشتريات والموردين")),
        new(CustomersManage, L.T("إدارة العملاء والتحصيل"), L.T("العملاء")),
        new(ExpensesView, L.T("عرض المصروفات"), L.T("المصروفات")),
        new(ExpensesManage, L.T("إضافة وتعديل المصروفات وأقسامها"), L.T("المصروفات")),
        new(AccountsView, L.T("عرض أرصدة الخزنة والحسابات وكشوفها"), L.T("الخزنة والحسابات")),
        new(AccountsManage, L.T("التحويل بين الحسابات والإيداع والسحب وإضافة الحسابات"), L.T("الخزنة والحسابات")),
        new(ShiftClose, L.T("فتح وتقفيل ورديتي وجرد الدرج (لو الورديات مفعّلة)"), L.T("الخزنة والحسابات")),
        new(ShiftManage, L.T("إدارة الورديات: تقفيل وردية أي مستخدم وسجل كل الورديات وطباعتها"), L.T("الخزنة والحسابات")),
        new(AccountingView, L.T("المحاسبة: عرض دليل الحسابات والقيود ودفتر الأستاذ وميزان المراجعة"), L.T("المحاسبة")),
        new(AccountingManage, L.T("المحاسبة: إضافة الحسابات والقيود وتوليد القيود الآلية"), L.T("المحاسبة")),
        new(ReportsSales, L.T("تقارير المبيعات والمخزون"), L.T("التقارير")),
        new(ReportsFinancial, L.T("تقارير الأرباح والخسائر والخزنة"), L.T("التقارير")),
        new(UsersManage, L.T("إدارة المستخدمين والصلاحيات"), L.T("الإدارة")),
        new(SettingsManage, L.T("تعديل الإعدادات"), L.T("الإدارة")),
        new(BackupManage, L.T("النسخ الاحتياطي والاستعادة"), L.T("الإدارة")),
        new(AuditView, L.T("عرض سجل المراجعة"), L.T("الإدارة")),
        new(RecipesManage, L.T("الوصفات والتصنيع: المكوّنات وأوامر الإنتاج"), L.T("الوصفات والتصنيع")),
        new(ProcurementRequest, L.T("اقتراح الشراء حسب معدل البيع"), L.T("المشتريات والموردين")),
        new(LoyaltyManage, L.T("العروض والكوبونات وإعدادات نقاط الولاء"), L.T("العملاء والتسويق")),
        new(InstallmentsManage, L.T("التقسيط: إنشاء الخطط وتحصيل الأقساط"), L.T("العملاء والتسويق")),
        new(SubscriptionsManage, L.T("الاشتراكات: إضافة اشتراكات العملاء وتجديدها"), L.T("العملاء والتسويق")),
        new(RepairsManage, L.T("الصيانة: استلام الأجهزة وقطع الغيار وتسليمها"), L.T("العملاء والتسويق")),
        new(HrView, L.T("الموظفين: عرض الملفات والحضور والإجازات"), L.T("الموارد البشرية")),
        new(HrManage, L.T("الموظفين: الإضافة والتعديل والسلف والحوافز والمرتبات وصرفها"), L.T("الموارد البشرية")),
        new(AssetsManage, L.T("إدارة الأصول: تسجيل الأصول والإهلاك والبيع والاستبعاد"), L.T("الخزنة والحسابات")),
        new(BookingsManage, L.T("الحجوزات: حجز المواعيد والاستقبال وتحصيل الكشف"), L.T("الحجوزات والعيادة")),
        new(BookingsMedical, L.T("العيادة: سجل المريض الطبي وكتابة الروشتة"), L.T("الحجوزات والعيادة")),
        new(RentalsManage, L.T("الإيجارات: الوحدات والعقود والمستحقات والتأمين والصيانة"), L.T("الإيجارات والوحدات")),
        new(OpticalManage, L.T("النظارات: مقاسات العملاء وأوامر التجهيز والتسليم"), L.T("محلات النظارات")),
        new(BiView, L.T("التحليلات: تحليل ABC والراكد والتوقعات"), L.T("التقارير")),
    };

    /// <summary>
    /// Code is the permission string, and Name and Group are its descriptive texts. Two entries
    /// belong to the same group only when their Group strings are equal.
    /// </summary>
    public sealed record Info(string Code, string Name, string Group);
}
