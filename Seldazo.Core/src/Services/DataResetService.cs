using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Security;

namespace Seldazo.Core.Services;

/// <summary>
/// <para><b>EN:</b> Reset the dataset so a business can START FRESH (practice/demo data →
/// real company). DESTRUCTIVE by design, so it is guarded:
/// <list type="bullet">
/// <item>admin-only, and it <b>auto-backs-up FIRST</b> to a `BeforeReset` file;</item>
/// <item>refused once any e-invoice has been accepted by the e-invoicing system;</item>
/// <item>keeps the setup tables in <see cref="Keep"/> — settings, users, roles, the chart of accounts, expense categories,
/// tables, the audit log, employees, booking providers, rent units and price lists — and re-seeds the default
/// categories. Everything else is wiped and auto-increment numbering restarts.</item>
/// </list>
/// The reset is recorded in the audit log after the wipe.</para>
///
/// <para><b>عربي:</b> مسح البيانات عشان المحل يبدأ جديد (بيانات تجربة → شغل حقيقي). مقصود ومدمر، فمتأمن: أدمن بس + نسخة احتياطية تلقائية الأول، ومرفوض لو فيه فواتير اتقبلت في منظومة الفاتورة الإلكترونية. بيحفظ الإعدادات والمستخدمين والأدوار ودليل الحسابات وتصنيفات المصروفات والموائد وسجل الحركات والموظفين ومزودي الحجز والوحدات وقوائم الأسعار، ويرجّع التصنيفات الافتراضية، ويصفّر الترقيم والأرصدة الافتتاحية. الباقي كله بيتمسح.</para>
/// </summary>
public static class DataResetService
{
    /// <summary>The exact confirmation word the user must type (Arabic).</summary>
    public static string ConfirmWord => L.T("مسح");

    /// <summary>Counts of the data that <see cref="ResetAll"/> would remove.</summary>
    public static (int products, int invoices, int customers, int suppliers) Counts()
    {
        using var db = Db.Create();
        return (db.Products.Count(), db.Invoices.Count(), db.Customers.Count(), db.Suppliers.Count());
    }

    /// <summary>Wipes all business/transaction data (keeps the chart, setup and know-how). Returns the backup file path.</summary>
    public static string ResetAll(string? backupFolder = null)
    {
        // Checked before the backup and the wipe, so a refused call leaves no backup file behind.
        if (!Session.IsAdmin) throw new InvalidOperationException(L.T("المسح للمدير بس"));

        // Hard guard: an e-invoice accepted by the e-invoicing system must never be wiped.
        { using var g = Db.Create(); if (g.TaxDocs.Any(d => d.Status == "accepted" || d.Status == "warning")) throw new InvalidOperationException(L.T("فيه فواتير اتبعتت لمنظومة الفاتورة الإلكترونية — مينفعش تتمسح. البدء من جديد للتجربة بس.")); }

        var folder = backupFolder ?? BackupService.Folder;
        System.IO.Directory.CreateDirectory(folder);
        var backup = System.IO.Path.Combine(folder, BackupService.SuggestFileName("BeforeReset"));
        // The backup is taken before anything is deleted, so a failed or regretted reset can be
        // restored from this file.
        BackupService.CreateBackup(backup, "before-reset");

        using var db = Db.Create();
        // Discover every table the model knows about, then delete everything NOT in the keep-list.
        var tables = db.Model.GetEntityTypes().Select(t => t.GetTableName()).Where(n => n != null && !Keep.Contains(n!)).Distinct().ToList();

        db.Database.OpenConnection();
        try
        {
            db.Database.ExecuteSqlRaw("PRAGMA foreign_keys = OFF;");   // wipe in any order; constraints re-enabled in the finally block.
            using var tx = db.Database.BeginTransaction();
            foreach (var t in tables)
            {
                // Table names cannot be bound as parameters and are spliced into the SQL text;
                // only plain identifiers pass, and any other name aborts before anything is
                // deleted.
                if (!SafeName.IsMatch(t!)) throw new InvalidOperationException("Bad table name: " + t);
                db.Database.ExecuteSqlRaw($"DELETE FROM \"{t}\";");
            }
            // sqlite_sequence exists only once some table uses AUTOINCREMENT; when it is absent
            // this DELETE throws, so the catch lets the reset continue with nothing to restart.
            // The name is bound as a parameter, so no name check is needed here.
            try { foreach (var t in tables) db.Database.ExecuteSql($"DELETE FROM sqlite_sequence WHERE name = {t};"); }
            catch (SqliteException) { }                                 // no AUTOINCREMENT table → nothing to restart.

            // Accounts keep their codes/names (same chart, ready to use) but their opening balances restart at zero — old balances belonged to the cleared data.
            foreach (var a in db.Accounts.ToList()) a.OpeningBalance = 0m;

            // Re-seed the commerce categories for the WORKPLACE's BusinessType (a restaurant workplace → its restaurant categories).
            var seeds = SeedService.CategoriesFor(AppSettings.BusinessType);
            for (int i = 0; i < seeds.Length; i++)
            {
                var (name, color, taxRated, kitchen) = seeds[i];
                // Categories were wiped above, so SortOrder restarts at 1. For example, the third
                // seed gets 3. A taxRated seed gets an explicit 0 rate, and the others get null.
                db.Categories.Add(new Category { Name = L.T(name), Color = color, SortOrder = i + 1, TaxRate = taxRated ? 0m : (decimal?)null, PrintToKitchen = kitchen });
            }

            // The first save writes the zeroed balances and the new categories. The audit entry is
            // saved separately, after them, inside the same transaction.
            db.SaveChanges();
            AuditService.Add(db, L.T("بدء من جديد"), L.F("اتمسحت بيانات التجربة — نسخة احتياطية قبل المسح: {0}", System.IO.Path.GetFileName(backup)));
            db.SaveChanges();
            tx.Commit();
        }
        finally
        {
            db.Database.ExecuteSqlRaw("PRAGMA foreign_keys = ON;");
            db.Database.CloseConnection();
        }

        // Reclaim the freed pages on a FRESH connection (VACUUM can't run inside/with the transaction above).
        using (var v = Db.Create()) v.Database.ExecuteSqlRaw("VACUUM;");
        return backup;
    }

    private static readonly Regex SafeName = new Regex("^[A-Za-z_][A-Za-z0-9_]*$");

    /// <summary>
    /// Names are compared ignoring case. Any table not listed here is wiped, including tables added
    /// to the model later.
    /// </summary>
    private static readonly HashSet<string> Keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Settings", "Users", "Roles", "Accounts", "GlAccounts", "ExpenseCategories", "Tables", "AuditLog", "Employees", "BookingProviders", "RentUnits", "PriceLists"
    };
}
