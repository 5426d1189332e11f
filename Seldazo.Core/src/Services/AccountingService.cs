/*
 * Keeps a double-entry general ledger in the app's database. It seeds and extends a coded chart of
 * accounts, lets a permitted user add, edit and delete accounts and manual journal entries, and
 * reports balances as a chart tree, a ledger and a trial balance. GenerateAuto turns invoices,
 * payments, expenses, account moves, payroll, rent, supplier and stock records for a date range
 * into one balanced automatic entry per day, replacing earlier automatic entries for those days.
 * Accounts are found by their Code strings, so the constants, the default chart and the posting
 * code must agree. Balances everywhere are debit minus credit.
 */
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Security;

namespace Seldazo.Core.Services
{
    /// <summary>الدليل المحاسبي والقيود المزدوجة (نظام فرعي اختياري).</summary>
    public static class AccountingService
    {
        /// <summary>
        /// Codes of the accounts that posting code refers to by name. Each appears in DefaultChart,
        /// and GenerateAuto resolves them to ids through the stored chart, throwing if one is
        /// missing. The first digit matches the top group in DefaultChart: 1 assets, 2 liabilities,
        /// 3 equity, 4 revenue, 5 expenses.
        /// </summary>
        public const string Cash = "1101", Bank = "1102", Wallet = "1103", Inventory = "1201", Receivables = "1301",
            Installments = "1303", VatInput = "1401", Suppliers = "2101", Vat = "2201", Capital = "3101", Owner = "3201",
            Sales = "4101", SalesReturns = "4102", OtherIncome = "4202", SupplierDiscounts = "4201", Cogs = "5101",
            Expenses = "5201", CashDiff = "5301", StockDiff = "5302", Salaries = "5202",
            Advances = "1302", Accrued = "2301", AccDepreciation = "1509", Depreciation = "5205",
            AssetGain = "4203", AssetLoss = "5303", RentDeposits = "2303";

        /// <summary>
        /// Stored as a string setting. Reads default to false when the setting is absent.
        /// </summary>
        public static bool Enabled { get => AppSettings.GetBool("AccountingEnabled", false); set => AppSettings.Set("AccountingEnabled", value.ToString()); }

        /// <summary>
        /// Called first by every method that changes accounts or entries, and by GenerateAuto. A
        /// user without the accounting permission gets an exception before any database work.
        /// </summary>
        private static void Guard()
        { if (!Session.Can(Perm.AccountingManage)) throw new InvalidOperationException(L.T("ليس لديك صلاحية المحاسبة")); }

        /// <summary>الدليل الافتراضي — كوده {اسم، نوع، كود الأب}.</summary>
        private static IEnumerable<(string Code, string Name, GlType Type, string? Parent)> DefaultChart() =>
        [
            ("1", L.T("الأصول"), GlType.Asset, null),
            ("11", L.T("النقدية وما في حكمها"), GlType.Asset, "1"),
            (Cash, L.T("الخزنة النقدية"), GlType.Asset, "11"),
            (Bank, L.T("البنوك"), GlType.Asset, "11"),
            (Wallet, L.T("المحافظ الإلكترونية"), GlType.Asset, "11"),
            ("12", L.T("المخزون"), GlType.Asset, "1"),
            (Inventory, L.T("مخزون البضاعة"), GlType.Asset, "12"),
            ("13", L.T("المدينون"), GlType.Asset, "1"),
            (Receivables, L.T("العملاء"), GlType.Asset, "13"),
            (Advances, L.T("سلف الموظفين"), GlType.Asset, "13"),
            (Installments, L.T("مستحقات شركات التقسيط (تمارا/تابي)"), GlType.Asset, "13"),
            ("14", L.T("أرصدة مدينة أخرى"), GlType.Asset, "1"),
            (VatInput, L.T("ضريبة المشتريات (مدخلات)"), GlType.Asset, "14"),
            ("15", L.T("الأصول الثابتة"), GlType.Asset, "1"),
            ("1501", L.T("الأثاث والتجهيزات"), GlType.Asset, "15"),
            ("1502", L.T("الأجهزة والمعدات"), GlType.Asset, "15"),
            ("1503", L.T("السيارات ووسائل النقل"), GlType.Asset, "15"),
            ("1504", L.T("المباني والتشطيبات"), GlType.Asset, "15"),
            ("1505", L.T("أصول ثابتة أخرى"), GlType.Asset, "15"),
            (AccDepreciation, L.T("مجمع إهلاك الأصول الثابتة"), GlType.Asset, "15"),

            ("2", L.T("الخصوم"), GlType.Liability, null),
            ("21", L.T("الدائنون"), GlType.Liability, "2"),
            (Suppliers, L.T("الموردون"), GlType.Liability, "21"),
            ("22", L.T("الضرائب المستحقة"), GlType.Liability, "2"),
            (Vat, L.T("ضريبة القيمة المضافة (مخرجات)"), GlType.Liability, "22"),
            ("23", L.T("مستحقات أخرى"), GlType.Liability, "2"),
            (Accrued, L.T("مصروفات مستحقة"), GlType.Liability, "23"),
            ("2302", L.T("قروض"), GlType.Liability, "23"),
            (RentDeposits, L.T("تأمينات المستأجرين"), GlType.Liability, "23"),

            ("3", L.T("حقوق الملكية"), GlType.Equity, null),
            ("31", L.T("رأس المال"), GlType.Equity, "3"),
            (Capital, L.T("رأس المال"), GlType.Equity, "31"),
            ("32", L.T("جاري المالك"), GlType.Equity, "3"),
            (Owner, L.T("جاري المالك (إيداعات ومسحوبات)"), GlType.Equity, "32"),
            ("33", L.T("الأرباح المحتجزة"), GlType.Equity, "3"),
            ("3301", L.T("أرباح مرحّلة"), GlType.Equity, "33"),

            ("4", L.T("الإيرادات"), GlType.Revenue, null),
            ("41", L.T("إيرادات المبيعات"), GlType.Revenue, "4"),
            (Sales, L.T("المبيعات"), GlType.Revenue, "41"),
            (SalesReturns, L.T("مردودات المبيعات"), GlType.Revenue, "41"),
            ("42", L.T("إيرادات أخرى"), GlType.Revenue, "4"),
            (SupplierDiscounts, L.T("خصومات وتسويات الموردين"), GlType.Revenue, "42"),
            (OtherIncome, L.T("إيرادات متنوعة"), GlType.Revenue, "42"),
            (AssetGain, L.T("أرباح بيع أصول ثابتة"), GlType.Revenue, "42"),

            ("5", L.T("المصروفات"), GlType.Expense, null),
            ("51", L.T("تكلفة المبيعات"), GlType.Expense, "5"),
            (Cogs, L.T("تكلفة البضاعة المباعة"), GlType.Expense, "51"),
            ("52", L.T("المصروفات التشغيلية"), GlType.Expense, "5"),
            (Expenses, L.T("مصروفات عمومية وإدارية"), GlType.Expense, "52"),
            (Salaries, L.T("المرتبات والأجور"), GlType.Expense, "52"),
            ("5203", L.T("الإيجار"), GlType.Expense, "52"),
            ("5204", L.T("الكهرباء والمياه"), GlType.Expense, "52"),
            (Depreciation, L.T("إهلاك الأصول الثابتة"), GlType.Expense, "52"),
            ("53", L.T("الفروق"), GlType.Expense, "5"),
            (CashDiff, L.T("عجز وزيادة الخزنة"), GlType.Expense, "53"),
            (StockDiff, L.T("فروق الجرد والتالف والاستهلاك"), GlType.Expense, "53"),
            (AssetLoss, L.T("خسائر بيع واستبعاد أصول"), GlType.Expense, "53"),
        ];

        /// <summary>أي حسابات جديدة اتضافت للدليل في تحديث — تتضاف لمن عنده دليل بالفعل (بالأب).</summary>
        private static readonly string[] AddedCodes = [Advances, "1503", "1504", "1505", AccDepreciation, Depreciation, AssetGain, AssetLoss, RentDeposits];

        /// <summary>يضيف الحسابات الجديدة لمن عنده دليل بدونها.</summary>
        private static void AddMissing(AppDbContext db)
        {
            // Snapshot of existing codes to ids. It is updated after each insert, so a code added
            // earlier in this loop can serve as the parent of a later one, since DefaultChart
            // lists parents before children.
            var have = db.GlAccounts.ToDictionary(a => a.Code, a => a.Id);
            foreach (var c in DefaultChart())
            {
                // Only codes listed in AddedCodes are considered, and a code already present is
                // skipped, so repeated runs add nothing twice.
                if (!AddedCodes.Contains(c.Code) || have.ContainsKey(c.Code)) continue;
                // A new account whose parent code is not in the stored chart is skipped rather
                // than placed at the root.
                if (c.Parent is null || !have.TryGetValue(c.Parent, out var pid)) continue;
                var acc = new GlAccount { Code = c.Code, Name = c.Name, Type = c.Type, ParentId = pid, IsSystem = true };
                db.GlAccounts.Add(acc);
                // Saved one at a time so the database-assigned Id is known before a child needs it
                // as ParentId.
                db.SaveChanges();
                have[c.Code] = acc.Id;
            }
        }

        /// <summary>يزرع الدليل الافتراضي لو مفيش أي حساب.</summary>
        public static void EnsureChart(AppDbContext db)
        {
            // An existing chart is only topped up with AddedCodes; an empty table gets the whole
            // default chart.
            if (db.GlAccounts.Any()) { AddMissing(db); return; }
            var ids = new Dictionary<string, int>();
            foreach (var (code, name, type, parentCode) in DefaultChart())
            {
                // ids[parentCode] relies on DefaultChart listing each parent before its children;
                // otherwise the lookup throws KeyNotFoundException.
                var acc = new GlAccount { Code = code, Name = name, Type = type, ParentId = parentCode is null ? null : ids[parentCode], IsSystem = true };
                db.GlAccounts.Add(acc);
                db.SaveChanges();
                ids[code] = acc.Id;
            }
        }

        /// <summary>شجرة الدليل مرتّبة بالأكواد مع الأرصدة المجمّعة.</summary>
        public static List<GlRow> Chart(bool activeOnly = false)
        {
            using var db = Db.Create();
            EnsureChart(db);
            var all = db.GlAccounts.AsNoTracking().ToList();
            // Net movement per account as debit minus credit, grouped in memory after loading
            // every line's amounts. For example, debits 300 and credits 120 give 180. Accounts
            // with no lines are absent and read as 0 below.
            var sums = db.JournalLines.AsNoTracking()
                .Select(l => new { l.GlAccountId, l.Debit, l.Credit })
                .ToList()
                .GroupBy(l => l.GlAccountId)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.Debit) - g.Sum(x => x.Credit));
            // Children per parent, sorted by code, used both for the roll-up and for tree order.
            var children = all.Where(a => a.ParentId != null)
                .GroupBy(a => a.ParentId!.Value).ToDictionary(g => g.Key, g => g.OrderBy(a => a.Code).ToList());

            var rows = new List<GlRow>();
            // Balance of an account plus, recursively, that of all its descendants. A group with 0
            // of its own and two children at 180 and -50 yields 130. Inactive children still count
            // even when activeOnly hides them.
            decimal Calc(GlAccount a) => (sums.GetValueOrDefault(a.Id)) +
                (children.TryGetValue(a.Id, out var kids) ? kids.Sum(Calc) : 0);

            // Depth-first walk that emits each account before its children. Level is the depth,
            // and the third argument tells whether the row has children.
            void Add(GlAccount a, int level)
            {
                // Returning here also drops the whole subtree of an inactive account from the
                // list.
                if (activeOnly && !a.IsActive) return;
                rows.Add(new GlRow(a, level, children.ContainsKey(a.Id), Calc(a)));
                if (children.TryGetValue(a.Id, out var kids))
                    foreach (var k in kids) Add(k, level + 1);
            }

            // Roots are accounts with no parent and accounts whose ParentId points to no loaded
            // account, so such orphans still show at level 0.
            foreach (var r in all.Where(a => a.ParentId is null || !all.Any(p => p.Id == a.ParentId)).OrderBy(a => a.Code))
                Add(r, 0);
            return rows;
        }

        /// <summary>فروع تقدر تترحّل عليها قيود (آخر الفروع).</summary>
        public static List<GlAccount> PostingAccounts()
        {
            using var db = Db.Create();
            EnsureChart(db);
            // Any account that is the parent of some account, active or not, counts as a group and
            // is excluded from posting.
            var parents = db.GlAccounts.Where(a => a.ParentId != null).Select(a => a.ParentId!.Value).Distinct().ToList();
            // Returns active leaf accounts in code order, the same set PostingIds builds for
            // validation.
            return db.GlAccounts.AsNoTracking().Where(a => a.IsActive && !parents.Contains(a.Id)).OrderBy(a => a.Code).ToList();
        }

        /// <summary>يربط الحساب بأبوه — والحساب ميبقاش تحت نفسه أو تحت فرع من فروعه.</summary>
        private static void SetParent(AppDbContext db, GlAccount acc, GlAccount? parent)
        {
            // The link is set before the walk. If the walk throws, SaveAccount stops before
            // SaveChanges.
            acc.ParentId = parent?.Id;
            if (parent is null) return;
            // Walks up from the new parent toward the root, loading each ancestor. It throws if
            // any ancestor's parent is the account itself, which would close a loop. SaveAccount
            // rejects the direct self-parent case before this.
            for (var p = parent; p != null; p = p.ParentId is int pid ? db.GlAccounts.First(x => x.Id == pid) : null)
                if (p.ParentId == acc.Id) throw new InvalidOperationException(L.T("الحساب مينفعش يبقى تحت نفسه"));
        }

        /// <summary>يحفظ حساب جديد أو يعدّل حساب مضاف (مش الأساسي — كوده مبيتغيرش).</summary>
        public static GlAccount SaveAccount(GlAccount input)
        {
            Guard();
            // The code is trimmed before the empty and uniqueness checks, so " 1101 " and "1101"
            // count as the same code.
            var code = input.Code.Trim();
            if (code.Length == 0 || string.IsNullOrWhiteSpace(input.Name))
                throw new InvalidOperationException(L.T("اكتب كود الحساب واسمه"));

            using var db = Db.Create();
            // Uniqueness ignores the account being edited. For a new account Id is 0, so any match
            // conflicts.
            if (db.GlAccounts.Any(a => a.Code == code && a.Id != input.Id))
                throw new InvalidOperationException(L.T("الكود مستخدم لحساب تاني"));

            var acc = input.Id > 0 ? db.GlAccounts.First(x => x.Id == input.Id) : new GlAccount();
            // System accounts keep their code because automatic posting finds them by code; their
            // name and other fields may still change.
            if (acc.IsSystem && acc.Code != code)
                throw new InvalidOperationException(L.T("كود حساب أساسي في الدليل — مينفعش يتغير (تقدر تغير الاسم)"));

            GlAccount? parent = null;
            if (input.ParentId is { } pid)
            {
                if (pid == acc.Id) throw new InvalidOperationException(L.T("الحساب مينفعش يبقى تحت نفسه"));
                parent = db.GlAccounts.First(x => x.Id == pid);
                // A parent that already has journal lines cannot become a group, since group
                // accounts are not allowed to take postings.
                if (db.JournalLines.Any(l => l.GlAccountId == pid))
                    throw new InvalidOperationException(L.F("«{0}» عليه قيود — مينفعش يتحط تحته حسابات", parent.Name));
            }

            acc.Code = code;
            acc.Name = input.Name.Trim();
            // A child always takes its parent's type, so input.Type only applies to root accounts.
            acc.Type = parent?.Type ?? input.Type;
            SetParent(db, acc, parent);
            acc.IsActive = input.IsActive;
            acc.Notes = string.IsNullOrWhiteSpace(input.Notes) ? null : input.Notes.Trim();
            // A new account has Id 0 until saved; an existing one is tracked from the First lookup
            // and saved through change tracking.
            if (acc.Id == 0) db.GlAccounts.Add(acc);
            // The audit record goes into the same context, so it is saved with the account in one
            // SaveChanges.
            AuditService.Add(db, input.Id > 0 ? L.T("تعديل حساب في الدليل") : L.T("إضافة حساب للدليل"), $"{acc.Code} — {acc.Name}");
            db.SaveChanges();
            return acc;
        }

        /// <summary>يمسح حساب مضاف مش مستخدم.</summary>
        public static void DeleteAccount(int id)
        {
            Guard();
            using var db = Db.Create();
            var acc = db.GlAccounts.First(x => x.Id == id);
            // System accounts can only be deactivated. The following checks also keep groups and
            // accounts with postings from being deleted.
            if (acc.IsSystem) throw new InvalidOperationException(L.T("حساب أساسي في الدليل — تقدر توقفه بس"));
            if (db.GlAccounts.Any(x => x.ParentId == id))
                throw new InvalidOperationException(L.T("الحساب تحته حسابات تانية"));
            if (db.JournalLines.Any(l => l.GlAccountId == id))
                throw new InvalidOperationException(L.T("الحساب عليه قيود — أوقفه بدل الحذف"));
            db.GlAccounts.Remove(acc);
            AuditService.Add(db, L.T("حذف حساب من الدليل"), $"{acc.Code} — {acc.Name}");
            db.SaveChanges();
        }

        /// <summary>يتأكد إن القيد متوازن وحساباته فروع نشطة.</summary>
        private static void Validate(AppDbContext db, List<JournalLineInput> lines)
        {
            // Callers pass lines already stripped of empty rows, so this counts real postings.
            if (lines.Count < 2) throw new InvalidOperationException(L.T("القيد لازم يكون فيه سطرين على الأقل"));
            // Each line must have exactly one side above zero. Debit 50 with credit 0 passes, 50
            // and 50 or 0 and 0 fail, and any negative fails.
            if (lines.Any(l => l.Debit < 0 || l.Credit < 0 || (l.Debit > 0) == (l.Credit > 0)))
                throw new InvalidOperationException(L.T("كل سطر يا مدين يا دائن (مبلغ واحد أكبر من صفر)"));
            // Totals are compared after rounding each line to two decimals, the same rounding
            // SaveEntry stores. For example, debit 100.004 against credit 100 balances as 100.00
            // each.
            var d = lines.Sum(l => Math.Round(l.Debit, 2));
            var c = lines.Sum(l => Math.Round(l.Credit, 2));
            if (d != c) throw new InvalidOperationException(L.F("القيد مش متوازن: المدين {0:N2} والدائن {1:N2}", d, c));
            // Every line must point at an active leaf account; an unknown id fails the same way as
            // a group.
            var ids = PostingIds(db);
            foreach (var l in lines)
                if (!ids.Contains(l.GlAccountId))
                    throw new InvalidOperationException(L.T("اختار حساب فرعي نشط (مش حساب مجموعة)"));
        }

        /// <summary>الحسابات اللي تقدر تترحّل عليها (فروع نشطة).</summary>
        private static HashSet<int> PostingIds(AppDbContext db)
        {
            // Same leaf test as PostingAccounts, but returns only ids, as a set for lookups.
            var parents = db.GlAccounts.Where(a => a.ParentId != null).Select(a => a.ParentId!.Value).Distinct().ToList();
            return db.GlAccounts.Where(a => a.IsActive && !parents.Contains(a.Id)).Select(a => a.Id).ToHashSet();
        }

        /// <summary>يحفظ قيد يدوي (جديد أو معدل) بسطوره.</summary>
        public static JournalEntry SaveEntry(int id, DateTime date, string? description, List<JournalLineInput> lines)
        {
            Guard();
            if (string.IsNullOrWhiteSpace(description)) throw new InvalidOperationException(L.T("اكتب بيان القيد"));
            // Rows with no account, or with both amounts zero, are dropped before validation, so
            // blank rows don't count toward the two-line minimum.
            lines = lines.Where(l => l.GlAccountId > 0 && (l.Debit != 0 || l.Credit != 0)).ToList();

            using var db = Db.Create();
            EnsureChart(db);
            // Validation runs before the transaction starts, so a rejected entry never opens one.
            Validate(db, lines);
            using var tx = db.Database.BeginTransaction();

            // A new entry takes the next number after the current maximum, starting at 1 on an
            // empty journal. An edit loads the existing entry with its lines and keeps its number.
            var e = id > 0
                ? db.JournalEntries.Include(x => x.Lines).First(x => x.Id == id)
                : new JournalEntry { Number = (db.JournalEntries.Max(x => (int?)x.Number) ?? 0) + 1, CreatedAt = DateTime.Now, UserName = Session.UserName };
            // Automatic entries are rebuilt by GenerateAuto, which deletes and recreates them by
            // day, so manual edits to them are refused.
            if (e.Source == "auto") throw new InvalidOperationException(L.T("القيد الآلي بيتعدل بالتوليد من جديد — أو امسحه"));
            e.Date = date.Date;
            e.Description = description.Trim();
            // The old lines are removed and replaced wholesale rather than matched row by row.
            db.JournalLines.RemoveRange(e.Lines);
            e.Lines = lines.Select(l => new JournalLine { GlAccountId = l.GlAccountId, Debit = Math.Round(l.Debit, 2), Credit = Math.Round(l.Credit, 2), Memo = string.IsNullOrWhiteSpace(l.Memo) ? null : l.Memo!.Trim() }).ToList();
            if (e.Id == 0) db.JournalEntries.Add(e);

            AuditService.Add(db, id > 0 ? L.T("تعديل قيد") : L.T("قيد يومية جديد"),
                L.F("#{0} — {1} — {2:N2}", e.Number, e.Description, lines.Sum(l => l.Debit)));
            db.SaveChanges();
            tx.Commit();
            return e;
        }

        /// <summary>يمسح قيد.</summary>
        public static void DeleteEntry(int id)
        {
            Guard();
            using var db = Db.Create();
            // Lines are loaded with the entry so they are removed with it.
            var e = db.JournalEntries.Include(x => x.Lines).First(x => x.Id == id);
            db.JournalEntries.Remove(e);
            // Any entry can be deleted here, automatic ones included. A later GenerateAuto run
            // over that day recreates its automatic entry if the day still has movement.
            AuditService.Add(db, L.T("حذف قيد"), L.F("#{0} — {1}", e.Number, e.Description));
            db.SaveChanges();
        }

        /// <summary>القيود في فترة (أحدث فوق) مع سطورها.</summary>
        public static List<JournalEntry> Entries(DateTime from, DateTime to, string? search)
        {
            using var db = Db.Create();
            // The end is the start of the day after to, so the whole last day is included whatever
            // time to carries.
            var end = to.Date.AddDays(1);
            var q = db.JournalEntries.AsNoTracking().Include(e => e.Lines).ThenInclude(l => l.GlAccount)
                .Where(e => e.Date >= from.Date && e.Date < end);
            // Matches a substring of the entry description only; line memos are not searched.
            if (!string.IsNullOrWhiteSpace(search)) q = q.Where(e => e.Description.Contains(search.Trim()));
            // Newest first by date, then by number, capped at 1000 entries.
            return q.OrderByDescending(e => e.Date).ThenByDescending(e => e.Number).Take(1000).ToList();
        }

        /// <summary>الحساب وكل حساباته الفرعية.</summary>
        private static HashSet<int> Subtree(List<GlAccount> all, int id)
        {
            // Starts from the account itself, which stays in the set even if no account has that
            // id.
            var ids = new HashSet<int> { id };
            bool grew;
            do
            {
                grew = false;
                // Each pass adds children of accounts already in the set, and the loop ends on the
                // first pass that adds nothing, so any depth is covered. For a chain A, B, C, B is
                // found in the first pass and C by the second at the latest.
                foreach (var a in all.Where(a => a.ParentId is int p && ids.Contains(p) && !ids.Contains(a.Id)))
                { ids.Add(a.Id); grew = true; }
            } while (grew);
            return ids;
        }

        /// <summary>دفتر الأستاذ: حركة الحساب + رصيده الجاري، مع رصيد أول المدة.</summary>
        public static (decimal Opening, List<LedgerRow> Lines) Ledger(int accountId, DateTime from, DateTime to)
        {
            using var db = Db.Create();
            // The ledger of a group covers the lines of all its descendants.
            var ids = Subtree(db.GlAccounts.AsNoTracking().ToList(), accountId);
            // Lines of every date are loaded; the opening and period parts are split in memory.
            var all = db.JournalLines.AsNoTracking().Include(l => l.Entry).Where(l => ids.Contains(l.GlAccountId)).ToList();
            var start = from.Date;
            var end = to.Date.AddDays(1);

            // The opening balance is debit minus credit of all lines dated before from; debits 800
            // and credits 300 give 500.
            var opening = all.Where(l => l.Entry.Date < start).Sum(l => l.Debit - l.Credit);
            var balance = opening;
            // Lines are ordered by date, entry number and line id, and the balance runs on from
            // the opening. From 500, a debit of 200 gives 700 and a following credit of 50 gives
            // 650. Lines after to are left out.
            var rows = all.Where(l => l.Entry.Date >= start && l.Entry.Date < end)
                .OrderBy(l => l.Entry.Date).ThenBy(l => l.Entry.Number).ThenBy(l => l.Id)
                .Select(l => { balance += l.Debit - l.Credit;
                    // The line memo is appended to the entry description when present.
                    return new LedgerRow(l.Entry.Date, l.Entry.Number, l.EntryId,
                        string.IsNullOrEmpty(l.Memo) ? l.Entry.Description : $"{l.Entry.Description} — {l.Memo}",
                        l.Debit, l.Credit, balance); }).ToList();
            return (opening, rows);
        }

        /// <summary>ميزان المراجعة: رصيد أول المدة والحركة والرصيد الختامي لكل حساب عليه قيود.</summary>
        public static List<TrialRow> TrialBalance(DateTime from, DateTime to)
        {
            using var db = Db.Create();
            EnsureChart(db);
            var start = from.Date;
            var end = to.Date.AddDays(1);
            // Lines up to the end of to are loaded once and filtered per account in memory.
            var all = db.JournalLines.AsNoTracking().Include(l => l.Entry).Where(l => l.Entry.Date < end).ToList();
            var rows = new List<TrialRow>();
            foreach (var a in db.GlAccounts.AsNoTracking().OrderBy(a => a.Code).ToList())
            {
                var mine = all.Where(l => l.GlAccountId == a.Id).ToList();
                // Accounts without any line up to to are left out. An account with lines only
                // before from still appears with its opening balance and zero movement.
                if (mine.Count == 0) continue;
                var open = mine.Where(l => l.Entry.Date < start).Sum(l => l.Debit - l.Credit);
                var inRange = mine.Where(l => l.Entry.Date >= start).ToList();
                var deb = inRange.Sum(l => l.Debit);
                var cred = inRange.Sum(l => l.Credit);
                var net = open + deb - cred;
                // Signed balances are split into debit and credit columns. An opening of -300
                // becomes debit 0 and credit 300, and a closing net of 500 becomes debit 500 and
                // credit 0.
                rows.Add(new TrialRow(a.Code, a.Name, a.TypeName,
                    Math.Max(open, 0), Math.Max(-open, 0), deb, cred,
                    Math.Max(net, 0), Math.Max(-net, 0)));
            }
            return rows;
        }

        /// <summary>حساب الدليل المقابل لنوع الحساب المالي: بنك أو محفظة أو تقسيط، والباقي على الخزنة.</summary>
        internal static string CodeForAccountType(AccountType t) => t switch
        {
            AccountType.Bank => Bank, AccountType.Wallet => Wallet, AccountType.Installment => Installments, _ => Cash,
        };

        /// <summary>حساب الدليل لطريقة الدفع: البطاقة على البنك، التحويل على المحفظة الإلكترونية.</summary>
        internal static string CodeForMethod(PaymentMethod m) => m switch
        {
            PaymentMethod.Card => Bank, PaymentMethod.Transfer => Wallet,
            PaymentMethod.Tamara or PaymentMethod.Tabby => Installments, _ => Cash,
        };

        /// <summary>يولّد قيود يومية آلية يوم بيوم لحركة الفترة من الفواتير والتحصيلات والمصروفات والمخزن.</summary>
        public static int GenerateAuto(DateTime from, DateTime to)
        {
            // Throws before reading anything when the user lacks the accounting permission.
            Guard();
            using var db = Db.Create();
            EnsureChart(db);
            // Map from code to id. Acc throws, naming the code, when a posting needs an account
            // missing from the chart.
            var codes = db.GlAccounts.AsNoTracking().ToDictionary(a => a.Code, a => a.Id);
            int Acc(string code)
            {
                if (!codes.TryGetValue(code, out var id)) throw new InvalidOperationException(L.F("الحساب {0} مش موجود في الدليل — التوليد الآلي محتاجه", code));
                return id;
            }

            var start = from.Date;
            var end = to.Date.AddDays(1);
            // Money accounts by id with their type. A record whose AccountId is known posts to
            // Bank, Wallet, Installments or Cash by that account's type; otherwise its payment
            // method decides.
            var accTypes = db.Accounts.AsNoTracking().ToDictionary(a => a.Id, a => a.Type);
            string CashAccountCode(int? accountId, PaymentMethod m)
                => accountId is int a && accTypes.TryGetValue(a, out var t) ? CodeForAccountType(t) : CodeForMethod(m);
            // Postings collected per calendar day; the sorted keys make entries come out in date
            // order.
            var days = new SortedDictionary<DateTime, List<(string Code, decimal Debit, decimal Credit, string Memo)>>();
            // Positive amounts become debits and negative ones credits. Each pair of calls below
            // passes opposite signs so the day stays balanced.
            void Add(DateTime at, string code, decimal amount, string memo)
            {
                // Each amount is rounded to two decimals and zeros are dropped, so a sale without
                // tax adds no VAT line.
                amount = Math.Round(amount, 2);
                if (amount == 0) return;
                if (!days.TryGetValue(at.Date, out var list)) days[at.Date] = list = [];
                list.Add(amount > 0 ? (code, amount, 0m, memo) : (code, 0m, -amount, memo));
            }

            // الفواتير النشطة
            var invoices = db.Invoices.AsNoTracking()
                .Where(i => i.CreatedAt >= start && i.CreatedAt < end && i.Status == InvoiceStatus.Active)
                .ToList();
            // Only active invoices created in the range are covered; their ids limit the moves and
            // stock costs loaded next.
            var invIds = invoices.Select(i => i.Id).ToList();
            // الحركات من غير مرتجعات بطريقها (void) — المرتجع له قيده الخاص اللي بيعكس المبالغ
            var movs = db.AccountMoves.AsNoTracking()
                .Where(m => m.RefType == "invoice" && m.RefId != null && invIds.Contains(m.RefId.Value) && m.Kind != "void")
                .ToList().GroupBy(m => m.RefId!.Value).ToDictionary(g => g.Key, g => g.ToList());

            // تكلفة حركة مخزون الفواتير
            var movCost = db.StockMovements.AsNoTracking()
                .Where(m => m.RefType == "invoice" && m.RefId != null && invIds.Contains(m.RefId.Value) && m.Reason != MovementReason.LandedCost)
                .Select(m => new { m.RefId, m.Qty, m.CostValue }).ToList()
                .GroupBy(m => m.RefId!.Value)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.Qty < 0 ? -x.CostValue : x.CostValue));

            foreach (var inv in invoices)
            {
                // Net is the total before tax: NetTotal 115 with TaxTotal 15 gives 100.
                var net = inv.NetTotal - inv.TaxTotal;
                // Cost is the signed value of the invoice's stock movements, with landed-cost ones
                // excluded; a movement with negative Qty counts as -CostValue. When stock leaves
                // on a sale, cost is negative, so Cogs -cost is a debit and Inventory cost a
                // credit. An invoice without movements has cost 0.
                var cost = movCost.TryGetValue(inv.Id, out var c) ? c : 0m;
                // Counterparty for the payments below: customers for sale-side invoices, suppliers
                // otherwise.
                var party = inv.IsSaleSide ? Receivables : Suppliers;
                switch (inv.Type)
                {
                    // Sale with NetTotal 115 and TaxTotal 15: Receivables debit 115, Sales credit
                    // 100 and Vat credit 15, plus the cost pair.
                    case InvoiceType.Sale:
                        var saleMemo = L.T("مبيعات اليوم");
                        Add(inv.CreatedAt, Receivables, inv.NetTotal, saleMemo);
                        Add(inv.CreatedAt, Sales, -net, saleMemo);
                        Add(inv.CreatedAt, Vat, -inv.TaxTotal, L.T("ضريبة المبيعات"));
                        Add(inv.CreatedAt, Cogs, -cost, L.T("تكلفة المباع"));
                        Add(inv.CreatedAt, Inventory, cost, L.T("تكلفة المباع"));
                        break;
                    // Mirror of a sale: returns and the tax are debited, Receivables is credited,
                    // and the returned stock's cost goes back into Inventory.
                    case InvoiceType.SaleReturn:
                        var returnMemo = L.T("مرتجع المبيعات");
                        Add(inv.CreatedAt, SalesReturns, net, returnMemo);
                        Add(inv.CreatedAt, Vat, inv.TaxTotal, returnMemo);
                        Add(inv.CreatedAt, Receivables, -inv.NetTotal, returnMemo);
                        Add(inv.CreatedAt, Inventory, cost, returnMemo);
                        Add(inv.CreatedAt, Cogs, -cost, returnMemo);
                        break;
                    // Purchase: Inventory takes the pre-tax amount and VatInput the tax, and
                    // Suppliers is credited the full total.
                    case InvoiceType.Purchase:
                        var purchaseMemo = L.T("المشتريات");
                        Add(inv.CreatedAt, Inventory, net, purchaseMemo);
                        Add(inv.CreatedAt, VatInput, inv.TaxTotal, L.T("ضريبة المشتريات"));
                        Add(inv.CreatedAt, Suppliers, -inv.NetTotal, purchaseMemo);
                        break;
                    // Mirror of a purchase, reversing the inventory, the input tax and the
                    // supplier balance.
                    case InvoiceType.PurchaseReturn:
                        var purchaseReturnMemo = L.T("مرتجع المشتريات");
                        Add(inv.CreatedAt, Suppliers, inv.NetTotal, purchaseReturnMemo);
                        Add(inv.CreatedAt, Inventory, -net, purchaseReturnMemo);
                        Add(inv.CreatedAt, VatInput, -inv.TaxTotal, purchaseReturnMemo);
                        break;
                }

                // تحصيل/دفع الفاتورة
                var memo = inv.IsSaleSide ? L.T("تحصيل ودفع الفواتير") : L.T("دفع ومرتجع المشتريات");
                // When the invoice has non-void account moves, they serve as its payments. Each
                // posts its amount to the money account matching the move's account type, against
                // the party, and the sign of Amount decides which side is debited.
                if (movs.TryGetValue(inv.Id, out var list))
                    foreach (var mv in list)
                    {
                        Add(inv.CreatedAt, CashAccountCode(mv.AccountId, PaymentMethod.Cash), mv.Amount, memo);
                        Add(inv.CreatedAt, party, -mv.Amount, memo);
                    }
                else
                    foreach (var (amt, m) in new[] { (inv.PaidCash, PaymentMethod.Cash), (inv.PaidCard, PaymentMethod.Card),
                                 (inv.PaidTransfer, PaymentMethod.Transfer), (inv.PaidTamara, PaymentMethod.Tamara), (inv.PaidTabby, PaymentMethod.Tabby) })
                    {
                        // Otherwise the paid amounts stored on the invoice are used, one per
                        // payment method. Methods with 0 paid add nothing because Add drops zeros.
                        Add(inv.CreatedAt, CodeForMethod(m), amt, memo);
                        Add(inv.CreatedAt, party, -amt, memo);
                    }
            }

            // التحصيلات والمصروفات وحركة الحسابات من غير الفواتير — بالحساب المختار
            foreach (var p in db.CustomerPayments.AsNoTracking().Where(p => p.Date >= start && p.Date < end).ToList())
            {
                // Opening balances and statement adjustments post between Receivables and Capital
                // instead of a money account; other methods post between the money account and
                // Receivables.
                if (p.Method == PaymentMethod.Opening)
                {
                    // رصيد افتتاحي للعميل مقابل رأس المال
                    Add(p.Date, Receivables, -p.Amount, L.T("أرصدة افتتاحية للعملاء"));
                    Add(p.Date, Capital, p.Amount, L.T("أرصدة افتتاحية للعملاء"));
                }
                else if (p.Method == PaymentMethod.Adjust)
                {
                    // تسوية كشف حساب العميل مقابل رأس المال
                    Add(p.Date, Receivables, -p.Amount, L.T("تسويات حسابات العملاء"));
                    Add(p.Date, Capital, p.Amount, L.T("تسويات حسابات العملاء"));
                }
                else
                {
                    // The money account comes from the payment's chosen account, or from its
                    // method when no known account is set.
                    Add(p.Date, CashAccountCode(p.AccountId, p.Method), p.Amount, L.T("تحصيلات من العملاء"));
                    Add(p.Date, Receivables, -p.Amount, L.T("تحصيلات من العملاء"));
                }
            }
            // Category names become line memos; an expense whose category is missing gets a
            // generic memo.
            var cats = db.ExpenseCategories.AsNoTracking().ToDictionary(c => c.Id, c => c.Name);
            foreach (var e in db.Expenses.AsNoTracking().Where(e => e.Date >= start && e.Date < end).ToList())
            {
                // Expenses is debited and the money account credited for the same amount.
                Add(e.Date, Expenses, e.Amount, cats.GetValueOrDefault(e.CategoryId, L.T("مصروفات")));
                Add(e.Date, CashAccountCode(e.AccountId, e.Method), -e.Amount, L.T("مصروفات"));
            }

            // فواتير عليها مصاريف شحن محسوبة في الفاتورة نفسها
            var landedIds = db.Invoices.AsNoTracking()
                .Where(i => i.Status == InvoiceStatus.Active && i.LandedCost > 0)
                .Select(i => i.Id).ToHashSet();

            // حركة الحسابات: تحويلات وإيداعات ومسحوبات وتسويات ودفعات موردين ومرتبات وسلف وتأمينات
            foreach (var m in db.AccountMoves.AsNoTracking().Where(m => m.CreatedAt >= start && m.CreatedAt < end).ToList())
            {
                // Every move in the range posts on its own money account, found by account type
                // with Cash as the fallback; the kind decides the other side.
                var acc = CashAccountCode(m.AccountId, PaymentMethod.Cash);
                string? other; string moveMemo;
                // المرتجع (void) بيعكس الحركة الأصلية على نفس الطرف التاني
                switch (m.Kind)
                {
                    // Transfer legs get an empty contra, so each leg posts only to its own money
                    // account and the opposite leg supplies the other side.
                    case "transfer_in" or "transfer_out": other = ""; break;   // المساران بيعدلا الخزنة والبنك مباشرة — معادلين، مفيش طرف تاني
                    case "deposit" or "withdraw": other = Owner; break;        // إيداع أو مسحوبات المالك
                    case "adjust": other = CashDiff; break;                    // عجز أو زيادة الخزنة
                    case "supplier": other = Suppliers; break;                 // حركات المورد من غير فاتورة
                    case "salary": other = Salaries; break;                    // صرف مرتبات
                    case "advance": other = Advances; break;                   // سلفة موظف
                    case "rent_refund": case "rent_deposit": other = RentDeposits; break;   // تأمينات المستأجرين
                    // A landed-cost move tied to an active invoice with LandedCost above 0 is
                    // skipped because that cost is already in the invoice; other landed moves go
                    // against Inventory.
                    case "landed": other = m.RefId is int rv && landedIds.Contains(rv) ? null : Inventory; break;   // مصاريف شحن الفاتورة وقت إنشائها مضافة في الفاتورة نفسها
                    case "void" when m.RefType == "rent": other = RentDeposits; break;   // مرتجع حركة الإيجار
                    case "void" when m.RefType == "supplier": other = Suppliers; break;  // مرتجع حركة المورد
                    case "void" when m.RefType == "payroll": other = Salaries; break;    // مرتجع صرف المرتب
                    case "void" when m.RefType == "advance": other = Advances; break;    // مرتجع السلفة
                    // Kinds not listed, and void moves with other RefTypes, get null and post
                    // nothing here.
                    default: other = null; break;
                }
                // Null means skip the move; an empty string means post the money side only.
                if (other is not null)
                {
                    moveMemo = AccountService.KindName(m.Kind);
                    // A positive Amount debits the money account and credits the contra; a
                    // negative one reverses both sides.
                    Add(m.CreatedAt, acc, m.Amount, moveMemo);
                    if (other != "") Add(m.CreatedAt, other, -m.Amount, moveMemo);
                }
            }

            // عقود الإيجار المنتهية بتأمين محجوز
            foreach (var c in db.RentContracts.AsNoTracking()
                .Where(c => c.DepositKept > 0 && c.EndedAt >= start && c.EndedAt < end).ToList())
            {
                // تأمين محجوز بيتحول من التزام للمستأجر لدخل
                Add(c.EndedAt!.Value, RentDeposits, c.DepositKept, L.T("تأمين محجوز للتلفيات"));
                // The kept deposit moves from RentDeposits, which is debited, to OtherIncome,
                // which is credited, on the day the contract ended.
                Add(c.EndedAt!.Value, OtherIncome, -c.DepositKept, L.T("تأمين محجوز للتلفيات"));
            }

            // المرتبات المصروفة: السلف المخصومة والتأمينات المستحقة
            foreach (var p in db.Payrolls.AsNoTracking().Where(p => p.Status == "paid" && p.PaidAt >= start && p.PaidAt < end).ToList())
            {
                // Lines are loaded per payroll, one query for each.
                var payrollLines = db.PayrollLines.AsNoTracking().Where(l => l.PayrollId == p.Id).ToList();
                var adv = payrollLines.Sum(l => l.Advances);
                var ins = payrollLines.Sum(l => l.Insurance);
                var when = p.PaidAt!.Value;
                // Advances and insurance withheld from paid salaries are added to Salaries and
                // cleared against the advances asset or the accrued liability.
                if (adv > 0) { Add(when, Salaries, adv, L.T("مرتبات")); Add(when, Advances, -adv, L.T("مرتبات")); }
                if (ins > 0) { Add(when, Salaries, ins, L.T("مرتبات")); Add(when, Accrued, -ins, L.T("مرتبات")); }
            }

            // الأصول الثابتة
            AssetService.PostToLedger(db, start, end, Add, acc => CashAccountCode(acc, PaymentMethod.Cash));

            // الموردين من غير فاتورة: الرصيد الافتتاحي والتسويات
            foreach (var sm in db.SupplierMoves.AsNoTracking()
                .Where(s => s.CreatedAt >= start && s.CreatedAt < end && (s.Kind == "opening" || s.Kind == "adjust")).ToList())
            {
                // Supplier opening balances and adjustments are posted without an invoice. A
                // positive Money credits Suppliers, against Capital for openings and
                // SupplierDiscounts for adjustments.
                var kind = SupplierService.KindName(sm.Kind);
                Add(sm.CreatedAt, Suppliers, -sm.Money, kind);
                Add(sm.CreatedAt, sm.Kind == "opening" ? Capital : SupplierDiscounts, sm.Money, kind);
            }
            // حركات المخزن من غير الفواتير: رصيد افتتاحي والجرد والتسويات والهالك والاستهلاك بتكلفتها
            foreach (var m in db.StockMovements.AsNoTracking()
                .Where(m => m.CreatedAt >= start && m.CreatedAt < end && m.RefType != "invoice").ToList())
            {
                // Only opening, adjustment, count, damage and consumption movements are posted;
                // any other reason maps to an empty code and is skipped.
                var (contraCode, memoSm) = m.Reason switch
                {
                    MovementReason.OpeningBalance => (Capital, L.T("رصيد مخزون افتتاحي")),
                    MovementReason.Adjustment or MovementReason.StockCount => (StockDiff, L.T("فروق جرد وتسويات المخزون")),
                    // الهالك والإتلاف والاستهلاك الداخلي على فروق المخزون
                    MovementReason.Damaged or MovementReason.Consumption => (StockDiff, L.T("تالف واستهلاك داخلي")),
                    _ => ("", ""),
                };
                if (contraCode == "") continue;   // باقي الحركات ليها قيود الفواتير
                // Signed value as for invoices: a movement with negative Qty counts as -CostValue,
                // so stock going out credits Inventory and debits the contra.
                var w = m.Qty < 0 ? -m.CostValue : m.CostValue;
                Add(m.CreatedAt, Inventory, w, memoSm);
                Add(m.CreatedAt, contraCode, -w, memoSm);
            }

            // يمسح القيود الآلية القديمة لأيام الفترة ويعمل قيد لكل يوم فيه حركة
            using var tx = db.Database.BeginTransaction();
            // One key per calendar day in the range, so a three-day range gives three keys. Auto
            // entries with these keys are deleted even when the day now has no movement.
            var keys = Enumerable.Range(0, (int)(end - start).TotalDays).Select(d => start.AddDays(d).ToString("yyyy-MM-dd")).ToList();
            // Only entries marked auto with a matching AutoKey are removed; manual entries on the
            // same days stay.
            db.JournalEntries.RemoveRange(db.JournalEntries.Include(e => e.Lines).Where(e =>
                e.Source == "auto" && e.AutoKey != null && keys.Contains(e.AutoKey)));
            // Saved inside the transaction before numbering, so the maximum is taken after the old
            // auto entries are gone.
            db.SaveChanges();
            var number = db.JournalEntries.Max(x => (int?)x.Number) ?? 0;
            var made = 0;
            foreach (var (day, dayLines) in days)
            {
                // A day's lines are merged by account, side and memo, so debits and credits on one
                // account stay on separate lines. Two sales debiting Receivables 115 and 230 under
                // the same memo become one debit of 345.
                var lines = dayLines.GroupBy(x => (x.Code, x.Debit > 0, x.Memo))
                    .Select(g => new JournalLine { GlAccountId = Acc(g.Key.Code), Debit = g.Sum(x => x.Debit), Credit = g.Sum(x => x.Credit), Memo = g.Key.Memo })
                    .Where(l => l.Debit != 0 || l.Credit != 0).ToList();
                if (lines.Count == 0) continue;
                // A day whose debits and credits differ throws. The transaction is then never
                // committed, so the deletions above are rolled back when it is disposed.
                if (lines.Sum(l => l.Debit) != lines.Sum(l => l.Credit))
                    throw new InvalidOperationException(L.F("قيد يوم {0:yyyy/MM/dd} مش متوازن", day));
                // Numbers continue after the highest remaining number, following the days' date
                // order.
                db.JournalEntries.Add(new JournalEntry
                {
                    Number = ++number, Date = day,
                    Description = L.F("قيد يومية آلي — {0:yyyy/MM/dd}", day),
                    Source = "auto", AutoKey = day.ToString("yyyy-MM-dd"),
                    CreatedAt = DateTime.Now, UserName = Session.UserName, Lines = lines,
                });
                // Counts the entries created, which is the return value.
                made++;
            }

            // The audit line is saved with the new entries, and the commit makes the deletions and
            // the inserts take effect together.
            AuditService.Add(db, L.T("توليد قيود آلية"), L.F("من {0:yyyy/MM/dd} إلى {1:yyyy/MM/dd} — {2} قيد", start, to.Date, made));
            db.SaveChanges();
            tx.Commit();
            return made;
        }
    }
}
