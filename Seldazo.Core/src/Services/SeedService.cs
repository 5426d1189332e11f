/*
 * Seeds a new shop's database and later converts its default names between Arabic and English.
 * Per-business-type tables of categories, units, roles and expense categories feed
 * CreateInitialData. In one transaction it adds categories, expense categories and roles, then
 * saves once so the admin role has its key. After that it adds the admin user, restaurant tables,
 * settings and an audit entry, saves again and commits. LocalizeDefaultNames reuses the same
 * tables to rename rows that still hold a default name, leaving names the merchant changed alone.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Entities;
using Seldazo.Core.Data;
using Seldazo.Core.Localization;
using Seldazo.Core.Security;

namespace Seldazo.Core.Services;

/// <summary>
/// البيانات الابتدائية — الأقسام والوحدات والأدوار حسب نوع المحل، وإنشاء المحل
/// الجديد بمديره وإعداداته.
/// </summary>
public static class SeedService
{
    /// <summary>
    /// Any business type without its own arm falls to the general retail list. IsDrug makes
    /// CreateInitialData give the category a zero tax rate, and PrintToKitchen is copied straight
    /// onto the category. Names are Arabic keys passed through L.T when stored.
    /// </summary>
    public static (string Name, string Color, bool IsDrug, bool PrintToKitchen)[] CategoriesFor(BusinessType t) =>
        t switch
        {
            BusinessType.Supermarket =>
            [
                ("ألبان وأجبان", "#1E88E5", false, false), ("مشروبات", "#E53935", false, false),
                ("بقالة جافة", "#8D6E63", false, false), ("زيوت وسمن", "#FBC02D", false, false),
                ("معلبات", "#6D4C41", false, false), ("حلويات وسناكس", "#EC407A", false, false),
                ("خضار وفاكهة", "#43A047", false, false), ("لحوم ودواجن", "#C62828", false, false),
                ("مجمدات", "#29B6F6", false, false), ("منظفات", "#5E35B1", false, false),
                ("عناية شخصية", "#00897B", false, false), ("أدوات منزلية", "#546E7A", false, false),
            ],
            BusinessType.Pharmacy =>
            [
                ("أدوية", "#1E88E5", true, false), ("مضادات حيوية", "#3949AB", true, false),
                ("مسكنات وخافض حرارة", "#5E35B1", true, false), ("فيتامينات ومكملات", "#43A047", false, false),
                ("مستحضرات تجميل", "#EC407A", false, false), ("عناية بالبشرة", "#F06292", false, false),
                ("أطفال ورضع", "#FFB300", false, false), ("مستلزمات طبية", "#00897B", false, false),
                ("أجهزة طبية", "#546E7A", false, false),
            ],
            BusinessType.Restaurant =>
            [
                ("وجبات رئيسية", "#E53935", false, true), ("ساندويتشات", "#FB8C00", false, true),
                ("مشويات", "#6D4C41", false, true), ("بيتزا ومعجنات", "#FBC02D", false, true),
                ("مقبلات وسلطات", "#43A047", false, true), ("حلويات", "#EC407A", false, true),
                ("مشروبات ساخنة", "#8D6E63", false, false), ("مشروبات باردة", "#1E88E5", false, false),
                ("عصائر", "#00ACC1", false, false), ("إضافات", "#757575", false, true),
            ],
            BusinessType.Services =>
            [
                ("تصميم", "#7E57C2", false, false), ("مواقع وبرمجة", "#1E88E5", false, false),
                ("تسويق وإعلانات", "#EC407A", false, false), ("فيديو وتصوير", "#E53935", false, false),
                ("استشارات", "#00897B", false, false), ("صيانة ودعم فني", "#FB8C00", false, false),
                ("اشتراكات وباقات", "#3949AB", false, false), ("تدريب", "#43A047", false, false),
            ],
            _ =>
            [
                ("عام", "#0F8A7E", false, false), ("ملابس", "#5E35B1", false, false), ("أحذية وشنط", "#6D4C41", false, false),
                ("إكسسوارات", "#EC407A", false, false), ("إلكترونيات", "#1E88E5", false, false),
                ("موبايلات وإكسسواراتها", "#3949AB", false, false), ("أدوات منزلية", "#546E7A", false, false),
                ("أدوات مكتبية", "#FB8C00", false, false), ("مستحضرات تجميل", "#F06292", false, false),
            ],
        };

    /// <summary>
    /// Lists overlap across types, and "قطعة" appears in every list. AllUnits therefore removes
    /// duplicates.
    /// </summary>
    public static string[] UnitsFor(BusinessType t) => t switch
    {
        BusinessType.Supermarket => ["قطعة", "كيلو", "علبة", "كيس", "زجاجة", "كرتونة", "دستة", "لتر"],
        BusinessType.Pharmacy => ["علبة", "شريط", "قرص", "زجاجة", "أمبول", "أنبوبة", "كيس", "قطعة"],
        BusinessType.Restaurant => ["طبق", "ساندويتش", "قطعة", "كوب", "زجاجة", "وجبة", "كيلو", "بورشن"],
        BusinessType.Services => ["خدمة", "مشروع", "باقة", "ساعة", "زيارة", "شهر", "سنة", "قطعة"],
        _ => ["قطعة", "جوز", "علبة", "متر", "كيلو", "دستة", "طقم", "كرتونة"],
    };

    /// <summary>
    /// كل الوحدات في كل أنواع المحلات بلا تكرار.
    /// </summary>
    public static string[] AllUnits =>
        Enum.GetValues<BusinessType>().SelectMany(UnitsFor).Distinct().ToArray();

    /// <summary>
    /// The index order matters. CreateInitialData makes index 0 the system admin role, gives
    /// indexes 1 to 3 fixed permission sets, and adds index 4 only when it exists, which is the
    /// restaurant's fifth role.
    /// </summary>
    static string[] DefaultRoles(BusinessType t) => t switch
    {
        BusinessType.Pharmacy => ["المدير العام", "مشرف", "صيدلي", "محاسب"],
        BusinessType.Restaurant => ["المدير العام", "مشرف", "كاشير", "محاسب", "ويتر"],
        _ => ["المدير العام", "مشرف", "كاشير", "محاسب"],
    };

    /// <summary>كل الأسماء الافتراضية المعروفة بلغة الحفظ (عربي) — الأقسام والمصروفات والأدوار.</summary>
    static IEnumerable<string> AllDefaultNames() =>
        Enum.GetValues<BusinessType>()
            .SelectMany(t => CategoriesFor(t).Select(c => c.Name).Concat(DefaultRoles(t)))
            .Concat(DefaultExpenseCategories.Select(e => e.Name))
            .Distinct();

    /// <summary>
    /// تحويل الأسماء الافتراضية داخل قاعدة البيانات إلى لغة الواجهة — فقط ما بقي
    /// مطابقاً للاسم الافتراضي؛ ما غيّره التاجر لا يُمسّ.
    /// </summary>
    public static void LocalizeDefaultNames()
    {
        using var db = Db.Create();
        // A database with no roles has not been seeded yet, so there is nothing to rename.
        if (!db.Roles.Any()) return;   // قاعدة بيانات لم تُهيَّأ بعد
        // The names are materialized once because the same array feeds all three Rename calls.
        var arabic = AllDefaultNames().ToArray();
        // The non-short-circuit | makes all three Rename calls run even after one returns true; ||
        // would skip the remaining tables.
        bool changed =
            Rename(db.Categories.ToList(), arabic, c => c.Name, (c, n) => c.Name = n)
            | Rename(db.ExpenseCategories.ToList(), arabic, c => c.Name, (c, n) => c.Name = n)
            | Rename(db.Roles.ToList(), arabic, r => r.Name, (r, n) => r.Name = n);
        // One SaveChanges persists the renames across all three tables.
        if (changed) db.SaveChanges();
    }

    /// <summary>يُرجع هل تغيّر شيء.</summary>
    static bool Rename<T>(List<T> rows, string[] arabicNames,
        Func<T, string> get, Action<T, string> set)
    {
        // taken holds every current name so that a rename never creates a duplicate. For example,
        // with an English UI a row named "مشروبات" moves to its English name unless some row
        // already uses that name.
        bool changed = false;
        var taken = rows.Select(get).ToHashSet();
        foreach (var ar in arabicNames)
        {
            // Names with no English counterpart are skipped in both directions.
            var en = L.English(ar);
            if (en is null) continue;
            // Direction follows the current UI language: Arabic to English when it is English, and
            // English back to Arabic otherwise.
            var (from, to) = L.IsEnglish ? (ar, en) : (en, ar);
            // Only the first row holding the source name is renamed on each pass.
            var row = rows.FirstOrDefault(r => get(r) == from);
            // A missing row, or a target name already in use, leaves the data unchanged.
            if (row is null || taken.Contains(to)) continue;
            set(row, to);
            // The set is updated so that later names in the loop see this rename.
            taken.Remove(from);
            taken.Add(to);
            changed = true;
        }
        return changed;
    }

    // أقسام المصروفات الافتراضية
    private static readonly (string Name, string Color)[] DefaultExpenseCategories =
    [
        ("إيجار", "#8D6E63"), ("مرتبات", "#5C6BC0"), ("كهرباء ومياه", "#FFA000"),
        ("إنترنت وتليفونات", "#26A69A"), ("مصاريف حكومية", "#78909C"),
        ("صيانة", "#EF6C00"), ("نظافة", "#455A64"), ("ضيافة", "#A1887F"),
        ("نقل ومواصلات", "#7CB342"), ("تسويق وإعلانات", "#EC407A"),
        ("تأمينات", "#29B6F6"), ("زكاة وتبرعات", "#66BB6A"), ("مصروفات بنكية", "#7E57C2"),
        ("خامات ومستلزمات تشغيل", "#F4511E"), ("نثريات", "#BDBDBD"),
    ];

    /// <summary>
    /// market defaults to "EG", and tables only matters for restaurants.
    /// </summary>
    public static void CreateInitialData(string shopName, string adminFullName, string username,
        string password, BusinessType business, string market = "EG", int tables = 0)
    {
        using var db = Db.Create();
        // Disposing the transaction without Commit rolls back both SaveChanges calls, so an error
        // after the first save leaves no half-seeded shop.
        using var tx = db.Database.BeginTransaction();

        var cats = CategoriesFor(business);
        // SortOrder follows array order and starts at 1.
        for (int i = 0; i < cats.Length; i++)
        {
            var (name, color, isDrug, print) = cats[i];
            db.Categories.Add(new Category
            {
                Name = L.T(name), Color = color, SortOrder = i + 1,
                TaxRate = isDrug ? 0m : null,   // الأدوية معفية من الضريبة
                PrintToKitchen = print,
            });
        }
        foreach (var (name, color) in DefaultExpenseCategories)
            db.ExpenseCategories.Add(new ExpenseCategory { Name = L.T(name), Color = color });

        var roles = DefaultRoles(business);
        // The admin role is marked IsSystem and allows a full discount. Unlike the other roles, no
        // Permissions string is set on it here.
        var admin = new Role
        {
            Name = L.T(roles[0]), IsSystem = true,
            MaxDiscountPercent = 100
        };
        db.Roles.Add(admin);
        // Index 1 gets the broadest listed permission set and a 25 percent discount cap.
        db.Roles.Add(new Role
        {
            Name = L.T(roles[1]), MaxDiscountPercent = 25,
            Permissions = string.Join(',', Perm.DashboardView, Perm.DashboardFinancials,
                Perm.PosSell, Perm.PosReturn, Perm.PosPriceOverride, Perm.TablesManage,
                Perm.InvoicesView, Perm.InvoicesVoid, Perm.ProductsView, Perm.ProductsManage,
                Perm.InventoryAdjust, Perm.PurchasesManage, Perm.SuppliersManage,
                Perm.CustomersManage, Perm.ExpensesView, Perm.ExpensesManage,
                Perm.ReportsSales, Perm.AccountsView, Perm.ShiftClose, Perm.ShiftManage,
                Perm.RecipesManage, Perm.ProcurementRequest, Perm.LoyaltyManage,
                Perm.InstallmentsManage, Perm.RepairsManage, Perm.BookingsManage,
                Perm.RentalsManage, Perm.OpticalManage, Perm.HrView, Perm.BiView)
        });
        // Index 2 gets POS-level permissions and a 5 percent discount cap.
        db.Roles.Add(new Role
        {
            Name = L.T(roles[2]), MaxDiscountPercent = 5,
            Permissions = string.Join(',', Perm.DashboardView, Perm.PosSell, Perm.PosReturn,
                Perm.InvoicesView, Perm.ProductsView, Perm.CustomersManage, Perm.ShiftClose,
                Perm.InstallmentsManage, Perm.RepairsManage, Perm.BookingsManage, Perm.OpticalManage)
        });
        // Index 3 gets finance and accounting permissions with no discount.
        db.Roles.Add(new Role
        {
            Name = L.T(roles[3]), MaxDiscountPercent = 0,
            Permissions = string.Join(',', Perm.DashboardView, Perm.DashboardFinancials,
                Perm.InvoicesView, Perm.ProductsView, Perm.InventoryCost, Perm.PurchasesManage,
                Perm.SuppliersManage, Perm.CustomersManage, Perm.ExpensesView, Perm.ExpensesManage,
                Perm.ReportsSales, Perm.ReportsFinancial, Perm.AccountsView, Perm.AccountsManage,
                Perm.AccountingView, Perm.AccountingManage, Perm.ShiftManage,
                Perm.InstallmentsManage, Perm.HrView, Perm.HrManage, Perm.AssetsManage,
                Perm.BiView)
        });
        // Only the restaurant list has a fifth entry.
        if (roles.Length > 4)
            db.Roles.Add(new Role
            {
                Name = L.T(roles[4]), MaxDiscountPercent = 0,
                Permissions = string.Join(',', Perm.PosSell, Perm.ProductsView)
            });

        // This first save gives admin.Id its stored key before the user row references it.
        db.SaveChanges();

        // The username is trimmed and lower-cased, so " Admin " is stored as "admin". The password
        // is stored only as a hash.
        db.Users.Add(new User
        {
            Username = username.Trim().ToLowerInvariant(), FullName = adminFullName.Trim(),
            PasswordHash = PasswordHasher.Hash(password), RoleId = admin.Id,
            CreatedAt = DateTime.Now
        });

        if (business == BusinessType.Restaurant)
        {
            // Zero or a negative count gives 10 tables, 350 is clamped to 200, and 12 stays 12.
            // Each table gets four seats.
            int count = tables > 0 ? Math.Min(tables, 200) : 10;
            for (int i = 1; i <= count; i++)
                db.Tables.Add(new DiningTable { Name = L.F("ترابيزة {0}", i), SortOrder = i, Seats = 4 });
        }

        // Put inserts the key or overwrites its existing value.
        Put(db, "ShopName", shopName.Trim());
        // The market supplies the code, currency key and tax rate. The rate is written with the
        // invariant culture so the decimal separator is always '.'.
        var mk = Markets.Get(market);
        Put(db, "Market", mk.Code);
        Put(db, "Currency", mk.CurrencyKey);
        Put(db, "Language", L.Language);
        Put(db, "TaxRate", mk.TaxRate.ToString(CultureInfo.InvariantCulture));
        Put(db, "BusinessType", business.ToString());
        // Restaurants get AllowCreditSales stored as "False".
        if (business == BusinessType.Restaurant) Put(db, "AllowCreditSales", false.ToString());
        // نص فوتر افتراضي يناسب كل قطاع
        if (business == BusinessType.Restaurant)
            Put(db, "ReceiptFooter", L.T("بالهنا والشفا — شكراً لزيارتكم"));
        // Supermarket and general shops get no ReceiptFooter setting.
        if (business == BusinessType.Pharmacy)
            Put(db, "ReceiptFooter", L.T("الأدوية المباعة لا ترد ولا تستبدل إلا بالفاتورة — مع تمنياتنا بالشفاء"));
        if (business == BusinessType.Services)
            Put(db, "ReceiptFooter", L.T("شكراً لثقتكم"));

        var enabledModules = business switch
        {
            BusinessType.Restaurant => new[] { "Recipes", "Loyalty", "Bi" },
            BusinessType.Supermarket => new[] { "Loyalty", "Procurement", "Bi" },
            BusinessType.Pharmacy => new[] { "Procurement", "Bi" },
            BusinessType.Services => new[] { "Subscriptions", "Installments", "Bi" },
            _ => new[] { "Loyalty", "Installments", "Bi" },
        };
        // All eleven module keys are written as "Module" plus the name, set to "True" or "False".
        // For example, a pharmacy gets ModuleProcurement "True" and ModuleRecipes "False".
        foreach (var m in new[] { "Recipes", "Loyalty", "Installments", "Procurement",
            "Bi", "Subscriptions", "Repairs", "Hr", "Assets", "Bookings", "Rentals" })
            Put(db, "Module" + m, enabledModules.Contains(m).ToString());
        // The entry is attributed to adminFullName as passed, not trimmed, and names the business
        // type through Display.Of.
        AuditService.Add(db, L.T("إعداد أولي"),
            L.F("إنشاء المحل «{0}» ({1}) والمدير «{2}»", shopName, Display.Of(business), username), adminFullName);
        // The second save stores the user, tables, settings and audit entry, and Commit then makes
        // everything permanent together.
        db.SaveChanges();
        tx.Commit();
    }

    private static void Put(AppDbContext db, string key, string value)
    {
        // Find also sees entities tracked by this context, including ones added but not saved. A
        // second Put with the same key in one run therefore updates the pending row instead of
        // adding a duplicate.
        var s = db.Settings.Find(key);
        if (s == null) db.Settings.Add(new Setting { Key = key, Value = value });
        else s.Value = value;
    }
}
