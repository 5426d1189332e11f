/*
 * Builds the tax summary and the cash closing for a period, plus the current customer and supplier
 * balance lists. TaxSummary nets signed invoice lines per tax rate for sales and for purchases,
 * then reports output tax minus input tax. CashClosing splits money movements into cash, card and
 * transfer columns and keeps running totals through AddRow. The balance reports take summaries
 * from CustomerService and SupplierService, keep non-zero balances and sort them highest first.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;

namespace Seldazo.Core.Services;

public static partial class ReportService
{
    private static (DataTable Table, List<SummaryItem> Summary) TaxSummary(AppDbContext db, DateTime start, DateTime end)
    {
        var invs = Invoices(db, start, end, InvoiceType.Sale, InvoiceType.SaleReturn, InvoiceType.Purchase, InvoiceType.PurchaseReturn);
        var t = NewTable((L.T("البيان"), typeof(string)), (L.T("النسبة %"), typeof(decimal)), (L.T("الصافي قبل الضريبة"), typeof(decimal)), (L.T("الضريبة"), typeof(decimal)));
        decimal outTax = 0, inTax = 0;
        (string label, bool sales)[] groups = [(L.T("مبيعات"), true), (L.T("مشتريات"), false)];
        // Sales rows come first, then purchases, each ordered by tax rate from highest down. Sign
        // makes returns reduce net and tax, and each rate's tax also goes into the output or the
        // input total.
        foreach (var grp in groups)
            foreach (var rateGroup in Signed(invs.Where(i => i.IsSaleSide == grp.sales)).ToList().GroupBy(x => x.Line.TaxRate).OrderByDescending(g => g.Key))
            {
                var tax = rateGroup.Sum(x => x.Line.TaxAmount * x.Sign);
                t.Rows.Add(grp.label, rateGroup.Key, rateGroup.Sum(x => x.Line.NetAmount * x.Sign), tax);
                if (grp.sales) outTax += tax; else inTax += tax;
            }
        // Example: output tax 150 and input tax 90 leave 60 due.
        return (t, [new(L.T("ضريبة المبيعات (مخرجات)"), M(outTax), false), new(L.T("ضريبة المشتريات (مدخلات)"), M(inTax), false), new(L.T("الصافي المستحق"), M(outTax - inTax), true)]);
    }

    private static (DataTable, List<SummaryItem>) CashClosing(AppDbContext db, DateTime start, DateTime end)
    {
        // Only active invoices count. Customer payments exclude opening and adjustment entries,
        // and supplier moves are account moves whose Kind is supplier.
        var invs = db.Invoices.AsNoTracking().Where(i => i.CreatedAt >= start && i.CreatedAt < end && i.Status == InvoiceStatus.Active).ToList();
        var pays = db.CustomerPayments.AsNoTracking().Where(p => p.Date >= start && p.Date < end && p.Method != PaymentMethod.Opening && p.Method != PaymentMethod.Adjust).ToList();
        var exps = db.Expenses.AsNoTracking().Where(e => e.Date >= start && e.Date < end).ToList();
        var sup = db.AccountMoves.AsNoTracking().Where(m => m.CreatedAt >= start && m.CreatedAt < end && m.Kind == "supplier").ToList();
        var accTypes = db.Accounts.AsNoTracking().ToDictionary(a => a.Id, a => a.Type);

        var t = NewTable((L.T("البيان"), typeof(string)), (L.T("نقدي"), typeof(decimal)), (L.T("فيزا"), typeof(decimal)), (L.T("تحويل/محفظة"), typeof(decimal)), (L.T("الإجمالي"), typeof(decimal)));
        decimal cashTotal = 0, cardTotal = 0, transferTotal = 0;
        // Every row goes through AddRow so the column totals stay in step with the net row; calling
        // t.Rows.Add directly would leave a row out of the net.
        void AddRow(string label, decimal cash, decimal card, decimal transfer) { t.Rows.Add(label, cash, card, transfer, cash + card + transfer); cashTotal += cash; cardTotal += card; transferTotal += transfer; }
        // Each of the four invoice types gets a row even when it has no invoices. The sign prefix
        // comes from the first invoice's MoneyIn, and an empty type shows (−).
        foreach (var type in new[] { InvoiceType.Sale, InvoiceType.SaleReturn, InvoiceType.Purchase, InvoiceType.PurchaseReturn })
        {
            var g = invs.Where(i => i.Type == type).ToList();
            AddRow((g.Count > 0 && g[0].MoneyIn ? "(+) " : "(−) ") + Display.Of(type), g.Sum(i => i.PaidCash), g.Sum(i => i.PaidCard), g.Sum(i => i.PaidTransfer));
        }
        decimal PaymentsBy(PaymentMethod m) => pays.Where(p => p.Method == m).Sum(p => p.Amount);
        AddRow(L.T("(+) تحصيلات آجل العملاء"), PaymentsBy(PaymentMethod.Cash), PaymentsBy(PaymentMethod.Card), PaymentsBy(PaymentMethod.Transfer));
        // Expenses are negated per payment method, so they reduce each column's total.
        AddRow(L.T("(−) المصروفات"), -exps.Where(e => e.Method == PaymentMethod.Cash).Sum(e => e.Amount), -exps.Where(e => e.Method == PaymentMethod.Card).Sum(e => e.Amount), -exps.Where(e => e.Method == PaymentMethod.Transfer).Sum(e => e.Amount));
        // A supplier move is placed in a column by the type of the account it was paid from; its
        // signed amount makes payments negative and refunds positive. A move whose account id is
        // missing from the dictionary falls to the default AccountType.
        decimal SupplierMovesBy(params AccountType[] types) => sup.Where(m => types.Contains(accTypes.GetValueOrDefault(m.AccountId))).Sum(m => m.Amount);
        // Bank accounts fill the card column and wallets fill the transfer column; moves on
        // accounts of any other type appear in no column.
        AddRow(L.T("(−/+) دفعات الموردين"), SupplierMovesBy(AccountType.Cash), SupplierMovesBy(AccountType.Bank), SupplierMovesBy(AccountType.Wallet));
        // The net row is added directly rather than through AddRow, so it does not add to the
        // totals it shows.
        t.Rows.Add(L.T("= الصافي"), cashTotal, cardTotal, transferTotal, cashTotal + cardTotal + transferTotal);

        // Drawer cash is the cash column's net, and new credit sums CreditAmount over sales only.
        // The next two items and the invoice count cover every loaded invoice type.
        return (t, [new(L.T("صافي النقدية في الدرج"), M(cashTotal), true),
                    new(L.T("آجل جديد على العملاء"), M(invs.Where(i => i.Type == InvoiceType.Sale).Sum(i => i.CreditAmount)), false),
                    new(L.T("مبيعات تمارا (مستحقة من الشركة)"), M(invs.Sum(i => i.PaidTamara)), false),
                    new(L.T("مبيعات تابي (مستحقة من الشركة)"), M(invs.Sum(i => i.PaidTabby)), false),
                    new(L.T("عدد الفواتير"), invs.Count.ToString(), false)]);
    }

    private static (DataTable, List<SummaryItem>) CustomerBalances()
    {
        // Customers with a zero balance are dropped, and the total adds every remaining balance,
        // so negative balances reduce it.
        var rows = CustomerService.GetSummaries(null).Where(c => c.Balance != 0).OrderByDescending(c => c.Balance).ToList();
        var t = NewTable((L.T("العميل"), typeof(string)), (L.T("الهاتف"), typeof(string)), (L.T("عدد الفواتير"), typeof(int)), (L.T("إجمالي المشتريات"), typeof(decimal)), (L.T("الرصيد المستحق"), typeof(decimal)), (L.T("آخر زيارة"), typeof(string)));
        foreach (var r in rows)
            t.Rows.Add(r.Customer.Name, r.Customer.Phone ?? "", r.InvoicesCount, r.TotalPurchases, r.Balance, r.LastVisit?.ToString("yyyy/MM/dd") ?? "");
        return (t, [new(L.T("إجمالي المستحق"), M(rows.Sum(r => r.Balance)), true), new(L.T("عدد العملاء"), rows.Count.ToString(), false)]);
    }

    private static (DataTable, List<SummaryItem>) SupplierBalances()
    {
        var rows = SupplierService.GetSummaries(null, true).Where(s => s.Balance != 0).OrderByDescending(s => s.Balance).ToList();
        var t = NewTable((L.T("المورد"), typeof(string)), (L.T("الهاتف"), typeof(string)), (L.T("عدد الفواتير"), typeof(int)), (L.T("إجمالي المشتريات"), typeof(decimal)), (L.T("الرصيد"), typeof(decimal)), (L.T("الحالة"), typeof(string)));
        foreach (var r in rows)
            t.Rows.Add(r.Name, r.Supplier.Phone ?? "", r.Invoices, r.Purchases, r.Balance, r.BalanceText);
        // Positive balances are summed in the first item and negative ones are negated into the
        // second, so balances of 500 and −120 give 500 and 120.
        return (t, [new(L.T("المستحق للموردين"), M(rows.Where(s => s.Balance > 0).Sum(s => s.Balance)), true),
                    new(L.T("مستحق لنا عند الموردين"), M(-rows.Where(s => s.Balance < 0).Sum(s => s.Balance)), false)]);
    }

    public sealed partial record ProfitAndLossData(decimal GrossSales, decimal Discounts, decimal Returns, decimal NetSales, decimal Cost,
        decimal GrossProfit, decimal ServiceAndDelivery, decimal StockLosses, decimal TotalExpenses, decimal NetProfit,
        decimal TaxCollected, decimal Purchases, List<(string Name, decimal Amount)> Expenses);
}
