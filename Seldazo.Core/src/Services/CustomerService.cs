/*
 * Customer records and their money: searching customers with computed totals, lookup by phone,
 * saving with a unique phone, keeping one main address plus extra addresses, and recording opening
 * balances, manual adjustments, collected payments and a running statement. Every public method
 * opens its own context through Db.Create; the internal overloads take a caller's context so their
 * changes join that caller's SaveChanges. A customer's balance is the sum of CreditAmount on
 * active sale and sale-return invoices minus the sum of CustomerPayment amounts. Opening and
 * adjustment entries are stored with a negated amount, so a positive balance always means the
 * customer owes.
 */
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Security;

namespace Seldazo.Core.Services
{
    public static class CustomerService
    {
        /// <summary>
        /// Matches the trimmed search text as a substring of name, phone or national id, keeps the
        /// 3000 highest ids, then loads the invoices and payments of all those customers in two
        /// queries and groups them in memory.
        /// </summary>
        public static List<CustomerSummary> GetSummaries(string? search = null)
        {
            using var db = Db.Create();
            var q = db.Customers.AsQueryable();
            if (!string.IsNullOrWhiteSpace(search))
            {
                var s = search.Trim();
                // Phone and NationalId are null-guarded because either may be empty, while Name is
                // always set by Save.
                q = q.Where(c => c.Name.Contains(s) || (c.Phone != null && c.Phone.Contains(s)) || (c.NationalId != null && c.NationalId.Contains(s)));
            }
            var list = q.OrderByDescending(c => c.Id).Take(3000).ToList();
            // The id list is used with Contains so each of the two queries filters the whole page
            // of customers at once.
            var ids = list.Select(c => c.Id).ToList();
            var invoices = db.Invoices
                .Where(i => i.CustomerId != null && ids.Contains(i.CustomerId.Value) && i.Status == InvoiceStatus.Active
                            && (i.Type == InvoiceType.Sale || i.Type == InvoiceType.SaleReturn))
                .Select(i => new { i.CustomerId, i.Type, i.NetTotal, i.CreditAmount, i.CreatedAt }).ToList();
            var payments = db.CustomerPayments.Where(p => ids.Contains(p.CustomerId))
                .Select(p => new { p.CustomerId, p.Amount }).ToList();

            // Each customer scans the loaded invoice and payment lists, so the cost grows with
            // customers times rows. Example: a sale of 500 with credit 500, a return of 100 with
            // credit -100 and payments of 250 give 1 invoice, purchases 400 and balance 150.
            return list.Select(c =>
            {
                var mine = invoices.Where(i => i.CustomerId == c.Id).ToList();
                return new CustomerSummary
                {
                    Customer = c,
                    InvoicesCount = mine.Count(i => i.Type == InvoiceType.Sale),
                    TotalPurchases = mine.Sum(i => i.Type == InvoiceType.Sale ? i.NetTotal : -i.NetTotal),
                    Balance = mine.Sum(i => i.CreditAmount) - payments.Where(p => p.CustomerId == c.Id).Sum(p => p.Amount),
                    LastVisit = mine.Count == 0 ? null : mine.Max(i => i.CreatedAt)
                };
            }).ToList();
        }

        /// العميل المسجّل بهذا الموبايل
        public static Customer FindByPhone(string phone)
        {
            // Blank input returns null without a query; phones are trimmed here and in Save, so an
            // exact match works.
            if (string.IsNullOrWhiteSpace(phone)) return null;
            using var db = Db.Create();
            var p = phone.Trim();
            return db.Customers.FirstOrDefault(c => c.Phone == p);
        }

        /// الرصيد: عليه موجب، له سالب
        public static decimal GetBalance(int customerId)
        {
            using var db = Db.Create();
            return Balance(db, customerId);
        }

        /// <summary>
        /// Same rule as the balance in GetSummaries. The rows are loaded before summing, so a
        /// customer with no rows gets 0.
        /// </summary>
        internal static decimal Balance(AppDbContext db, int customerId)
        {
            var credit = db.Invoices
                .Where(i => i.CustomerId == customerId && i.Status == InvoiceStatus.Active
                            && (i.Type == InvoiceType.Sale || i.Type == InvoiceType.SaleReturn))
                .Select(i => i.CreditAmount).ToList().Sum();
            var pays = db.CustomerPayments.Where(p => p.CustomerId == customerId).Select(p => p.Amount).ToList().Sum();
            return credit - pays;
        }

        /// حفظ عميل — الهاتف فريد إن أُدخل
        public static Customer Save(Customer input)
        {
            // The phone check skips the customer's own id, and a blank phone is stored as null, so
            // any number of customers may have no phone.
            if (string.IsNullOrWhiteSpace(input.Name)) throw new InvalidOperationException(L.T("اكتب اسم العميل"));
            using var db = Db.Create();
            var phone = string.IsNullOrWhiteSpace(input.Phone) ? null : input.Phone.Trim();
            if (phone != null && db.Customers.Any(c => c.Phone == phone && c.Id != input.Id))
                throw new InvalidOperationException(L.T("رقم الهاتف مسجل لعميل آخر"));

            // First throws when a non-zero id does not exist, so editing a deleted customer fails
            // instead of creating a new one.
            var c = input.Id == 0 ? new Customer { CreatedAt = DateTime.Now } : db.Customers.First(x => x.Id == input.Id);
            if (input.Id == 0) db.Customers.Add(c);
            c.Name = input.Name.Trim();
            c.Phone = phone;
            c.NationalId = input.NationalId?.Trim();
            c.Address = input.Address?.Trim();
            c.Notes = input.Notes?.Trim();
            // A negative credit limit is stored as 0.
            c.CreditLimit = Math.Max(0, input.CreditLimit);
            // A price list id is kept only if that list exists, otherwise it is cleared.
            c.PriceListId = input.PriceListId.HasValue && db.PriceLists.Any(l => l.Id == input.PriceListId.Value) ? input.PriceListId : null;
            c.TaxId = string.IsNullOrWhiteSpace(input.TaxId) ? null : input.TaxId.Trim();
            c.AddrBuilding = input.AddrBuilding?.Trim();
            c.AddrDistrict = input.AddrDistrict?.Trim();
            c.AddrCity = input.AddrCity?.Trim();
            c.AddrPostal = input.AddrPostal?.Trim();
            // The audit entry is added to the same context, so it is saved together with the
            // customer.
            AuditService.Add(db, input.Id == 0 ? L.T("إضافة عميل") : L.T("تعديل عميل"), c.Name + " " + c.Phone);
            db.SaveChanges();
            return c;
        }

        // عناوين العميل: الرئيسي أولاً ثم الإضافية
        public static List<AddressItem> Addresses(int customerId)
        {
            using var db = Db.Create(); return Addresses(db, customerId);
        }
        /// <summary>
        /// The main address is listed first with id 0 and an empty label, which marks it apart from
        /// stored extra addresses. An unknown customer gives an empty list.
        /// </summary>
        internal static List<AddressItem> Addresses(AppDbContext db, int customerId)
        {
            var c = db.Customers.Find(customerId);
            if (c == null) return new List<AddressItem>();
            var list = new List<AddressItem>();
            if (!string.IsNullOrWhiteSpace(c.Address)) list.Add(new AddressItem(0, "", c.Address.Trim()));
            list.AddRange(db.CustomerAddresses.Where(a => a.CustomerId == customerId).OrderBy(a => a.Id)
                .ToList().Select(a => new AddressItem(a.Id, a.Label ?? "", a.Address)));
            return list;
        }

        public static bool AddAddress(int customerId, string address, string label = null)
        {
            using var db = Db.Create(); var r = AddAddress(db, customerId, address, label); db.SaveChanges(); return r;
        }
        /// يُرجع true إن أُضيف، false للتكرار
        internal static bool AddAddress(AppDbContext db, int customerId, string address, string label = null)
        {
            // Runs of whitespace become one space and the text is cut to 200 characters before any
            // checks.
            var a = System.Text.RegularExpressions.Regex.Replace(address ?? "", @"\s+", " ").Trim();
            if (a.Length == 0) return false;
            if (a.Length > 200) a = a.Substring(0, 200);
            var c = db.Customers.Find(customerId);
            if (c == null) return false;
            // Duplicates are found by comparing normalized text, and addresses added earlier in
            // this context but not yet saved are included, so repeated calls before one
            // SaveChanges add no duplicates. Example: "12, Nile St." and "12 nile st" both become
            // "12nilest".
            var key = NormAddress(a);
            var pending = db.ChangeTracker.Entries<CustomerAddress>()
                .Where(e => e.State == EntityState.Added && e.Entity.CustomerId == customerId)
                .Select(e => e.Entity.Address);
            if (Addresses(db, customerId).Select(x => x.Address).Concat(pending).Any(x => NormAddress(x) == key)) return false;
            // A customer with no main address gets this one as main; any later address is stored
            // as an extra address.
            if (string.IsNullOrWhiteSpace(c.Address)) c.Address = a;
            else db.CustomerAddresses.Add(new CustomerAddress
            {
                CustomerId = customerId, Address = a,
                Label = string.IsNullOrWhiteSpace(label) ? null : label.Trim(),
                CreatedAt = DateTime.Now
            });
            return true;
        }

        public static void DeleteAddress(int customerId, int addressId)
        {
            using var db = Db.Create();
            var a = db.CustomerAddresses.FirstOrDefault(x => x.Id == addressId && x.CustomerId == customerId);
            // Only rows of this customer are matched, so an id belonging to another customer does
            // nothing.
            if (a == null) return;                       // الرئيسي لا يُحذف بهذا
            db.CustomerAddresses.Remove(a);
            db.SaveChanges();
        }

        /// يجعل المختار هو العنوان الرئيسي ويُنقل القديم إلى الإضافية
        public static void MakeMainAddress(int customerId, int addressId)
        {
            using var db = Db.Create();
            // Swaps the chosen extra address with the main one. If the old main address was blank,
            // the row is removed because its text has moved up; otherwise the row takes the old
            // main text and loses its label.
            var a = db.CustomerAddresses.FirstOrDefault(x => x.Id == addressId && x.CustomerId == customerId);
            var c = db.Customers.Find(customerId);
            if (a == null || c == null) return;
            var old = c.Address;
            c.Address = a.Address;
            if (string.IsNullOrWhiteSpace(old)) db.CustomerAddresses.Remove(a);
            else { a.Address = old.Trim(); a.Label = null; }
            db.SaveChanges();
        }

        private static string NormAddress(string s)
        {
            // Drops whitespace and punctuation and lowercases, so only letters, digits and symbols
            // are compared.
            return new string(s.Where(ch => !char.IsWhiteSpace(ch) && !char.IsPunctuation(ch)).ToArray()).ToLowerInvariant();
        }

        // قيد افتتاحي لرصيد قائم
        public static bool SetOpening(int customerId, decimal amount)
        {
            // Returns false for a zero amount or when an opening entry already exists, so each
            // customer has at most one.
            if (amount == 0) return false;
            using var db = Db.Create();
            var exists = db.CustomerPayments.Any(p => p.CustomerId == customerId && p.Method == PaymentMethod.Opening);
            if (exists) return false;
            // The amount is rounded to 2 places and negated: an opening of 300 is stored as -300,
            // and since Balance subtracts payments the balance rises by 300.
            db.CustomerPayments.Add(new CustomerPayment
            {
                CustomerId = customerId,
                Amount = -Math.Round(amount, 2),                 // موجب => على العميل
                Method = PaymentMethod.Opening, Date = DateTime.Now,
                Notes = L.T("رصيد افتتاحي"), UserName = Session.UserName
            });
            db.SaveChanges();
            return true;
        }

        /// تسوية رصيد العميل يدوياً — money موجب = على العميل، سالب = له.
        /// تتطلب صلاحية العملاء
        public static void Adjust(int customerId, decimal money, string notes)
        {
            // The permission is checked first. Rounding comes before the zero check, so 0.004
            // becomes 0 and is rejected.
            if (!Session.Can(Perm.CustomersManage)) throw new InvalidOperationException(L.T("ليس لديك صلاحية العملاء"));
            money = Math.Round(money, 2);
            if (money == 0) throw new InvalidOperationException(L.T("اكتب المبلغ"));
            if (string.IsNullOrWhiteSpace(notes)) throw new InvalidOperationException(L.T("اكتب السبب"));
            using var db = Db.Create();
            var c = db.Customers.First(x => x.Id == customerId);
            // Stored negated as in SetOpening: money 50 saves -50 and raises the balance by 50,
            // while money -50 lowers it.
            db.CustomerPayments.Add(new CustomerPayment
            {
                CustomerId = customerId, Amount = -money,        // موجب أُدخل على العميل => يزيد دينه (موجب)
                Method = PaymentMethod.Adjust, Date = DateTime.Now,
                Notes = notes.Trim(), UserName = Session.UserName
            });
            AuditService.Add(db, L.T("تسوية حساب عميل"), $"{c.Name} — {(money > 0 ? L.T("عليه") : L.T("له"))} {Math.Abs(money):N2} — {notes.Trim()}");
            db.SaveChanges();
        }

        public static void AddPayment(int customerId, decimal amount, PaymentMethod method, string notes, int? accountId = null)
        {
            // Zero and negative amounts are rejected; these are collections, which lower the
            // balance.
            if (amount <= 0) throw new InvalidOperationException(L.T("المبلغ يجب أن يكون أكبر من صفر"));
            using var db = Db.Create();
            // The payment is saved first to get its id, and the account movement then refers to
            // that id. Both commit together, and an exception before Commit leaves neither.
            using var tx = db.Database.BeginTransaction();
            var c = db.Customers.First(x => x.Id == customerId);
            var pay = new CustomerPayment
            {
                CustomerId = customerId, Amount = amount, Method = method, Date = DateTime.Now,
                Notes = notes, UserName = Session.UserName, AccountId = AccountService.Pick(db, accountId, method)
            };
            db.CustomerPayments.Add(pay);
            AuditService.Add(db, L.T("تحصيل من عميل"), $"{c.Name} — {amount:N2} — {Display.Of(method)}");
            db.SaveChanges();
            // A movement is written only when Pick returns an account.
            if (pay.AccountId is int aid) AccountService.Move(db, aid, amount, "payment", "payment", pay.Id, L.F("تحصيل من {0}", c.Name));
            db.SaveChanges();
            tx.Commit();
        }

        /// <summary>
        /// Debit raises what the customer owes and credit lowers it. An invoice goes to debit when
        /// its CreditAmount is zero or more and to credit when negative. Adjustments split by sign,
        /// other negative amounts such as openings are debits, and positive amounts are
        /// collections.
        /// </summary>
        public static List<StatementRow> GetStatement(int customerId)
        {
            using var db = Db.Create();
            var entries = new List<(DateTime date, string desc, decimal debit, decimal credit)>();
            var invs = db.Invoices.Where(i => i.CustomerId == customerId && i.Status == InvoiceStatus.Active
                                              && (i.Type == InvoiceType.Sale || i.Type == InvoiceType.SaleReturn)).ToList();
            foreach (var i in invs)
            {
                var paid = Math.Abs(i.Paid);
                var d = L.F("فاتورة {0} {1} — الإجمالي {2:N2} — مدفوع {3:N2}", i.TypeName, i.Number, i.NetTotal, paid);
                if (i.CreditAmount >= 0) entries.Add((i.CreatedAt, d, i.CreditAmount, 0));
                else entries.Add((i.CreatedAt, d, 0, -i.CreditAmount));
            }
            var pays = db.CustomerPayments.Where(p => p.CustomerId == customerId).ToList();
            foreach (var p in pays)
            {
                if (p.Method == PaymentMethod.Adjust)
                    entries.Add((p.Date, L.F("تسوية: {0}", p.Notes), Math.Max(0, -p.Amount), Math.Max(0, p.Amount)));
                else if (p.Amount < 0)                           // قيد افتتاحي => على العميل
                    entries.Add((p.Date, p.Method == PaymentMethod.Opening ? L.T("رصيد افتتاحي") : (p.Notes ?? ""), -p.Amount, 0m));
                else
                    entries.Add((p.Date, L.F("تحصيل {0} {1}", Display.Of(p.Method), p.Notes), 0, p.Amount));
            }
            // Each row's debit minus credit equals that entry's effect in Balance, so the last
            // running balance equals GetBalance. Example: debit 500, then credit 200, gives
            // balances 500 and 300.
            decimal balance = 0;
            // OrderBy is stable, so entries with the same date keep invoices before payments.
            // ToList runs the running total at once, in sorted order.
            return entries.OrderBy(r => r.date).Select(r => { balance += r.debit - r.credit;
                return new StatementRow(r.date, r.desc, r.debit, r.credit, balance); }).ToList();
        }
    }
}
