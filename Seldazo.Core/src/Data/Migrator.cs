/*
 * Upgrades an existing SQLite database in place by running the numbered SQL scripts in Steps whose
 * number is above the version stored in the Settings table. Apply is the entry point: it reads the
 * stored version through the EF Core context, then uses the underlying SqliteConnection directly.
 * For each pending step it splits the script into single statements, skips ADD COLUMN statements
 * whose column is already present, and runs the rest along with the version update in one
 * transaction per step. Statements, AddColumn, ColumnExists and Exec serve only that loop.
 * ReadVersion reads the same Settings row with a raw command and needs no context. In an upgraded
 * file, tables and columns from a step exist only after Apply has run that step.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Entities;
using System.Text.RegularExpressions;

namespace Seldazo.Core.Data;

/// <summary>
/// Versioned, idempotent schema upgrades. Keeps the data file and stock
/// intact across upgrades — never dropped, only ALTERed.
///
/// Each step is one full, independent migration, run in its own
/// transaction. The schema version is recorded in the Settings table
/// (Key="SchemaVersion"); a database without that row is taken to be
/// current and only gets the row. Apply() walks every step greater than
/// the stored version, in order. ALTER TABLE … ADD COLUMN statements are
/// skipped when the column already exists, so re-running a step can't hurt.
/// </summary>
internal static class Migrator
{
    /// <summary>Schema steps, ascending. Take the next free number for
    /// every new migration; the last one is the version written for a
    /// fresh database.</summary>
    internal static (int Version, string Sql)[] Steps =
    [
        // ---- offers, coupons, loyalty, installments ----
        (2, """
            CREATE TABLE IF NOT EXISTS "Recipes" ("Id" INTEGER NOT NULL CONSTRAINT "PK_Recipes" PRIMARY KEY AUTOINCREMENT, "ProductId" INTEGER NOT NULL, "ComponentId" INTEGER NOT NULL, "Qty" TEXT NOT NULL, "Notes" TEXT NULL);
            CREATE INDEX IF NOT EXISTS "IX_Recipes_ProductId" ON "Recipes" ("ProductId");
            CREATE TABLE IF NOT EXISTS "Productions" ("Id" INTEGER NOT NULL CONSTRAINT "PK_Productions" PRIMARY KEY AUTOINCREMENT, "Number" TEXT NOT NULL, "ProductId" INTEGER NOT NULL, "Qty" TEXT NOT NULL, "ComponentsCost" TEXT NOT NULL, "ExtraCost" TEXT NOT NULL, "UnitCost" TEXT NOT NULL, "Status" INTEGER NOT NULL, "Notes" TEXT NULL, "CreatedAt" TEXT NOT NULL, "UserName" TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS "Offers" ("Id" INTEGER NOT NULL CONSTRAINT "PK_Offers" PRIMARY KEY AUTOINCREMENT, "Name" TEXT NOT NULL, "Kind" TEXT NOT NULL, "ProductId" INTEGER NULL, "CategoryId" INTEGER NULL, "BuyQty" TEXT NOT NULL, "FreeQty" TEXT NOT NULL, "Percent" TEXT NOT NULL, "Days" TEXT NULL, "TimeFrom" TEXT NULL, "TimeTo" TEXT NULL, "DateFrom" TEXT NULL, "DateTo" TEXT NULL, "IsActive" INTEGER NOT NULL, "CreatedAt" TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS "Coupons" ("Id" INTEGER NOT NULL CONSTRAINT "PK_Coupons" PRIMARY KEY AUTOINCREMENT, "Code" TEXT NOT NULL, "Type" INTEGER NOT NULL, "Value" TEXT NOT NULL, "MinTotal" TEXT NOT NULL, "MaxUses" INTEGER NOT NULL, "Used" INTEGER NOT NULL, "ExpiresAt" TEXT NULL, "IsActive" INTEGER NOT NULL);
            CREATE UNIQUE INDEX IF NOT EXISTS "IX_Coupons_Code" ON "Coupons" ("Code");
            CREATE TABLE IF NOT EXISTS "LoyaltyEntries" ("Id" INTEGER NOT NULL CONSTRAINT "PK_LoyaltyEntries" PRIMARY KEY AUTOINCREMENT, "CustomerId" INTEGER NOT NULL, "InvoiceId" INTEGER NULL, "Kind" TEXT NOT NULL, "Points" TEXT NOT NULL, "Notes" TEXT NULL, "CreatedAt" TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS "IX_LoyaltyEntries_CustomerId" ON "LoyaltyEntries" ("CustomerId");
            CREATE TABLE IF NOT EXISTS "InstallmentPlans" ("Id" INTEGER NOT NULL CONSTRAINT "PK_InstallmentPlans" PRIMARY KEY AUTOINCREMENT, "CustomerId" INTEGER NOT NULL, "InvoiceId" INTEGER NULL, "Number" TEXT NOT NULL, "Total" TEXT NOT NULL, "DownPayment" TEXT NOT NULL, "InterestPct" TEXT NOT NULL, "Count" INTEGER NOT NULL, "EveryMonths" INTEGER NOT NULL, "StartDate" TEXT NOT NULL, "Status" TEXT NOT NULL, "Notes" TEXT NULL, "CreatedAt" TEXT NOT NULL, "UserName" TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS "IX_InstallmentPlans_CustomerId" ON "InstallmentPlans" ("CustomerId");
            CREATE TABLE IF NOT EXISTS "Installments" ("Id" INTEGER NOT NULL CONSTRAINT "PK_Installments" PRIMARY KEY AUTOINCREMENT, "PlanId" INTEGER NOT NULL, "Seq" INTEGER NOT NULL, "DueDate" TEXT NOT NULL, "Amount" TEXT NOT NULL, "Paid" TEXT NOT NULL, "PaidAt" TEXT NULL);
            CREATE INDEX IF NOT EXISTS "IX_Installments_PlanId" ON "Installments" ("PlanId");
            ALTER TABLE "Invoices" ADD COLUMN "PointsRedeemed" TEXT NOT NULL DEFAULT '0';
            ALTER TABLE "Invoices" ADD COLUMN "CouponCode" TEXT NULL
            """),

        // ---- customer multi-address book ----
        (3, """
            CREATE TABLE IF NOT EXISTS "CustomerAddresses" ("Id" INTEGER NOT NULL CONSTRAINT "PK_CustomerAddresses" PRIMARY KEY AUTOINCREMENT, "CustomerId" INTEGER NOT NULL, "Label" TEXT NULL, "Address" TEXT NOT NULL, "CreatedAt" TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS "IX_CustomerAddresses_CustomerId" ON "CustomerAddresses" ("CustomerId")
            """),

        // ---- compatibility: new permissions go to existing roles ----
        (4, """
            UPDATE "Roles" SET "Permissions" = "Permissions" || ',recipes.manage' WHERE ',' || "Permissions" || ',' LIKE '%,products.manage,%' AND ',' || "Permissions" || ',' NOT LIKE '%,recipes.manage,%';
            UPDATE "Roles" SET "Permissions" = "Permissions" || ',loyalty.manage' WHERE ',' || "Permissions" || ',' LIKE '%,settings.manage,%' AND ',' || "Permissions" || ',' NOT LIKE '%,loyalty.manage,%';
            UPDATE "Roles" SET "Permissions" = "Permissions" || ',installments.manage' WHERE ',' || "Permissions" || ',' LIKE '%,customers.manage,%' AND ',' || "Permissions" || ',' NOT LIKE '%,installments.manage,%';
            UPDATE "Roles" SET "Permissions" = "Permissions" || ',procurement.request' WHERE ',' || "Permissions" || ',' LIKE '%,purchases.manage,%' AND ',' || "Permissions" || ',' NOT LIKE '%,procurement.request,%';
            UPDATE "Roles" SET "Permissions" = "Permissions" || ',bi.view' WHERE ',' || "Permissions" || ',' LIKE '%,reports.sales,%' AND ',' || "Permissions" || ',' NOT LIKE '%,bi.view,%'
            """),

        // ---- product images (separate table: keeps the catalog browse
        //      query free of blob pages) ----
        (5, """
            CREATE TABLE IF NOT EXISTS "ProductImages" ("ProductId" INTEGER NOT NULL CONSTRAINT "PK_ProductImages" PRIMARY KEY, "Data" BLOB NOT NULL, "UpdatedAt" TEXT NOT NULL)
            """),

        // ---- subscriptions & service contracts ----
        (6, """
            CREATE TABLE IF NOT EXISTS "Subscriptions" ("Id" INTEGER NOT NULL CONSTRAINT "PK_Subscriptions" PRIMARY KEY AUTOINCREMENT, "CustomerId" INTEGER NOT NULL, "ProductId" INTEGER NULL, "Number" TEXT NOT NULL, "Title" TEXT NOT NULL, "Price" TEXT NOT NULL, "PeriodMonths" INTEGER NOT NULL, "StartDate" TEXT NOT NULL, "NextDue" TEXT NOT NULL, "EndDate" TEXT NULL, "Status" TEXT NOT NULL, "Renewals" INTEGER NOT NULL, "LastInvoiceId" INTEGER NULL, "Notes" TEXT NULL, "CreatedAt" TEXT NOT NULL, "UserName" TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS "IX_Subscriptions_Status_NextDue" ON "Subscriptions" ("Status", "NextDue");
            CREATE INDEX IF NOT EXISTS "IX_Subscriptions_CustomerId" ON "Subscriptions" ("CustomerId");
            CREATE TABLE IF NOT EXISTS "SubscriptionBills" ("Id" INTEGER NOT NULL CONSTRAINT "PK_SubscriptionBills" PRIMARY KEY AUTOINCREMENT, "SubscriptionId" INTEGER NOT NULL, "InvoiceId" INTEGER NOT NULL, "PeriodFrom" TEXT NOT NULL, "PeriodTo" TEXT NOT NULL, "CreatedAt" TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS "IX_SubscriptionBills_SubscriptionId" ON "SubscriptionBills" ("SubscriptionId");
            UPDATE "Roles" SET "Permissions" = "Permissions" || ',subscriptions.manage' WHERE ',' || "Permissions" || ',' LIKE '%,installments.manage,%' AND ',' || "Permissions" || ',' NOT LIKE '%,subscriptions.manage,%'
            """),

        // ---- after-sales service / repair tickets ----
        (7, """
            CREATE TABLE IF NOT EXISTS "RepairOrders" ("Id" INTEGER NOT NULL CONSTRAINT "PK_RepairOrders" PRIMARY KEY AUTOINCREMENT, "CustomerId" INTEGER NOT NULL, "Number" TEXT NOT NULL, "DeviceType" TEXT NOT NULL, "Brand" TEXT NULL, "Model" TEXT NULL, "Serial" TEXT NULL, "Problem" TEXT NOT NULL, "Accessories" TEXT NULL, "ConditionNotes" TEXT NULL, "Diagnosis" TEXT NULL, "Estimate" TEXT NOT NULL, "Deposit" TEXT NOT NULL, "Labor" TEXT NOT NULL, "Technician" TEXT NULL, "Status" TEXT NOT NULL, "DueDate" TEXT NULL, "WarrantyDays" INTEGER NOT NULL, "WarrantyUntil" TEXT NULL, "InvoiceId" INTEGER NULL, "Notes" TEXT NULL, "ReceivedAt" TEXT NOT NULL, "ReadyAt" TEXT NULL, "DeliveredAt" TEXT NULL, "UpdatedAt" TEXT NULL, "UserName" TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS "IX_RepairOrders_Status" ON "RepairOrders" ("Status");
            CREATE INDEX IF NOT EXISTS "IX_RepairOrders_CustomerId" ON "RepairOrders" ("CustomerId");
            CREATE INDEX IF NOT EXISTS "IX_RepairOrders_Serial" ON "RepairOrders" ("Serial");
            CREATE TABLE IF NOT EXISTS "RepairParts" ("Id" INTEGER NOT NULL CONSTRAINT "PK_RepairParts" PRIMARY KEY AUTOINCREMENT, "RepairId" INTEGER NOT NULL, "ProductId" INTEGER NOT NULL, "Qty" TEXT NOT NULL, "UnitPrice" TEXT NOT NULL, "CreatedAt" TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS "IX_RepairParts_RepairId" ON "RepairParts" ("RepairId");
            CREATE TABLE IF NOT EXISTS "RepairEvents" ("Id" INTEGER NOT NULL CONSTRAINT "PK_RepairEvents" PRIMARY KEY AUTOINCREMENT, "RepairId" INTEGER NOT NULL, "Status" TEXT NOT NULL, "Note" TEXT NULL, "UserName" TEXT NOT NULL, "CreatedAt" TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS "IX_RepairEvents_RepairId" ON "RepairEvents" ("RepairId");
            UPDATE "Roles" SET "Permissions" = "Permissions" || ',repairs.manage' WHERE ',' || "Permissions" || ',' LIKE '%,pos.sell,%' AND ',' || "Permissions" || ',' NOT LIKE '%,repairs.manage,%'
            """),

        // ---- HR & payroll + fixed assets ----
        (8, """
            CREATE TABLE IF NOT EXISTS "Employees" ("Id" INTEGER NOT NULL CONSTRAINT "PK_Employees" PRIMARY KEY AUTOINCREMENT, "UserId" INTEGER NULL, "Name" TEXT NOT NULL, "Phone" TEXT NULL, "NationalId" TEXT NULL, "JobTitle" TEXT NULL, "HireDate" TEXT NULL, "ContractType" TEXT NOT NULL, "ContractEnd" TEXT NULL, "BasicSalary" TEXT NOT NULL, "Allowances" TEXT NOT NULL, "Insurance" TEXT NOT NULL, "CommissionPct" TEXT NOT NULL, "WorkDays" INTEGER NOT NULL, "LeaveBalance" TEXT NOT NULL, "Notes" TEXT NULL, "IsActive" INTEGER NOT NULL, "CreatedAt" TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS "Attendances" ("Id" INTEGER NOT NULL CONSTRAINT "PK_Attendances" PRIMARY KEY AUTOINCREMENT, "EmployeeId" INTEGER NOT NULL, "Day" TEXT NOT NULL, "CheckIn" TEXT NULL, "CheckOut" TEXT NULL, "Source" TEXT NOT NULL, "Notes" TEXT NULL);
            CREATE INDEX IF NOT EXISTS "IX_Attendances_EmployeeId_Day" ON "Attendances" ("EmployeeId", "Day");
            CREATE TABLE IF NOT EXISTS "EmployeeLeaves" ("Id" INTEGER NOT NULL CONSTRAINT "PK_EmployeeLeaves" PRIMARY KEY AUTOINCREMENT, "EmployeeId" INTEGER NOT NULL, "Kind" TEXT NOT NULL, "FromDate" TEXT NOT NULL, "ToDate" TEXT NOT NULL, "Days" TEXT NOT NULL, "Notes" TEXT NULL, "CreatedAt" TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS "IX_EmployeeLeaves_EmployeeId" ON "EmployeeLeaves" ("EmployeeId");
            CREATE TABLE IF NOT EXISTS "HrMoves" ("Id" INTEGER NOT NULL CONSTRAINT "PK_HrMoves" PRIMARY KEY AUTOINCREMENT, "EmployeeId" INTEGER NOT NULL, "Kind" TEXT NOT NULL, "Amount" TEXT NOT NULL, "Date" TEXT NOT NULL, "AccountId" INTEGER NULL, "PayrollId" INTEGER NULL, "Notes" TEXT NULL, "CreatedAt" TEXT NOT NULL, "UserName" TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS "IX_HrMoves_EmployeeId_Date" ON "HrMoves" ("EmployeeId", "Date");
            CREATE TABLE IF NOT EXISTS "Payrolls" ("Id" INTEGER NOT NULL CONSTRAINT "PK_Payrolls" PRIMARY KEY AUTOINCREMENT, "Period" TEXT NOT NULL, "Status" TEXT NOT NULL, "Total" TEXT NOT NULL, "AccountId" INTEGER NULL, "PaidAt" TEXT NULL, "CreatedAt" TEXT NOT NULL, "UserName" TEXT NOT NULL);
            CREATE UNIQUE INDEX IF NOT EXISTS "IX_Payrolls_Period" ON "Payrolls" ("Period");
            CREATE TABLE IF NOT EXISTS "PayrollLines" ("Id" INTEGER NOT NULL CONSTRAINT "PK_PayrollLines" PRIMARY KEY AUTOINCREMENT, "PayrollId" INTEGER NOT NULL, "EmployeeId" INTEGER NOT NULL, "Basic" TEXT NOT NULL, "Allowances" TEXT NOT NULL, "Bonus" TEXT NOT NULL, "Commission" TEXT NOT NULL, "Deductions" TEXT NOT NULL, "Absence" TEXT NOT NULL, "Advances" TEXT NOT NULL, "Insurance" TEXT NOT NULL, "Net" TEXT NOT NULL, "DaysAbsent" TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS "IX_PayrollLines_PayrollId" ON "PayrollLines" ("PayrollId");
            CREATE TABLE IF NOT EXISTS "FixedAssets" ("Id" INTEGER NOT NULL CONSTRAINT "PK_FixedAssets" PRIMARY KEY AUTOINCREMENT, "Code" TEXT NOT NULL, "Name" TEXT NOT NULL, "Category" TEXT NOT NULL, "Serial" TEXT NULL, "Location" TEXT NULL, "Custodian" TEXT NULL, "PurchaseDate" TEXT NOT NULL, "Cost" TEXT NOT NULL, "Salvage" TEXT NOT NULL, "LifeMonths" INTEGER NOT NULL, "AccountId" INTEGER NULL, "Status" TEXT NOT NULL, "DisposedAt" TEXT NULL, "DisposalPrice" TEXT NOT NULL, "DisposalAccountId" INTEGER NULL, "Notes" TEXT NULL, "CreatedAt" TEXT NOT NULL, "UserName" TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS "IX_FixedAssets_Status" ON "FixedAssets" ("Status");
            CREATE TABLE IF NOT EXISTS "AssetDepreciations" ("Id" INTEGER NOT NULL CONSTRAINT "PK_AssetDepreciations" PRIMARY KEY AUTOINCREMENT, "AssetId" INTEGER NOT NULL, "Period" TEXT NOT NULL, "Amount" TEXT NOT NULL, "CreatedAt" TEXT NOT NULL);
            CREATE UNIQUE INDEX IF NOT EXISTS "IX_AssetDepreciations_AssetId_Period" ON "AssetDepreciations" ("AssetId", "Period");
            UPDATE "Roles" SET "Permissions" = "Permissions" || ',hr.view,hr.manage,assets.manage' WHERE ',' || "Permissions" || ',' LIKE '%,accounts.manage,%' AND ',' || "Permissions" || ',' NOT LIKE '%,hr.manage,%';
            UPDATE "Roles" SET "Permissions" = "Permissions" || ',hr.view' WHERE ',' || "Permissions" || ',' LIKE '%,products.manage,%' AND ',' || "Permissions" || ',' NOT LIKE '%,hr.view,%'
            """),

        // ---- medical: booking queues + consultation history ----
        (9, """
            CREATE TABLE IF NOT EXISTS "BookingProviders" ("Id" INTEGER NOT NULL CONSTRAINT "PK_BookingProviders" PRIMARY KEY AUTOINCREMENT, "Name" TEXT NOT NULL, "Title" TEXT NULL, "Fee" TEXT NOT NULL, "FollowupFee" TEXT NOT NULL, "FollowupDays" INTEGER NOT NULL, "SlotMinutes" INTEGER NOT NULL, "Days" TEXT NOT NULL, "StartTime" TEXT NOT NULL, "EndTime" TEXT NOT NULL, "MaxPerDay" INTEGER NOT NULL, "IsActive" INTEGER NOT NULL, "SortOrder" INTEGER NOT NULL, "CreatedAt" TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS "Bookings" ("Id" INTEGER NOT NULL CONSTRAINT "PK_Bookings" PRIMARY KEY AUTOINCREMENT, "CustomerId" INTEGER NOT NULL, "ProviderId" INTEGER NOT NULL, "Number" TEXT NOT NULL, "Day" TEXT NOT NULL, "StartTime" TEXT NOT NULL, "Duration" INTEGER NOT NULL, "QueueNo" INTEGER NOT NULL, "Kind" TEXT NOT NULL, "Service" TEXT NULL, "Fee" TEXT NOT NULL, "Status" TEXT NOT NULL, "InvoiceId" INTEGER NULL, "Paid" TEXT NOT NULL, "Notes" TEXT NULL, "ArrivedAt" TEXT NULL, "StartedAt" TEXT NULL, "FinishedAt" TEXT NULL, "CreatedAt" TEXT NOT NULL, "UpdatedAt" TEXT NULL, "UserName" TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS "IX_Bookings_Day_ProviderId" ON "Bookings" ("Day", "ProviderId");
            CREATE INDEX IF NOT EXISTS "IX_Bookings_CustomerId" ON "Bookings" ("CustomerId");
            CREATE TABLE IF NOT EXISTS "PatientProfiles" ("Id" INTEGER NOT NULL CONSTRAINT "PK_PatientProfiles" PRIMARY KEY AUTOINCREMENT, "CustomerId" INTEGER NOT NULL, "BirthDate" TEXT NULL, "Gender" TEXT NULL, "BloodType" TEXT NULL, "Allergies" TEXT NULL, "Chronic" TEXT NULL, "Medications" TEXT NULL, "Notes" TEXT NULL, "UpdatedAt" TEXT NULL);
            CREATE UNIQUE INDEX IF NOT EXISTS "IX_PatientProfiles_CustomerId" ON "PatientProfiles" ("CustomerId");
            CREATE TABLE IF NOT EXISTS "Visits" ("Id" INTEGER NOT NULL CONSTRAINT "PK_Visits" PRIMARY KEY AUTOINCREMENT, "CustomerId" INTEGER NOT NULL, "BookingId" INTEGER NULL, "ProviderId" INTEGER NULL, "ProviderName" TEXT NULL, "VisitAt" TEXT NOT NULL, "Complaint" TEXT NULL, "Vitals" TEXT NULL, "Examination" TEXT NULL, "Diagnosis" TEXT NULL, "Tests" TEXT NULL, "Advice" TEXT NULL, "FollowupDate" TEXT NULL, "CreatedAt" TEXT NOT NULL, "UpdatedAt" TEXT NULL, "UserName" TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS "IX_Visits_CustomerId_VisitAt" ON "Visits" ("CustomerId", "VisitAt");
            CREATE INDEX IF NOT EXISTS "IX_Visits_BookingId" ON "Visits" ("BookingId");
            CREATE TABLE IF NOT EXISTS "RxItems" ("Id" INTEGER NOT NULL CONSTRAINT "PK_RxItems" PRIMARY KEY AUTOINCREMENT, "VisitId" INTEGER NOT NULL, "SortOrder" INTEGER NOT NULL, "Drug" TEXT NOT NULL, "Dose" TEXT NULL, "Frequency" TEXT NULL, "Duration" TEXT NULL, "Notes" TEXT NULL);
            CREATE INDEX IF NOT EXISTS "IX_RxItems_VisitId" ON "RxItems" ("VisitId");
            UPDATE "Roles" SET "Permissions" = "Permissions" || ',bookings.manage' WHERE ',' || "Permissions" || ',' LIKE '%,pos.sell,%' AND ',' || "Permissions" || ',' NOT LIKE '%,bookings.manage,%'
            """),

        // ---- properties & rentals ----
        (10, """
            CREATE TABLE IF NOT EXISTS "RentUnits" ("Id" INTEGER NOT NULL CONSTRAINT "PK_RentUnits" PRIMARY KEY AUTOINCREMENT, "Code" TEXT NULL, "Name" TEXT NOT NULL, "Kind" TEXT NOT NULL, "Location" TEXT NULL, "Description" TEXT NULL, "Rate" TEXT NOT NULL, "RatePeriod" TEXT NOT NULL, "Deposit" TEXT NOT NULL, "Status" TEXT NOT NULL, "Notes" TEXT NULL, "CreatedAt" TEXT NOT NULL, "UpdatedAt" TEXT NULL);
            CREATE INDEX IF NOT EXISTS "IX_RentUnits_Status" ON "RentUnits" ("Status");
            CREATE TABLE IF NOT EXISTS "RentContracts" ("Id" INTEGER NOT NULL CONSTRAINT "PK_RentContracts" PRIMARY KEY AUTOINCREMENT, "UnitId" INTEGER NOT NULL, "CustomerId" INTEGER NOT NULL, "Number" TEXT NOT NULL, "StartDate" TEXT NOT NULL, "EndDate" TEXT NOT NULL, "Period" TEXT NOT NULL, "Rent" TEXT NOT NULL, "Billing" TEXT NOT NULL, "Deposit" TEXT NOT NULL, "DepositPaid" TEXT NOT NULL, "DepositAccountId" INTEGER NULL, "DepositRefunded" TEXT NOT NULL, "DepositApplied" TEXT NOT NULL, "DepositKept" TEXT NOT NULL, "Status" TEXT NOT NULL, "CheckinNotes" TEXT NULL, "CheckoutNotes" TEXT NULL, "Notes" TEXT NULL, "EndedAt" TEXT NULL, "CreatedAt" TEXT NOT NULL, "UpdatedAt" TEXT NULL, "UserName" TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS "IX_RentContracts_Status_EndDate" ON "RentContracts" ("Status", "EndDate");
            CREATE INDEX IF NOT EXISTS "IX_RentContracts_UnitId" ON "RentContracts" ("UnitId");
            CREATE INDEX IF NOT EXISTS "IX_RentContracts_CustomerId" ON "RentContracts" ("CustomerId");
            CREATE TABLE IF NOT EXISTS "RentBills" ("Id" INTEGER NOT NULL CONSTRAINT "PK_RentBills" PRIMARY KEY AUTOINCREMENT, "ContractId" INTEGER NOT NULL, "Seq" INTEGER NOT NULL, "Kind" TEXT NOT NULL, "Description" TEXT NULL, "PeriodFrom" TEXT NULL, "PeriodTo" TEXT NULL, "DueDate" TEXT NOT NULL, "Amount" TEXT NOT NULL, "Status" TEXT NOT NULL, "InvoiceId" INTEGER NULL, "CreatedAt" TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS "IX_RentBills_ContractId" ON "RentBills" ("ContractId");
            CREATE INDEX IF NOT EXISTS "IX_RentBills_Status_DueDate" ON "RentBills" ("Status", "DueDate");
            CREATE TABLE IF NOT EXISTS "RentMaints" ("Id" INTEGER NOT NULL CONSTRAINT "PK_RentMaints" PRIMARY KEY AUTOINCREMENT, "UnitId" INTEGER NOT NULL, "ContractId" INTEGER NULL, "Number" TEXT NOT NULL, "Title" TEXT NOT NULL, "Details" TEXT NULL, "Priority" TEXT NOT NULL, "Status" TEXT NOT NULL, "ReportedBy" TEXT NULL, "Assignee" TEXT NULL, "BlocksUnit" INTEGER NOT NULL, "ReportedAt" TEXT NOT NULL, "DoneAt" TEXT NULL, "Notes" TEXT NULL, "UserName" TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS "IX_RentMaints_Status" ON "RentMaints" ("Status");
            CREATE TABLE IF NOT EXISTS "RentCosts" ("Id" INTEGER NOT NULL CONSTRAINT "PK_RentCosts" PRIMARY KEY AUTOINCREMENT, "UnitId" INTEGER NOT NULL, "MaintId" INTEGER NULL, "ContractId" INTEGER NULL, "Date" TEXT NOT NULL, "Amount" TEXT NOT NULL, "Description" TEXT NULL, "ExpenseId" INTEGER NULL, "BillId" INTEGER NULL, "CreatedAt" TEXT NOT NULL, "UserName" TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS "IX_RentCosts_UnitId_Date" ON "RentCosts" ("UnitId", "Date");
            UPDATE "Roles" SET "Permissions" = "Permissions" || ',rentals.manage' WHERE (',' || "Permissions" || ',' LIKE '%,accounts.manage,%' OR ',' || "Permissions" || ',' LIKE '%,products.manage,%') AND ',' || "Permissions" || ',' NOT LIKE '%,rentals.manage,%'
            """),

        // ---- price lists + serial numbers + landed cost ----
        (11, """
            CREATE TABLE IF NOT EXISTS "PriceLists" ("Id" INTEGER NOT NULL CONSTRAINT "PK_PriceLists" PRIMARY KEY AUTOINCREMENT, "Name" TEXT NOT NULL, "Percent" TEXT NOT NULL, "IsActive" INTEGER NOT NULL, "CreatedAt" TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS "PriceListItems" ("Id" INTEGER NOT NULL CONSTRAINT "PK_PriceListItems" PRIMARY KEY AUTOINCREMENT, "ListId" INTEGER NOT NULL, "ProductId" INTEGER NOT NULL, "Price" TEXT NOT NULL, "PackPrice" TEXT NOT NULL);
            CREATE UNIQUE INDEX IF NOT EXISTS "IX_PriceListItems_ListId_ProductId" ON "PriceListItems" ("ListId", "ProductId");
            CREATE TABLE IF NOT EXISTS "ProductSerials" ("Id" INTEGER NOT NULL CONSTRAINT "PK_ProductSerials" PRIMARY KEY AUTOINCREMENT, "ProductId" INTEGER NOT NULL, "Serial" TEXT NOT NULL, "Status" TEXT NOT NULL, "PurchaseInvoiceId" INTEGER NULL, "SaleInvoiceId" INTEGER NULL, "CustomerId" INTEGER NULL, "PurchasedAt" TEXT NULL, "SoldAt" TEXT NULL);
            CREATE UNIQUE INDEX IF NOT EXISTS "IX_ProductSerials_ProductId_Serial" ON "ProductSerials" ("ProductId", "Serial");
            CREATE INDEX IF NOT EXISTS "IX_ProductSerials_Serial" ON "ProductSerials" ("Serial");
            ALTER TABLE "Customers" ADD COLUMN "PriceListId" INTEGER NULL;
            ALTER TABLE "Products" ADD COLUMN "TrackSerial" INTEGER NOT NULL DEFAULT 0;
            ALTER TABLE "Invoices" ADD COLUMN "LandedCost" TEXT NOT NULL DEFAULT '0'
            """),

        // ---- optical (prescription + frame orders) ----
        (12, """
            CREATE TABLE IF NOT EXISTS "OpticalRxs" ("Id" INTEGER NOT NULL CONSTRAINT "PK_OpticalRxs" PRIMARY KEY AUTOINCREMENT, "CustomerId" INTEGER NOT NULL, "Date" TEXT NOT NULL, "Doctor" TEXT NULL, "OdSph" TEXT NULL, "OdCyl" TEXT NULL, "OdAxis" TEXT NULL, "OdAdd" TEXT NULL, "OsSph" TEXT NULL, "OsCyl" TEXT NULL, "OsAxis" TEXT NULL, "OsAdd" TEXT NULL, "Pd" TEXT NULL, "Notes" TEXT NULL, "CreatedAt" TEXT NOT NULL, "UserName" TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS "IX_OpticalRxs_CustomerId" ON "OpticalRxs" ("CustomerId");
            CREATE TABLE IF NOT EXISTS "OpticalOrders" ("Id" INTEGER NOT NULL CONSTRAINT "PK_OpticalOrders" PRIMARY KEY AUTOINCREMENT, "Number" TEXT NOT NULL, "CustomerId" INTEGER NOT NULL, "RxId" INTEGER NULL, "FrameProductId" INTEGER NULL, "FrameDesc" TEXT NULL, "LensType" TEXT NOT NULL, "LensDesc" TEXT NULL, "LensPrice" TEXT NOT NULL, "LabName" TEXT NULL, "Status" TEXT NOT NULL, "DueDate" TEXT NULL, "InvoiceId" INTEGER NULL, "Total" TEXT NOT NULL, "Deposit" TEXT NOT NULL, "Notes" TEXT NULL, "DeliveredAt" TEXT NULL, "CreatedAt" TEXT NOT NULL, "UserName" TEXT NOT NULL);
            CREATE INDEX IF NOT EXISTS "IX_OpticalOrders_Status" ON "OpticalOrders" ("Status");
            UPDATE "Roles" SET "Permissions" = "Permissions" || ',optical.manage' WHERE ',' || "Permissions" || ',' LIKE '%,pos.sell,%' AND ',' || "Permissions" || ',' NOT LIKE '%,optical.manage,%'
            """),

        // ---- cashier shifts ----
        (13, """
            CREATE TABLE IF NOT EXISTS "Shifts" ("Id" INTEGER NOT NULL CONSTRAINT "PK_Shifts" PRIMARY KEY AUTOINCREMENT, "Number" INTEGER NOT NULL, "UserId" INTEGER NOT NULL, "UserName" TEXT NOT NULL, "AccountId" INTEGER NULL, "Status" INTEGER NOT NULL, "OpenedAt" TEXT NOT NULL, "OpeningFloat" TEXT NOT NULL, "OpenNotes" TEXT NULL, "ClosedAt" TEXT NULL, "ClosedById" INTEGER NULL, "ClosedBy" TEXT NULL, "ExpectedCash" TEXT NOT NULL, "CountedCash" TEXT NOT NULL, "CashDiff" TEXT NOT NULL, "SalesTotal" TEXT NOT NULL, "InvoiceCount" INTEGER NOT NULL, "TotalsJson" TEXT NULL, "DenomsJson" TEXT NULL, "CloseNotes" TEXT NULL);
            CREATE INDEX IF NOT EXISTS "IX_Shifts_UserId_Status" ON "Shifts" ("UserId", "Status");
            ALTER TABLE "Invoices" ADD COLUMN "ShiftId" INTEGER NULL;
            ALTER TABLE "AccountMoves" ADD COLUMN "ShiftId" INTEGER NULL;
            CREATE INDEX IF NOT EXISTS "IX_Invoices_ShiftId" ON "Invoices" ("ShiftId");
            CREATE INDEX IF NOT EXISTS "IX_AccountMoves_ShiftId" ON "AccountMoves" ("ShiftId");
            UPDATE "Roles" SET "Permissions" = "Permissions" || ',shift.manage' WHERE (',' || "Permissions" || ',' LIKE '%,accounts.manage,%' OR ',' || "Permissions" || ',' LIKE '%,products.manage,%') AND ',' || "Permissions" || ',' NOT LIKE '%,shift.manage,%'
            """),

        // ---- product variants: sub-items grouped under a parent ----
        (14, """
            ALTER TABLE "Products" ADD COLUMN "ParentId" INTEGER NULL;
            ALTER TABLE "Products" ADD COLUMN "VariantOpts" TEXT NULL;
            CREATE INDEX IF NOT EXISTS "IX_Products_ParentId" ON "Products" ("ParentId")
            """),
    ];

    /// <summary>
    /// Anchored with ^, so it matches only at the start of a statement; this works because
    /// Statements trims each piece first. Group 1 captures the table and group 2 the column, each
    /// with optional double quotes. Because \w+ accepts only letters, digits and underscore, a name
    /// with other characters is not recognised, and its statement runs without the existence check.
    /// Example: ALTER TABLE "Invoices" ADD COLUMN "ShiftId" INTEGER NULL gives ("Invoices",
    /// "ShiftId"). IgnoreCase lets lower-case keywords match as well.
    /// </summary>
    private static readonly Regex AddColumnRe = new(
        @"^ALTER\s+TABLE\s+""?(\w+)""?\s+ADD\s+COLUMN\s+""?(\w+)""?",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Two paths. A database with no SchemaVersion row only gets the row, and no step SQL runs.
    /// Otherwise every step above the stored number runs, in ascending order. If any statement
    /// throws, the exception leaves Apply before Commit, and disposing the transaction rolls back
    /// that step and its version write together. Steps committed earlier stay, so the next call
    /// resumes after the last committed version.
    /// </summary>
    public static void Apply(AppDbContext db)
    {
        // Settings is looked up by its key string. Find returns an already-tracked entity if the
        // context holds one, and otherwise queries the table.
        var setting = db.Settings.Find("SchemaVersion");
        if (setting is null)
        {
            // This value must equal the Version of the last entry in Steps. If it is lower, a
            // fresh database would later re-run steps it does not need. If it is higher, a fresh
            // database would skip steps it does need.
            db.Settings.Add(new Setting { Key = "SchemaVersion", Value = Db.SchemaVersion.ToString() });
            // Writes the new row at once, so the next start takes the upgrade path and compares
            // against this number.
            db.SaveChanges();
            // Returning here skips the step loop completely. A database without the row therefore
            // never runs any Steps SQL, even the oldest steps.
            return;
        }

        // A Value that does not parse as an integer counts as version 1, so every step from 2 up
        // runs. Example: Value "abc" gives current 1, and steps 2 through 14 all run. The IF NOT
        // EXISTS clauses, the column check below and the NOT LIKE guards in the role updates keep
        // that re-run from failing or granting a permission twice.
        var current = int.TryParse(setting.Value, out var v) ? v : 1;
        // The cast assumes the context is configured for SQLite; any other provider's connection
        // would throw InvalidCastException here. From this point on, all statements run as raw
        // commands on this connection rather than through the change tracker.
        var conn = (SqliteConnection)db.Database.GetDbConnection();
        // Raw commands need an open connection. One that is already open is reused as is.
        if (conn.State != System.Data.ConnectionState.Open) conn.Open();

        // Step order matters because later steps build on earlier ones. For example, step 6 grants
        // subscriptions.manage to roles holding installments.manage, which step 4 grants from
        // customers.manage. OrderBy reads the whole filtered list before the first step runs, so
        // the set of steps visited is fixed at that moment.
        foreach (var step in Steps.Where(s => s.Version > current).OrderBy(s => s.Version))
        {
            // One transaction per step. A failure partway through a step leaves none of that
            // step's tables, columns or role changes behind, and the stored version unchanged.
            using var tx = conn.BeginTransaction();
            // Splitting happens on every semicolon, so step SQL must not contain a semicolon
            // inside a string literal or identifier; such a statement would be cut in two.
            foreach (var stmt in Statements(step.Sql))
            {
                // Null for every statement that is not an ADD COLUMN, and those statements always
                // run.
                var add = AddColumn(stmt);
                // SQLite has no ADD COLUMN IF NOT EXISTS and reports an error for a duplicate
                // column, so the column is looked up first. The check runs inside the same
                // transaction, so it also sees a column added earlier in the same step.
                if (add is { } a && ColumnExists(conn, tx, a.Table, a.Column)) continue;
                // CREATE statements rely on IF NOT EXISTS to be repeatable. The role UPDATEs wrap
                // Permissions in commas so LIKE matches whole entries only. Example:
                // "pos.sell,products.manage" becomes ",pos.sell,products.manage,", which matches
                // '%,products.manage,%', and ',recipes.manage' is appended once; the NOT LIKE test
                // then blocks a second append. In LIKE the dot is literal, but an underscore in a
                // permission name would match any single character.
                Exec(conn, tx, stmt);
            }
            // The version is written in the same transaction as the step, so the stored number and
            // the schema always change together. The number goes in as a quoted string literal,
            // matching the text Value the Setting entity holds and that ReadVersion reads back
            // with "as string". step.Version is an int, so the interpolated text contains only
            // digits and an optional sign.
            Exec(conn, tx, $"UPDATE \"Settings\" SET \"Value\" = '{step.Version}' WHERE \"Key\" = 'SchemaVersion'");
            // Until this commit, none of the step's changes are visible in the file. Only after it
            // does the loop move on to the next step.
            tx.Commit();
            // Tracks the last committed version while the loop runs.
            current = step.Version;
        }
        // The version row was changed by raw SQL that the change tracker did not see. Reloading
        // makes the tracked Setting hold the new Value for any later read through this context.
        db.Entry(setting).Reload();
    }

    /// <summary>
    /// Splits a step script into single statements. Example: "A;\n B\n" gives "A" and "B"; pieces
    /// left empty after trimming, such as after a trailing semicolon, are dropped. Trimming is also
    /// what lets AddColumnRe's ^ anchor match an ALTER on a following line.
    /// </summary>
    private static IEnumerable<string> Statements(string sql) =>
        sql.Split(';').Select(s => s.Trim()).Where(s => s.Length > 0);

    /// <summary>Returns (table, column) when the statement is ADD COLUMN.</summary>
    private static (string Table, string Column)? AddColumn(string sql)
    {
        // Match tests the regex against the start of the statement, since the pattern is anchored
        // there; text after the column name, such as the type and DEFAULT, is ignored.
        var m = AddColumnRe.Match(sql);
        return m.Success ? (m.Groups[1].Value, m.Groups[2].Value) : null;
    }

    private static bool ColumnExists(SqliteConnection conn, SqliteTransaction tx, string table, string column)
    {
        // Each call creates and disposes its own command, so nothing is shared between checks.
        using var cmd = conn.CreateCommand();
        // Microsoft.Data.Sqlite requires a command on a connection with an open transaction to be
        // given that transaction, and throws otherwise.
        cmd.Transaction = tx;
        // The table name is placed in the SQL text inside single quotes, with any single quote
        // doubled so the literal stays closed. Only the column name is sent as a bound parameter.
        cmd.CommandText = $"SELECT COUNT(*) FROM pragma_table_info('{table.Replace("'", "''")}') WHERE name = $c";
        cmd.Parameters.AddWithValue("$c", column);
        // COUNT(*) always returns one row. ExecuteScalar gives it back as a 64-bit integer, which
        // Convert.ToInt32 narrows for the comparison.
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Runs one statement inside the step's transaction and returns nothing. Any SQLite error
    /// propagates to Apply, which then leaves the step uncommitted.
    /// </summary>
    private static void Exec(SqliteConnection conn, SqliteTransaction tx, string sql)
    {
        using var cmd = conn.CreateCommand();
        // Required here for the same reason as in ColumnExists: a command on this connection must
        // carry the open transaction.
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        // The affected-row count is discarded; success is judged only by the absence of an
        // exception.
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads the stored version without a context or transaction. The caller must pass a connection
    /// that is already open, and the Settings table must exist.
    /// </summary>
    public static int ReadVersion(SqliteConnection connection)
    {
        // No Transaction is set, so this is meant for a connection with no transaction open.
        using var cmd = connection.CreateCommand();
        // Selects the single Value stored under the SchemaVersion key; no row gives an empty
        // result.
        cmd.CommandText = "SELECT Value FROM Settings WHERE Key = 'SchemaVersion'";
        // A missing row makes ExecuteScalar return null, and a non-text value makes "as string"
        // null; TryParse fails in both cases and the result is 1. Unlike Apply, which treats a
        // missing row as fully current, this method reports 1. Example: a Value of "14" returns
        // 14.
        return int.TryParse(cmd.ExecuteScalar() as string, out var v) ? v : 1;
    }
}
