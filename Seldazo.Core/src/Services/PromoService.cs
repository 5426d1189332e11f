/*
 * Works out and records invoice promotions: automatic offers, a coupon and loyalty-point
 * redemption, with their settings read through AppSettings. Apply runs before saving. It adds the
 * best offer for each product line to that line's discount, then takes a coupon and points off the
 * remaining total, and returns the adjusted lines plus a PromoResult without writing anything.
 * After the invoice is saved, AfterInvoice uses the coupon and adds point entries, and VoidInvoice
 * later reverses both. Point balances are never stored; they are summed from LoyaltyEntries rows.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Pricing;

namespace Seldazo.Core.Services;

/// <summary>العروض والكوبونات والنقاط — كلها بنقطة واحدة على فاتورة الكاشير والفاتورة اليدوية.</summary>
public static class PromoService
{
    // ===== الإعدادات =====
    public static bool PointsOn { get => AppSettings.GetBool("LoyaltyPoints", true); set => AppSettings.Set("LoyaltyPoints", value.ToString()); }
    /// <summary>كل كام جنيه يكسب نقطة واحدة.</summary>
    public static decimal EarnPer { get => AppSettings.GetDecimal("LoyaltyEarnPer", 10); set => AppSettings.SetDecimal("LoyaltyEarnPer", Math.Max(0, value)); }
    /// <summary>قيمة النقطة الواحدة بالجنيه.</summary>
    public static decimal PointValue { get => AppSettings.GetDecimal("LoyaltyPointValue", 0.1m); set => AppSettings.SetDecimal("LoyaltyPointValue", Math.Max(0, value)); }
    /// <summary>أقل عدد نقاط مسموح استبدالها.</summary>
    public static decimal MinRedeem { get => AppSettings.GetDecimal("LoyaltyMinRedeem", 50); set => AppSettings.SetDecimal("LoyaltyMinRedeem", Math.Max(0, value)); }
    /// <summary>أقصى نسبة من الفاتورة ممكن تتدفع نقاط.</summary>
    public static decimal MaxPct { get => AppSettings.GetDecimal("LoyaltyMaxPct", 50); set => AppSettings.SetDecimal("LoyaltyMaxPct", Math.Clamp(value, 0, 100)); }

    /// <summary>الرصيد الحالي — مجموع الحركات (موجب اكتساب، سالب استبدال/انتهاء/تسوية).</summary>
    public static decimal PointsBalance(int customerId)
    {
        // Opens its own context; callers that already hold a context use the overload below so the
        // balance reads from the same context.
        using var db = Db.Create();
        return PointsBalance(db, customerId);
    }

    /// <summary>
    /// The sum runs in memory after ToList and is rounded to two places; a customer with no entries
    /// gets 0.
    /// </summary>
    internal static decimal PointsBalance(AppDbContext db, int customerId)
        => Math.Round(db.LoyaltyEntries.Where(e => e.CustomerId == customerId).Select(e => e.Points).ToList().Sum(), 2);

    // ===== العروض الفعّالة دلوقتي =====
    public static List<Offer> ActiveOffers(AppDbContext db, DateTime now)
    {
        // Times are compared as "HH:mm" strings by ordinal order, so TimeFrom and TimeTo only
        // compare correctly as zero-padded 24-hour text; Days holds DayOfWeek numbers, 0 being
        // Sunday.
        var hm = now.ToString("HH:mm");
        var dow = ((int)now.DayOfWeek).ToString();
        // Only IsActive is filtered in the database; date, day and time rules run in memory on the
        // loaded offers.
        return db.Offers.Where(o => o.IsActive).ToList().Where(o =>
        {
            // Both date bounds are inclusive and compared by day only, so an offer ending today is
            // still live all day.
            if (o.DateFrom is { } df && now.Date < df.Date) return false;
            if (o.DateTo is { } dt && now.Date > dt.Date) return false;
            // Days entries must equal the day number exactly, since the split pieces are not
            // trimmed.
            if (!string.IsNullOrEmpty(o.Days) && !o.Days.Split(',').Contains(dow)) return false;
            if (!string.IsNullOrEmpty(o.TimeFrom) && !string.IsNullOrEmpty(o.TimeTo))
            {
                // The start is inclusive and the end exclusive. When TimeFrom is later than TimeTo
                // the window wraps midnight: for 22:00 to 02:00, 23:30 and 01:00 pass and 12:00
                // fails. If only one bound is set, no time rule applies.
                var inRange = string.CompareOrdinal(o.TimeFrom, o.TimeTo) <= 0
                    ? string.CompareOrdinal(hm, o.TimeFrom) >= 0 && string.CompareOrdinal(hm, o.TimeTo) < 0
                    : string.CompareOrdinal(hm, o.TimeFrom) >= 0 || string.CompareOrdinal(hm, o.TimeTo) < 0; // بتعدّي نص الليل
                if (!inRange) return false;
            }
            return true;
        }).ToList();
    }

    /// <summary>السطر ده عليه العرض ده؟ (الصنف/القسم مش من الشاشة — الفاتورة اليدوية فيها صنف حر).</summary>
    private static bool Matches(Offer o, PromoLine l)
        => o.ProductId is { } p ? p == l.ProductId
         : o.CategoryId is { } c ? c == l.CategoryId
         : true;   // العرض على كل الفاتورة

    /// <summary>تطبيق العروض والكوبون والنقاط. بيرجّع السطور بعد الخصم الآلي + قايمة الخصومات والأخطاء.</summary>
    public static (List<LineInput> lines, PromoResult promo) Apply(AppDbContext db,
        IReadOnlyList<PromoLine> lines, IReadOnlyList<LineInput> inputs, decimal invoiceDiscount, PromoRequest? req)
    {
        var res = new PromoResult();
        // Works on a copy, so the caller's inputs stay unchanged; index i in outp always matches
        // index i in lines.
        var outp = inputs.ToList();

        // ===== العروض الآلية =====
        var offers = ActiveOffers(db, DateTime.Now);
        if (offers.Count > 0)
        {
            // Stops at the shorter list, so extra entries in either list get no offer.
            for (int i = 0; i < outp.Count && i < lines.Count; i++)
            {
                var l = lines[i];
                // Only product sale lines (LineKind.Product with a product) get automatic offers.
                if (l.Kind != LineKind.Product || l.ProductId is null) continue;   // مبيعات صنف بس — مش خدمة/مرتجع/تسوية
                var it = outp[i];
                var gross = PricingEngine.Money(it.Qty * it.UnitPrice);
                // Offers never stack on a line: only the largest discount wins, and on a tie the
                // first offer found is kept.
                decimal best = 0; var bestName = "";
                foreach (var o in offers.Where(o => Matches(o, l)))
                {
                    decimal d;
                    // Percent is capped at 100, so a 10% offer on a gross of 250 gives 25.
                    if (o.Kind == "percent") d = PricingEngine.Money(gross * Math.Min(100, o.Percent) / 100m);
                    else
                    {
                        // اشتري وخد — بيشتغل على السطر الأول بس واللي من نفس الوحدة
                        if (o.BuyQty <= 0 || o.FreeQty <= 0 || l.IsPack) continue;
                        // Collects every non-pack product line for the same product; i itself
                        // always qualifies, so the list is never empty.
                        var same = Enumerable.Range(0, Math.Min(lines.Count, outp.Count))
                            .Where(k => lines[k].Kind == LineKind.Product && lines[k].ProductId == l.ProductId && !lines[k].IsPack).ToList();
                        // The whole buy-X-get-Y discount lands on the first matching line, so it
                        // is not counted again on the later ones.
                        if (same[0] != i) continue;
                        var cycle = o.BuyQty + o.FreeQty;
                        // Free units come from the combined quantity but are priced at this line's
                        // unit price and capped at its quantity. Example: buy 2 get 1, quantities
                        // 4 and 3 at 10 each: floor(7/3)=2 free, min(2,4)×10 = 20 off the first
                        // line.
                        d = PricingEngine.Money(Math.Min(Math.Floor(same.Sum(k => outp[k].Qty) / cycle) * o.FreeQty, it.Qty) * it.UnitPrice);
                    }
                    if (d > best) { best = d; bestName = o.Name; }
                }
                // Keeps the line's total discount within its gross: gross 100 with 90 already off
                // lets at most 10 more through.
                best = Math.Min(best, Math.Max(0, gross - it.Discount));
                if (best <= 0) continue;
                outp[i] = it with { Discount = PricingEngine.Money(it.Discount + best) };
                res.Auto += best;
                // Totals are keyed by offer name, so offers that share a name are merged.
                res.Offers[bestName] = (res.Offers.GetValueOrDefault(bestName)) + best;
            }
        }

        // ===== المجموع الحالي (بعد العروض، من غير خصم الفاتورة) =====
        decimal baseTotal = outp.Where(i => i.Discountable).Sum(i => Math.Max(0, PricingEngine.Money(i.Qty * i.UnitPrice) - i.Discount)) - invoiceDiscount;
        // Only Discountable lines count, each floored at zero; the invoice discount is then taken
        // off and the result never goes below zero.
        baseTotal = Math.Max(0, PricingEngine.Money(baseTotal));

        // ===== الكوبون =====
        var code = req?.Coupon?.Trim().ToUpperInvariant();
        // The code is trimmed and upper-cased to match how SaveCoupon stores codes.
        if (!string.IsNullOrEmpty(code))
        {
            var cp = db.Coupons.FirstOrDefault(x => x.Code == code && x.IsActive);
            // Rejected if missing, inactive, expired before today or used up; the expiry day
            // itself still works, and MaxUses 0 means unlimited.
            if (cp is null || (cp.ExpiresAt is { } ex && ex.Date < DateTime.Today) || (cp.MaxUses > 0 && cp.Used >= cp.MaxUses))
                res.Errors.Add(L.F("الكوبون {0} مش صالح", code));
            else if (baseTotal < cp.MinTotal)
                res.Errors.Add(L.F("الكوبون محتاج فاتورة {0} على الأقل", cp.MinTotal.ToString("N2")));
            else
            {
                // Type 0 is a percent capped at 100; any other type is a fixed amount capped at
                // the total, so a 100 coupon on an 80 total gives 80.
                var amt = cp.Type == 0 ? PricingEngine.Money(baseTotal * Math.Min(100, cp.Value) / 100m) : Math.Min(PricingEngine.Money(cp.Value), baseTotal);
                // Lowering baseTotal here means the points cap below is measured after the coupon.
                res.Coupon = code; res.CouponValue = amt; res.InvDisc += amt; baseTotal -= amt;
            }
        }

        // ===== النقاط =====
        Customer? cust = null;
        // A given CustomerId wins over the phone; the phone must match exactly after trimming.
        if (req?.CustomerId is { } cid) cust = db.Customers.FirstOrDefault(x => x.Id == cid);
        else if (!string.IsNullOrWhiteSpace(req?.CustomerPhone)) cust = db.Customers.FirstOrDefault(x => x.Phone == req!.CustomerPhone!.Trim());

        // Balance is reported even when nothing is redeemed.
        if (cust is not null && PointsOn)
        {
            var balance = PointsBalance(db, cust.Id);
            res.Balance = balance;
            // Negative requests count as zero and are ignored.
            var want = Math.Round(Math.Max(0, req?.RedeemPoints ?? 0), 2);
            if (want > 0)
            {
                // The 0.001 margin absorbs rounding. Checks run in order: balance, then the
                // minimum. A zero PointValue gives no redemption and no error.
                if (want > balance + 0.001m) res.Errors.Add(L.F("رصيد العميل {0} نقطة بس", balance.ToString("0.##")));
                else if (want < MinRedeem) res.Errors.Add(L.F("أقل استبدال {0} نقطة", MinRedeem.ToString("0.##")));
                else if (PointValue > 0)
                {
                    // The value is capped by MaxPct of the remaining total. Example: 200 points at
                    // 0.1 is 20, but a 30 total at 50% caps it at 15, so 150 points are recorded.
                    var val = Math.Min(PricingEngine.Money(want * PointValue), PricingEngine.Money(baseTotal * MaxPct / 100m));
                    res.Points = Math.Round(val / PointValue, 2);   // أكتر من أقصى نسبة → نقاصّها للي فعلاً اتخصم
                    res.PointsValue = val; res.InvDisc += val;
                }
            }
        }
        // Auto and InvDisc are summed from values that were each rounded; rounding the totals once
        // more keeps them in money form.
        res.Auto = PricingEngine.Money(res.Auto);
        res.InvDisc = PricingEngine.Money(res.InvDisc);
        return (outp, res);
    }

    /// <summary>بعد حفظ الفاتورة: استهلاك الكوبون + حركات النقاط (المستبدل/المكتسب/المرتجع).</summary>
    internal static void AfterInvoice(AppDbContext db, Invoice inv, Customer? customer, PromoResult? promo)
    {
        // Only tracks changes on db; the caller's SaveChanges persists them. First throws if the
        // coupon code no longer exists.
        if (promo?.Coupon is { } code)
        {
            db.Coupons.First(x => x.Code == code).Used += 1;
            inv.CouponCode = code;
        }
        if (customer is null || !PointsOn) return;

        // Redeemed points are stored as a negative entry, which lowers the summed balance.
        if (promo is { Points: > 0 })
        {
            db.LoyaltyEntries.Add(new LoyaltyEntry { CustomerId = customer.Id, InvoiceId = inv.Id, Kind = "redeem", Points = -promo.Points, CreatedAt = DateTime.Now });
            inv.PointsRedeemed = promo.Points;
        }
        // Earned points are whole: NetTotal 95 with EarnPer 10 gives 9. Any invoice type other
        // than Sale subtracts the same amount as a return.
        if (EarnPer > 0 && inv.NetTotal > 0)
        {
            var earn = Math.Floor(inv.NetTotal / EarnPer);
            if (earn > 0)
                db.LoyaltyEntries.Add(new LoyaltyEntry
                {
                    CustomerId = customer.Id, InvoiceId = inv.Id,
                    Kind = inv.Type == InvoiceType.Sale ? "earn" : "return",
                    Points = inv.Type == InvoiceType.Sale ? earn : -earn,
                    CreatedAt = DateTime.Now,
                });
        }
    }

    /// <summary>إلغاء فاتورة — بننشئ حركة عكسية (الإرشفة والتدقيق: السطر اللي فات يفضل، والجديد يوضّحه).</summary>
    internal static void VoidInvoice(AppDbContext db, Invoice inv)
    {
        // Nets all entries of the invoice per customer, earlier void rows included, so voiding
        // twice finds zero the second time and adds nothing. Old rows are never deleted.
        foreach (var g in db.LoyaltyEntries.Where(e => e.InvoiceId == inv.Id).ToList().GroupBy(e => e.CustomerId))
        {
            var net = g.Sum(e => e.Points);
            if (Math.Abs(net) > 0.001m)
                db.LoyaltyEntries.Add(new LoyaltyEntry { CustomerId = g.Key, InvoiceId = inv.Id, Kind = "void", Points = -net, Notes = L.T("إلغاء فاتورة"), CreatedAt = DateTime.Now });
        }
        if (inv.CouponCode is { } code)
        {
            var c = db.Coupons.FirstOrDefault(c => c.Code == code);
            // Used is only decremented while above zero, so it never turns negative.
            if (c is not null && c.Used > 0) c.Used -= 1;
        }
    }

    // ===== إدارة العروض =====
    /// <summary>نص العرض للعرض في الجدول والإشعار.</summary>
    public static string OfferText(Offer o, string? productName, string? categoryName)
    {
        // A product name wins over a category; with neither, the offer reads as covering all
        // items.
        var scope = productName ?? (categoryName is not null ? L.F("قسم {0}", categoryName) : L.T("كل الأصناف"));
        // Any Kind other than "bxgy" is described as a percent discount.
        string body = o.Kind == "bxgy" ? L.F("اشتري {0} وخد {1} ببلاش", o.BuyQty.ToString("0.##"), o.FreeQty.ToString("0.##"))
                                       : L.F("خصم {0}%", o.Percent.ToString("0.##"));
        var when = new List<string>();
        if (!string.IsNullOrEmpty(o.TimeFrom) && !string.IsNullOrEmpty(o.TimeTo)) when.Add(L.F("من {0} لـ {1}", o.TimeFrom, o.TimeTo));
        // Only the end date is shown; days and the start date are left out of the text.
        if (o.DateTo is { } dt) when.Add(L.F("لحد {0}", dt.ToString("yyyy/MM/dd")));
        return body + " — " + scope + (when.Count > 0 ? " (" + string.Join(" · ", when) + ")" : "");
    }

    /// <summary>حفظ العرض بعد التحقق من بياناته.</summary>
    public static void SaveOffer(Offer o)
    {
        // Validation runs before any context opens; the localized message is meant to be shown
        // as-is.
        if (string.IsNullOrWhiteSpace(o.Name)) throw new InvalidOperationException(L.T("اكتب اسم العرض"));
        if (o.Kind == "percent" && (o.Percent <= 0 || o.Percent > 100)) throw new InvalidOperationException(L.T("اكتب نسبة الخصم"));
        if (o.Kind == "bxgy" && (o.BuyQty <= 0 || o.FreeQty <= 0)) throw new InvalidOperationException(L.T("اكتب كمية الشراء والكمية المجانية"));
        // «اشتري وخد» على الفاتورة كلها من غير صنف غلط لأنه مبني على الكمية مش القيمة.
        if (o.Kind == "bxgy" && o.ProductId is null) throw new InvalidOperationException(L.T("عرض «اشتري وخد» لازم يكون على صنف معيّن"));
        using var db = Db.Create();
        // Id 0 marks a new offer, which also gets its creation time.
        if (o.Id == 0) { o.CreatedAt = DateTime.Now; db.Offers.Add(o); }
        else db.Offers.Update(o);
        // The audit row is written by the same SaveChanges as the offer.
        AuditService.Add(db, L.T("عرض"), o.Name, null);
        db.SaveChanges();
    }

    public static List<(Offer o, string text, bool live)> OfferList()
    {
        using var db = Db.Create();
        // An offer is live if it passes every ActiveOffers rule at this moment; the list puts
        // active offers first, newest first.
        var live = ActiveOffers(db, DateTime.Now).Select(o => o.Id).ToHashSet();
        // Names missing from these lookups come back null, so the text falls back to category or
        // all items.
        var prods = db.Products.ToDictionary(p => p.Id, p => p.Name);
        var cats = db.Categories.ToDictionary(c => c.Id, c => c.Name);
        return db.Offers.OrderByDescending(o => o.IsActive).ThenByDescending(o => o.Id).ToList()
            .Select(o => (o, OfferText(o, o.ProductId is { } p ? prods.GetValueOrDefault(p) : null,
                                        o.CategoryId is { } c ? cats.GetValueOrDefault(c) : null), live.Contains(o.Id))).ToList();
    }

    /// <summary>
    /// Throws if no offer has this id; the same holds for DeleteOffer.
    /// </summary>
    public static void ToggleOffer(int id) { using var db = Db.Create(); var o = db.Offers.First(x => x.Id == id); o.IsActive = !o.IsActive; db.SaveChanges(); }
    public static void DeleteOffer(int id) { using var db = Db.Create(); db.Offers.Remove(db.Offers.First(x => x.Id == id)); db.SaveChanges(); }

    // ===== الكوبونات =====
    public static List<Coupon> Coupons() { using var db = Db.Create(); return db.Coupons.OrderByDescending(c => c.IsActive).ThenByDescending(c => c.Id).ToList(); }

    /// <summary>حفظ كوبون — الكود بحروف كبيرة ومنه بنشيل المسافات والرموز.</summary>
    public static void SaveCoupon(Coupon c)
    {
        // Keeps only letters, digits, '-' and '_' after trimming and upper-casing: " save 10% "
        // becomes "SAVE10".
        c.Code = new string((c.Code ?? "").Trim().ToUpperInvariant().Where(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_').ToArray());
        if (c.Code.Length == 0) throw new InvalidOperationException(L.T("اكتب كود الكوبون"));
        if (c.Value <= 0) throw new InvalidOperationException(L.T("اكتب قيمة الخصم"));
        // A percent above 100 is clamped rather than rejected.
        if (c.Type == 0 && c.Value > 100) c.Value = 100;   // خصم بالنسبة مينفعش يعدّي 100%
        using var db = Db.Create();
        // Uniqueness is checked against other rows, so re-saving an existing coupon passes.
        if (db.Coupons.Any(x => x.Code == c.Code && x.Id != c.Id)) throw new InvalidOperationException(L.F("الكود {0} مستخدم", c.Code));
        if (c.Id == 0) db.Coupons.Add(c); else db.Coupons.Update(c);
        AuditService.Add(db, L.T("كوبون"), c.Code, null);
        db.SaveChanges();
    }

    // ===== النقاط — تسوية وأرصدة =====
    /// <summary>تسوية يدوية للنقاط (موجبة إضافة، سالبة خصم) مع سبب.</summary>
    public static void AdjustPoints(int customerId, decimal points, string notes)
    {
        // Zero is rejected; any other value is rounded to two places and stored with no invoice.
        if (points == 0) throw new InvalidOperationException(L.T("اكتب عدد النقاط"));
        using var db = Db.Create();
        // First throws if the customer does not exist, before any entry is added.
        var c = db.Customers.First(x => x.Id == customerId);
        db.LoyaltyEntries.Add(new LoyaltyEntry { CustomerId = customerId, Kind = "adjust", Points = Math.Round(points, 2), Notes = notes, CreatedAt = DateTime.Now });
        AuditService.Add(db, L.T("تسوية نقاط"), $"{c.Name} — {points:0.##}", null);
        db.SaveChanges();
    }

    /// <summary>أرصدة كل العملاء اللي عندهم نقط — مرتّبين الأعلى الأول.</summary>
    public static List<(Customer c, decimal points)> Balances()
    {
        using var db = Db.Create();
        // Loads every entry into memory and drops customers whose points net to zero.
        var sums = db.LoyaltyEntries.ToList().GroupBy(e => e.CustomerId)
            .Select(g => (id: g.Key, pts: g.Sum(e => e.Points))).Where(x => x.pts != 0).ToList();
        var ids = sums.Select(s => s.id).ToList();
        var cs = db.Customers.Where(c => ids.Contains(c.Id)).ToDictionary(c => c.Id);
        // Ids with no matching customer row are skipped, and the result is ordered by points,
        // highest first.
        return sums.Where(s => cs.ContainsKey(s.id)).Select(s => (cs[s.id], s.pts)).OrderByDescending(x => x.pts).ToList();
    }
}
