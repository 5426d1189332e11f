/*
 * Keeps fixed assets with cost, salvage and a life in months, books one straight-line depreciation
 * row per month until cost minus salvage is used up, records sale or scrapping, and turns
 * purchases, depreciation and disposals into ledger lines. Save, Depreciate and Dispose check the
 * AssetsManage permission and work in one transaction. Accumulated depreciation is always
 * recomputed from the stored rows, each keyed by a "yyyy-MM" period.
 */
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Pricing;
using Seldazo.Core.Security;

namespace Seldazo.Core.Services;

/// <summary>
/// الأصول الثابتة والإهلاك. الأصل بيتسجّل بتكلفته وعمره الإنتاجي، وكل شهر بيتحسب له قسط إهلاك خطي
/// لحد ما التكلفة ناقص الخردة تنزل كلها — آخر قسط بيبقى الباقي بالظبط مش القسط.
///
/// القيود بتروح للأستاذ على حسابات الأصل 15xx ومجمع الإهلاك 1509 ومصروف الإهلاك 5205.
/// </summary>
public static class AssetService
{
    /// <summary>
    /// These are the FixedAsset.Status values. Only Active assets are edited, depreciated or
    /// disposed; Dispose picks Sold for a positive price and Scrapped otherwise.
    /// </summary>
    public const string Active = "active", Sold = "sold", Scrapped = "scrapped";

    // التصنيف -> (حساب الأصل 15xx، العمر المعتاد بالشهور).
    public static readonly (string Key, string Gl, int Life)[] Categories =
    [
        ("furniture", "1501", 60), ("equipment", "1502", 60), ("computers", "1502", 36),
        ("vehicles", "1503", 60), ("buildings", "1504", 240), ("other", "1505", 60),
    ];

    /// <summary>
    /// Any unlisted key, null included, gets the "other" label, which matches Save storing unknown
    /// categories as "other".
    /// </summary>
    public static string CategoryName(string k) => k switch
    {
        "furniture" => L.T("أثاث وتجهيزات"),
        "equipment" => L.T("أجهزة ومعدات"),
        "computers" => L.T("أجهزة كمبيوتر وكاشير"),
        "vehicles" => L.T("سيارات ووسائل نقل"),
        "buildings" => L.T("مباني وتشطيبات"),
        _ => L.T("أصول أخرى"),
    };

    public static string StatusName(string s) => s switch
    {
        Active => L.T("في الخدمة"),
        Sold => L.T("اتباع"),
        Scrapped => L.T("اتستبعد"),
        _ => s,
    };

    /// <summary>
    /// With no match, FirstOrDefault yields a default tuple whose Gl is null, so the result falls
    /// back to 1505, the "other" account.
    /// </summary>
    public static string GlOf(string category)
        => Categories.FirstOrDefault(c => c.Key == category).Gl ?? "1505";


    /// <summary>
    /// The installment is (Cost − Salvage) / LifeMonths, with the difference floored at zero and
    /// passed through PricingEngine.Money; it is 0 for a non-positive life. Depreciate's last
    /// installment absorbs any rounding remainder.
    /// </summary>
    public static decimal Monthly(FixedAsset a)
        => a.LifeMonths > 0 ? PricingEngine.Money(Math.Max(0m, a.Cost - a.Salvage) / a.LifeMonths) : 0m;

    private static void Require()
    {
        if (!Session.Can(Perm.AssetsManage))
            throw new InvalidOperationException(L.T("ليس لديك صلاحية هذه العملية"));
    }

    /// <summary>
    /// Trims, turns blank into null and cuts to max characters, so "  Desk  " with max 2 gives
    /// "De".
    /// </summary>
    private static string? Clean(string? v, int max)
    {
        v = (v ?? "").Trim();
        return v == "" ? null : v.Length <= max ? v : v[..max];
    }

    /// <summary>
    /// Returns the rounded sum of the asset's saved depreciation rows, or 0 when there are none;
    /// rows added to db but not yet saved are not counted.
    /// </summary>
    public static decimal Accumulated(AppDbContext db, int id)
        => PricingEngine.Money(db.AssetDepreciations.Where(d => d.AssetId == id).ToList().Sum(d => d.Amount));

    /// <summary>
    /// قائمة الأصول بحالتها ومعاها مجمع إهلاك كل أصل، مع بحث بالاسم أو الكود أو السيريال أو العهدة أو المكان.
    /// </summary>
    public static List<AssetRow> List(string? status = Active, string? search = null)
    {
        using var db = Db.Create();
        var q = db.FixedAssets.AsNoTracking().AsQueryable();
        // A null or empty status lists assets of every status.
        if (!string.IsNullOrEmpty(status)) q = q.Where(a => a.Status == status);
        var rows = q.OrderByDescending(a => a.PurchaseDate).ThenByDescending(a => a.Id).ToList();
        // All depreciation rows are loaded once and totalled per asset in memory; assets without
        // rows get 0 from GetValueOrDefault.
        var acc = db.AssetDepreciations.AsNoTracking().ToList()
            .GroupBy(d => d.AssetId).ToDictionary(g => g.Key, g => g.Sum(d => d.Amount));

        IEnumerable<AssetRow> list = rows.Select(a => new AssetRow(a, PricingEngine.Money(acc.GetValueOrDefault(a.Id))));
        if (!string.IsNullOrWhiteSpace(search))
        {
            var t = search.Trim();
            // Matching runs in memory: the trimmed term must be a case-insensitive substring of
            // name, code, serial, custodian or location, and null fields count as empty.
            bool Has(string? v) => (v ?? "").Contains(t, StringComparison.OrdinalIgnoreCase);
            list = list.Where(r => Has(r.Asset.Name) || Has(r.Asset.Code) || Has(r.Asset.Serial)
                                 || Has(r.Asset.Custodian) || Has(r.Asset.Location));
        }
        return list.ToList();
    }

    public static AssetRow Get(int id)
    {
        using var db = Db.Create();
        var a = db.FixedAssets.AsNoTracking().First(x => x.Id == id);
        return new AssetRow(a, Accumulated(db, id));
    }

    public static List<AssetDepreciation> Schedule(int id)
    {
        using var db = Db.Create();
        return db.AssetDepreciations.AsNoTracking().Where(d => d.AssetId == id).OrderByDescending(d => d.Period).ToList();
    }

    public static List<AssetCategorySummary> Summary() =>
        List(Active).GroupBy(r => r.Asset.Category)
            .Select(g => new AssetCategorySummary(g.Key, g.Count(), g.Sum(r => r.Asset.Cost), g.Sum(r => r.Accumulated)))
            .ToList();

    /// <summary>
    /// الإضافة والتعديل.
    /// الأصل اللي اتحسب عليه إهلاك بيثبت تكلفته وتاريخ شرائه.
    ///
    /// لو الأصل الجديد اتدفع من حساب (accountId)، ثمنه بيطلع من الحساب ده بحركة خزنة وقت التسجيل.
    /// من غير accountId الأصل بيتسجل من غير أي حركة خزنة.
    /// </summary>
    public static FixedAsset Save(FixedAsset input, int? accountId = null)
    {
        Require();
        var name = Clean(input.Name, 150) ?? throw new InvalidOperationException(L.T("اكتب اسم الأصل"));
        // Unknown categories are stored as "other", not rejected.
        var cat = Categories.Any(c => c.Key == input.Category) ? input.Category : "other";
        var cost = PricingEngine.Money(input.Cost);
        var salvage = PricingEngine.Money(Math.Max(0m, input.Salvage));
        if (cost <= 0) throw new InvalidOperationException(L.T("اكتب تكلفة الأصل"));
        // Negative salvage was already taken as zero; salvage must stay strictly below cost so the
        // depreciable amount is positive.
        if (salvage >= cost) throw new InvalidOperationException(L.T("قيمة الخردة لازم تكون أقل من التكلفة"));
        // حد منطقي: العمر الإنتاجي من شهر لـ 100 سنة.
        if (input.LifeMonths is < 1 or > 1200) throw new InvalidOperationException(L.T("العمر الإنتاجي بالشهور (من 1 لـ 1200)"));


        using var db = Db.Create();
        // If any later step throws, the transaction is disposed without Commit and both
        // SaveChanges calls roll back.
        using var tx = db.Database.BeginTransaction();

        FixedAsset a;
        if (input.Id != 0)
        {
            a = db.FixedAssets.First(x => x.Id == input.Id);
            if (a.Status != Active) throw new InvalidOperationException(L.T("الأصل اتباع أو اتستبعد"));
            // Once any depreciation is booked, cost and purchase date are locked, since the saved
            // installments were computed from them; salvage, life and the other fields can still
            // change.
            if (Accumulated(db, a.Id) > 0 && (cost != a.Cost || input.PurchaseDate.Date != a.PurchaseDate.Date))
                throw new InvalidOperationException(L.T("الأصل اتحسب عليه إهلاك — التكلفة وتاريخ الشراء مبيتغيروش"));
            a.Code = Clean(input.Code, 40) ?? a.Code;
        }
        else
        {
            a = new FixedAsset { Status = Active, CreatedAt = DateTime.Now, UserName = Session.UserName };
            // The generated code is the current year plus the count of all stored assets plus one,
            // padded to five digits; with 41 assets the suffix is 00042.
            a.Code = Clean(input.Code, 40) ?? $"AST-{DateTime.Now:yyyy}-{db.FixedAssets.Count() + 1:D5}";
            db.FixedAssets.Add(a);
        }
        a.Name = name;
        a.Category = cat;
        a.Serial = Clean(input.Serial, 80);
        a.Location = Clean(input.Location, 100);
        a.Custodian = Clean(input.Custodian, 100);
        a.PurchaseDate = input.PurchaseDate.Date;
        a.Cost = cost;
        a.Salvage = salvage;
        a.LifeMonths = input.LifeMonths;
        a.Notes = Clean(input.Notes, 500);

        // The paying account is set only on creation, so edits never change AccountId or move
        // money; a null from Pick aborts the save.
        if (input.Id == 0 && accountId is > 0)
            a.AccountId = AccountService.Pick(db, accountId, PaymentMethod.Cash)
                          ?? throw new InvalidOperationException(L.T("الحساب غير موجود"));
        // This save gives a new asset its Id, which the cash movement below references.
        db.SaveChanges();

        // حركة الخزنة بتتسجل بس لو الأصل الجديد اتدفع من حساب.
        if (input.Id == 0 && a.AccountId is { } srcId)
            AccountService.Move(db, srcId, -cost, "asset_buy", "asset", a.Id,
                L.F("شراء أصل: {0}", name), a.PurchaseDate.AddHours(12));

        AuditService.Add(db, input.Id == 0 ? L.T("إضافة أصل") : L.T("تعديل أصل"), $"{a.Code} — {name} — {cost:N2}");
        // Stores the audit entry and any cash movement; none of it is kept unless the commit below
        // runs.
        db.SaveChanges();
        tx.Commit();
        return a;
    }

    /// <summary>
    /// الأشهر اللي لسه متحسبش إهلاكها لحد الشهر المحدد —
    /// من شهر الشراء، محذوف منها المسجلة فعلًا.
    /// </summary>

    public static List<string> PendingMonths(AppDbContext db, FixedAsset a, DateTime until)
    {
        if (a.Status != Active) return new List<string>();
        var done = db.AssetDepreciations
            .Where(d => d.AssetId == a.Id)
            .Select(d => d.Period)
            .ToHashSet();
        // Counting starts at the first of the purchase month, so that month gets a full
        // installment. For an asset bought mid-March, with until in May and March already booked,
        // this returns April and May.
        var start = new DateTime(a.PurchaseDate.Year, a.PurchaseDate.Month, 1);
        var untilMonth = new DateTime(until.Year, until.Month, 1);
        var months = new List<string>();
        // The month of until is included, and at most 1200 months are listed, the longest life
        // Save accepts.
        for (var m = start; m <= untilMonth && months.Count < 1200; m = m.AddMonths(1))
        {
            var key = m.ToString("yyyy-MM");
            if (!done.Contains(key)) months.Add(key);
        }
        return months;
    }

    /// <summary>
    /// تسجيل الإهلاك لحد شهر معين — بيمشي على الأصول الفعالة اللي فيها أشهر متبقية.
    /// الإهلاك بيقف لما الباقي من التكلفة ناقص الخردة يوصل 0.004 أو أقل.
    /// </summary>

    public static (int Count, decimal Total) Depreciate(DateTime until)
    {
        Require();
        // Any day stands for its whole month; the current month may be booked, but later months
        // are rejected.
        var cut = new DateTime(until.Year, until.Month, 1);
        if (cut > new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1))
            throw new InvalidOperationException(L.T("مينفعش تسجّل إهلاك لشهر لسه مجاش"));

        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();
        int n = 0; decimal total = 0;

        foreach (var a in db.FixedAssets.Where(x => x.Status == Active).ToList())
        {
            // Rows below are added without saving, so left is reduced locally rather than
            // requeried through Accumulated.
            var left = PricingEngine.Money(a.Cost - a.Salvage - Accumulated(db, a.Id));
            var month = Monthly(a);
            var booked = db.AssetDepreciations.Count(d => d.AssetId == a.Id);
            foreach (var per in PendingMonths(db, a, cut))
            {
                if (left <= 0.004m) break;
                // booked becomes this row's installment number, and at LifeMonths the row takes
                // everything left. For cost 1000, salvage 0 and life 3, if Monthly gives 333.33,
                // rows one and two take 333.33 and row three takes 333.34.
                var amt = ++booked >= a.LifeMonths ? left : Math.Min(month, left);
                db.AssetDepreciations.Add(new AssetDepreciation { AssetId = a.Id, Period = per, Amount = amt, CreatedAt = DateTime.Now });
                left = PricingEngine.Money(left - amt);
                total += amt; n++;
            }
        }
        // The audit entry is added only when at least one installment was booked.
        if (n > 0)
            AuditService.Add(db, L.T("إهلاك الأصول"), L.F("لحد {0:yyyy-MM} — {1} قسط — {2:N2}", cut, n, total));
        db.SaveChanges();
        tx.Commit();
        return (n, PricingEngine.Money(total));
    }

    /// <summary>«أشهر متأخرة» على الشاشة — لازم تحسب نفس الشرط بتاع <see cref="Depreciate"/>.</summary>

    public static (int Count, decimal Total) Pending(DateTime until)
    {
        // Runs the same loop as Depreciate without writing anything: there is no permission or
        // future-month check, and left is not rounded after each step.
        using var db = Db.Create();
        int n = 0; decimal total = 0;
        foreach (var a in db.FixedAssets.AsNoTracking().Where(x => x.Status == Active).ToList())
        {
            var left = a.Cost - a.Salvage - Accumulated(db, a.Id);
            var month = Monthly(a);
            var booked = db.AssetDepreciations.Count(d => d.AssetId == a.Id);
            foreach (var per in PendingMonths(db, a, until))
            {
                if (left <= 0.004m) break;
                if (month <= 0) break;            // عمر إنتاجي = صفر ⇒ قسط صفر
                var amt = ++booked >= a.LifeMonths ? left : Math.Min(month, left);
                left -= amt; total += amt; n++;
            }
        }
        return (n, PricingEngine.Money(total));
    }

    /// <summary>
    /// بيع أو استبعاد أصل — بيرجع الربح (أو الخسارة بالسالب) مقابل صافي القيمة الدفترية.
    /// ثمن البيع بيدخل الخزنة المختارة.
    /// </summary>

    public static decimal Dispose(int id, decimal price, int? accountId, DateTime date, string? notes)
    {
        Require();
        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();
        var a = db.FixedAssets.First(x => x.Id == id);
        if (a.Status != Active) throw new InvalidOperationException(L.T("الأصل اتباع أو اتستبعد"));
        if (date.Date < a.PurchaseDate.Date) throw new InvalidOperationException(L.T("تاريخ البيع قبل تاريخ الشراء"));

        price = PricingEngine.Money(Math.Max(0m, price));
        int? toAcc = null;
        // Only a positive price needs a receiving account; scrapping moves no money.
        if (price > 0)
            toAcc = AccountService.Pick(db, accountId, PaymentMethod.Cash)
                    ?? throw new InvalidOperationException(L.T("اختار الخزنة اللي هيدخل فيها ثمن البيع"));

        // Salvage is not part of the gain, and months not yet booked are not depreciated here.
        // With cost 10,000 and accumulated 6,000, a price of 5,000 gives a gain of 1,000, and a
        // price of 0 gives −4,000.
        var gain = PricingEngine.Money(price - (a.Cost - Accumulated(db, a.Id)));
        a.Status = price > 0 ? Sold : Scrapped;
        a.DisposedAt = date.Date;
        a.DisposalPrice = price;
        a.DisposalAccountId = toAcc;
        // Notes are appended after " — "; with no earlier notes the leading dash and spaces are
        // trimmed, and the result is cut to 500 characters.
        if (!string.IsNullOrWhiteSpace(notes)) a.Notes = Clean((a.Notes + " — " + notes).Trim(' ', '—'), 500);

        if (toAcc is { } acc)
            AccountService.Move(db, acc, price, "asset_sell", "asset", a.Id, L.F("بيع أصل: {0}", a.Name), date.Date.AddHours(12));

        AuditService.Add(db, price > 0 ? L.T("بيع أصل") : L.T("استبعاد أصل"),
            $"{a.Name} — {price:N2} — " + (gain >= 0 ? L.F("ربح {0:N2}", gain) : L.F("خسارة {0:N2}", -gain)));
        db.SaveChanges();
        tx.Commit();
        return gain;
    }

    /// <summary>
    /// القيود اللي بتروح للأستاذ في الفترة — شراء الأصل، إهلاكه الشهري (آخر يوم في الشهر)، وبيعه أو استبعاده —
    /// كل واحدة على يومها.
    /// </summary>

    internal static void PostToLedger(AppDbContext db, DateTime start, DateTime end,
        Action<DateTime, string, decimal, string> add, Func<int?, string> byAccount)
    {
        // Each purchase dated in [start, end) posts its cost to the category account against the
        // paying account, or against Capital when none was recorded; each pair nets to zero.
        foreach (var a in db.FixedAssets.AsNoTracking().Where(a => a.PurchaseDate >= start && a.PurchaseDate < end).ToList())
        {
            var txt = L.T("شراء أصول ثابتة");
            add(a.PurchaseDate, GlOf(a.Category), a.Cost, txt);
            add(a.PurchaseDate, a.AccountId is { } paid ? byAccount(paid) : AccountingService.Capital, -a.Cost, txt);
        }

        // Rows are totalled per period across all assets and posted on the month's last day, kept
        // only if that day falls in [start, end); a February period posts on the 28th or 29th.
        foreach (var g in db.AssetDepreciations.AsNoTracking().ToList().GroupBy(d => d.Period))
        {
            var day = DateTime.ParseExact(g.Key + "-01", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            var monthEnd = day.AddMonths(1).AddDays(-1);
            if (monthEnd < start || monthEnd >= end) continue;
            var amt = g.Sum(d => d.Amount);
            var txt = L.T("إهلاك الأصول");
            add(monthEnd, AccountingService.Depreciation, amt, txt);
            add(monthEnd, AccountingService.AccDepreciation, -amt, txt);
        }

        // Disposals in the range reverse cost and accumulated depreciation, and the difference
        // goes to AssetGain or AssetLoss so the lines net to zero. Cost 10,000, accumulated 6,000
        // and price 5,000 post +5,000, +6,000, −10,000 and −1,000.
        foreach (var a in db.FixedAssets.AsNoTracking().Where(a => a.Status != Active && a.DisposedAt >= start && a.DisposedAt < end).ToList())
        {
            var date = a.DisposedAt!.Value;
            var acc = Accumulated(db, a.Id);
            var gain = PricingEngine.Money(a.DisposalPrice - (a.Cost - acc));
            var txt = a.DisposalPrice > 0 ? L.T("بيع أصول ثابتة") : L.T("استبعاد أصول ثابتة");
            if (a.DisposalPrice > 0)
                add(date, byAccount(a.DisposalAccountId), a.DisposalPrice, txt);
            if (acc > 0) add(date, AccountingService.AccDepreciation, acc, txt);
            add(date, GlOf(a.Category), -a.Cost, txt);
            if (gain > 0) add(date, AccountingService.AssetGain, -gain, txt);
            else if (gain < 0) add(date, AccountingService.AssetLoss, -gain, txt);
        }
    }
}

