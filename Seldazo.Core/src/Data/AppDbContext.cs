/*
 * Maps the point-of-sale, inventory, accounting, HR, rental, clinic and optical entities onto one
 * SQLite database through Entity Framework Core. The connection string passed to the constructor
 * is stored and then handed to the SQLite provider when the context configures itself. Every
 * decimal property goes through one shared converter before it reaches a column. The model builder
 * adds lookup indexes and uniqueness rules, and sets up two cascading line-to-header
 * relationships. It then switches every other foreign key to Restrict, so that loop has to stay
 * the last step of model building.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Entities;

namespace Seldazo.Core.Data;

/// <summary>
/// The context builds its own options from the stored string instead of taking DbContextOptions, so
/// each caller creates an instance with new AppDbContext(connectionString) rather than getting one
/// from a DI-configured options pipeline.
/// </summary>
public class AppDbContext : DbContext
{
    /// <summary>
    /// Read only in OnConfiguring, when the context is first used. Nothing here checks it for null
    /// or empty, so a bad value surfaces only when a query or save opens the connection.
    /// </summary>
    private readonly string _connectionString;

    public AppDbContext(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// Each property calls Set&lt;T&gt;() on every access, so it returns the context's set rather
    /// than a cached field. Declaring these properties is also what puts each entity type into the
    /// model that OnModelCreating later configures.
    /// </summary>
    public DbSet<Setting> Settings => Set<Setting>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<Product> Products => Set<Product>();
    /// <summary>
    /// By EF Core convention a table takes the DbSet property's name, not the class name, so
    /// ProductBatch maps to Batches, DiningTable to Tables and AuditEntry to AuditLog. Renaming one
    /// of these properties changes the table name the model expects.
    /// </summary>
    public DbSet<ProductBatch> Batches => Set<ProductBatch>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<CustomerPayment> CustomerPayments => Set<CustomerPayment>();

    public DbSet<Invoice> Invoices => Set<Invoice>();
    public DbSet<InvoiceLine> InvoiceLines => Set<InvoiceLine>();
    public DbSet<OpenOrder> OpenOrders => Set<OpenOrder>();
    public DbSet<DiningTable> Tables => Set<DiningTable>();
    public DbSet<ExpenseCategory> ExpenseCategories => Set<ExpenseCategory>();
    public DbSet<Expense> Expenses => Set<Expense>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<User> Users => Set<User>();
    public DbSet<AuditEntry> AuditLog => Set<AuditEntry>();
    public DbSet<TaxDoc> TaxDocs => Set<TaxDoc>();
    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<SupplierMove> SupplierMoves => Set<SupplierMove>();
    public DbSet<Account> Accounts => Set<Account>();
    public DbSet<AccountMove> AccountMoves => Set<AccountMove>();
    public DbSet<ShiftClose> ShiftCloses => Set<ShiftClose>();
    public DbSet<Shift> Shifts => Set<Shift>();
    public DbSet<GlAccount> GlAccounts => Set<GlAccount>();
    public DbSet<JournalEntry> JournalEntries => Set<JournalEntry>();
    public DbSet<JournalLine> JournalLines => Set<JournalLine>();
    public DbSet<Recipe> Recipes => Set<Recipe>();
    public DbSet<Production> Productions => Set<Production>();
    public DbSet<Offer> Offers => Set<Offer>();
    public DbSet<Coupon> Coupons => Set<Coupon>();
    public DbSet<LoyaltyEntry> LoyaltyEntries => Set<LoyaltyEntry>();
    public DbSet<InstallmentPlan> InstallmentPlans => Set<InstallmentPlan>();
    public DbSet<Installment> Installments => Set<Installment>();
    public DbSet<CustomerAddress> CustomerAddresses => Set<CustomerAddress>();
    public DbSet<ProductImage> ProductImages => Set<ProductImage>();
    public DbSet<Subscription> Subscriptions => Set<Subscription>();
    public DbSet<SubscriptionBill> SubscriptionBills => Set<SubscriptionBill>();
    public DbSet<RepairOrder> RepairOrders => Set<RepairOrder>();
    public DbSet<RepairPart> RepairParts => Set<RepairPart>();
    public DbSet<RepairEvent> RepairEvents => Set<RepairEvent>();
    public DbSet<Employee> Employees => Set<Employee>();
    public DbSet<Attendance> Attendances => Set<Attendance>();
    public DbSet<EmployeeLeave> EmployeeLeaves => Set<EmployeeLeave>();
    public DbSet<HrMove> HrMoves => Set<HrMove>();
    public DbSet<Payroll> Payrolls => Set<Payroll>();
    public DbSet<PayrollLine> PayrollLines => Set<PayrollLine>();
    public DbSet<FixedAsset> FixedAssets => Set<FixedAsset>();
    public DbSet<AssetDepreciation> AssetDepreciations => Set<AssetDepreciation>();
    public DbSet<BookingProvider> BookingProviders => Set<BookingProvider>();
    public DbSet<Booking> Bookings => Set<Booking>();
    public DbSet<PatientProfile> PatientProfiles => Set<PatientProfile>();
    public DbSet<Visit> Visits => Set<Visit>();
    public DbSet<RxItem> RxItems => Set<RxItem>();
    public DbSet<RentUnit> RentUnits => Set<RentUnit>();
    public DbSet<RentContract> RentContracts => Set<RentContract>();
    public DbSet<RentBill> RentBills => Set<RentBill>();
    public DbSet<RentMaint> RentMaints => Set<RentMaint>();
    public DbSet<RentCost> RentCosts => Set<RentCost>();
    public DbSet<PriceList> PriceLists => Set<PriceList>();
    public DbSet<PriceListItem> PriceListItems => Set<PriceListItem>();
    public DbSet<ProductSerial> ProductSerials => Set<ProductSerial>();
    public DbSet<OpticalRx> OpticalRxs => Set<OpticalRx>();
    public DbSet<OpticalOrder> OpticalOrders => Set<OpticalOrder>();


    /// <summary>
    /// Runs when the context is first used, before any query or save, and points the provider at
    /// the string stored by the constructor.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder options)
    {
        options.UseSqlite(_connectionString);
    }

    protected override void ConfigureConventions(ModelConfigurationBuilder builder)
    {
        // Decimals -> TEXT in SQLite to preserve full precision (SQLite REAL is double-only)
        builder.Properties<decimal>().HaveConversion<DecimalTextConverter>();
    }

    /// <summary>
    /// EF Core builds and caches this model once per context type, so the connection string has no
    /// effect on anything configured below.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder b)
    {
        // A second user with an existing username is rejected by the database at SaveChanges, not
        // when the entity is added.
        b.Entity<User>().HasIndex(u => u.Username).IsUnique();

        // Making ProductId the key allows at most one image row per product. Saving a second image
        // for the same product fails instead of adding another row.
        b.Entity<ProductImage>().HasKey(x => x.ProductId);

        // Composite indexes serve filters on their leading column first. For example, this one
        // helps a query on Status alone or on Status plus a NextDue range, but not a query on
        // NextDue alone.
        b.Entity<Subscription>().HasIndex(x => new { x.Status, x.NextDue });
        b.Entity<Subscription>().HasIndex(x => x.CustomerId);
        b.Entity<SubscriptionBill>().HasIndex(x => x.SubscriptionId);

        // ORDERS + PARTS + EVENTS لمركز الصيانة
        b.Entity<RepairOrder>().HasIndex(x => x.Status);
        b.Entity<RepairOrder>().HasIndex(x => x.CustomerId);
        b.Entity<RepairOrder>().HasIndex(x => x.Serial);
        b.Entity<RepairPart>().HasIndex(x => x.RepairId);
        b.Entity<RepairEvent>().HasIndex(x => x.RepairId);

        // الموظفين + الحضور + الإجازات + حركات الموظف + الرواتب
        b.Entity<Attendance>().HasIndex(x => new { x.EmployeeId, x.Day });
        b.Entity<EmployeeLeave>().HasIndex(x => x.EmployeeId);
        b.Entity<HrMove>().HasIndex(x => new { x.EmployeeId, x.Date });
        b.Entity<Payroll>().HasIndex(x => x.Period).IsUnique();   // الشهر المدفوع لا ينصرف مرتين
        b.Entity<PayrollLine>().HasIndex(x => x.PayrollId);

        // الأصول الثابتة
        b.Entity<FixedAsset>().HasIndex(x => x.Status);
        // Together with the unique Payroll period above, this stops an asset from being
        // depreciated twice in the same period. A repeat insert fails at SaveChanges.
        b.Entity<AssetDepreciation>().HasIndex(x => new { x.AssetId, x.Period }).IsUnique();

        // الحجوزات
        b.Entity<Booking>().HasIndex(x => new { x.Day, x.ProviderId });   // كشف التعارض
        b.Entity<Booking>().HasIndex(x => x.CustomerId);

        // الملفات الطبية + الزيارات + الروشتات
        b.Entity<PatientProfile>().HasIndex(x => x.CustomerId).IsUnique();   // ملف واحد لكل عميل
        b.Entity<Visit>().HasIndex(x => new { x.CustomerId, x.VisitAt });
        b.Entity<Visit>().HasIndex(x => x.BookingId);
        b.Entity<RxItem>().HasIndex(x => x.VisitId);

        // إيجار الوحدات
        b.Entity<RentUnit>().HasIndex(x => x.Status);
        b.Entity<RentContract>().HasIndex(x => new { x.Status, x.EndDate });
        b.Entity<RentContract>().HasIndex(x => x.UnitId);
        b.Entity<RentContract>().HasIndex(x => x.CustomerId);
        b.Entity<RentContract>().Ignore(x => x.DepositHeld);   // مشتقة (طبقة الخدمة)
        b.Entity<RentBill>().HasIndex(x => x.ContractId);
        b.Entity<RentBill>().HasIndex(x => new { x.Status, x.DueDate });
        b.Entity<RentMaint>().HasIndex(x => x.Status);
        b.Entity<RentCost>().HasIndex(x => new { x.UnitId, x.Date });

        // قوائم الأسعار
        b.Entity<PriceListItem>().HasIndex(x => new { x.ListId, x.ProductId }).IsUnique();   // منتج مرة واحدة لكل قائمة

        // التتبع التسلسلي للمنتجات
        b.Entity<ProductSerial>().HasIndex(x => new { x.ProductId, x.Serial }).IsUnique();   // SN فريد داخل المنتج
        // The unique pair above lets two different products share a serial text. This separate
        // index serves a lookup by serial alone, which the composite cannot, because its leading
        // column is ProductId.
        b.Entity<ProductSerial>().HasIndex(x => x.Serial);

        // البصريات
        b.Entity<OpticalRx>().HasIndex(x => x.CustomerId);
        b.Entity<OpticalOrder>().HasIndex(x => x.Status);

        // Because the key is ProductId, SQLite must not generate it. The caller sets it to the
        // owning product's id before inserting.
        b.Entity<ProductImage>()
            .Property<int>(x => x.ProductId)
            .ValueGeneratedNever();

        // These product indexes are not unique, so the schema itself allows two products with the
        // same barcode, code or name. They only speed up searches.
        b.Entity<Product>().HasIndex(p => p.Barcode);
        b.Entity<Product>().HasIndex(p => p.PackBarcode);
        b.Entity<Product>().HasIndex(p => p.Code);
        b.Entity<Product>().HasIndex(p => p.Name);
        b.Entity<Product>().HasIndex(p => p.ScientificName);
        b.Entity<Product>().HasIndex(p => p.CategoryId);
        b.Entity<Product>().HasIndex(p => p.ParentId);
        // Batch — لوت بانتهاء مستقل
        b.Entity<ProductBatch>().HasIndex(x => new { x.ProductId, x.ExpiryDate });
        // Invoice numbers are unique across all invoices. A duplicate number is refused by the
        // database at SaveChanges.
        b.Entity<Invoice>().HasIndex(i => i.Number).IsUnique();
        b.Entity<Invoice>().HasIndex(i => i.CreatedAt);
        b.Entity<Invoice>().HasIndex(i => i.CustomerId);
        b.Entity<Invoice>().HasIndex(i => i.SupplierId);
        b.Entity<Invoice>().HasIndex(i => i.RefInvoiceId);
        b.Entity<InvoiceLine>().HasIndex(l => l.ProductId);
        b.Entity<StockMovement>().HasIndex(m => m.CreatedAt);
        // The CreatedAt index above serves date ranges across all products. This pair serves one
        // product's movements in time order. The RefType and RefId pair that follows finds the
        // movements written by a given source record.
        b.Entity<StockMovement>().HasIndex(m => new { m.ProductId, m.CreatedAt });
        b.Entity<StockMovement>().HasIndex(m => new { m.RefType, m.RefId });
        b.Entity<OpenOrder>().HasIndex(o => o.Status);
        b.Entity<Expense>().HasIndex(e => e.Date);
        b.Entity<AuditEntry>().HasIndex(a => a.CreatedAt);
        b.Entity<Customer>().HasIndex(c => c.Phone);
        b.Entity<TaxDoc>().HasIndex(d => d.Number).IsUnique();
        b.Entity<TaxDoc>().HasIndex(d => d.InvoiceId);
        b.Entity<TaxDoc>().HasIndex(d => d.Status);
        b.Entity<AccountMove>().HasIndex(m => new { m.AccountId, m.CreatedAt });
        b.Entity<AccountMove>().HasIndex(m => new { m.RefType, m.RefId });
        b.Entity<SupplierMove>().HasIndex(m => new { m.SupplierId, m.CreatedAt });
        b.Entity<SupplierMove>().HasIndex(m => new { m.RefType, m.RefId });
        // قيود اليومية
        b.Entity<GlAccount>().HasIndex(a => a.Code).IsUnique();
        b.Entity<JournalEntry>().HasIndex(e => e.Date);
        // Unlike GlAccount.Code, AutoKey is indexed without a uniqueness rule, so lookups by it
        // are fast but repeated keys are not blocked.
        b.Entity<JournalEntry>().HasIndex(e => e.AutoKey);
        b.Entity<JournalLine>().HasIndex(l => l.GlAccountId);
        b.Entity<Recipe>().HasIndex(r => r.ProductId);
        // كوبون خصم (كود فريد) + نقاط الولاء
        b.Entity<Coupon>().HasIndex(c => c.Code).IsUnique();
        b.Entity<LoyaltyEntry>().HasIndex(e => e.CustomerId);
        b.Entity<Installment>().HasIndex(i => i.PlanId);
        b.Entity<InstallmentPlan>().HasIndex(p => p.CustomerId);
        b.Entity<CustomerAddress>().HasIndex(a => a.CustomerId);

        // سطر القيد يُحذف مع قيده
        b.Entity<JournalLine>()
            .HasOne(l => l.Entry)
            .WithMany(e => e.Lines)
            .HasForeignKey(l => l.EntryId)
            .OnDelete(DeleteBehavior.Cascade);

        // نفس المبدأ في الفاتورة: سطر بلا فاتورته = كارثة محاسبية صريحة
        b.Entity<InvoiceLine>()
            .HasOne(l => l.Invoice)
            .WithMany(i => i.Lines)
            .HasForeignKey(l => l.InvoiceId)
            .OnDelete(DeleteBehavior.Cascade);

        // كل FK تبقى RESTRICT إلا مفاتيح سطور الفاتورة والقيد (عدا ربط السطر بالحساب)
        foreach (var fk in b.Model.GetEntityTypes().SelectMany(e => e.GetForeignKeys()))
        {
            // Skips only the InvoiceLine-to-Invoice and JournalLine-to-JournalEntry keys, so the
            // two cascades configured above survive. Every other key on those line types, such as
            // JournalLine to GlAccount, still falls through to Restrict. A line can vanish with its
            // header, but a ledger account in use can never be deleted.
            if ((fk.DeclaringEntityType.ClrType == typeof(InvoiceLine) &&
                 fk.PrincipalEntityType.ClrType == typeof(Invoice)) ||
                (fk.DeclaringEntityType.ClrType == typeof(JournalLine) &&
                 fk.PrincipalEntityType.ClrType == typeof(JournalEntry)))
                continue;
            // With Restrict, deleting a principal such as a customer, product or account that
            // still has dependent rows is refused instead of removing or nulling those rows, so
            // dependents must be dealt with first. The loop sees only relationships that exist at
            // this point, so any relationship configured after it would keep its convention
            // default.
            fk.DeleteBehavior = DeleteBehavior.Restrict;
        }
    }
}
