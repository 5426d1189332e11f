using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Pricing;
using Seldazo.Core.Security;

namespace Seldazo.Core.Services;

/// <summary>وصفات التصنيع — قائمة مواد لكل صنف بكمية محددة للوحدة الواحدة. عند البيع
/// بتنزل مكوّناته بنسبها (تصنيع وقت البيع)، ولما بيتصنع صنف ليه وصفة في مخزونه بتنزل
/// مكوّناته عند الأمر (تصنيع وقت الإنتاج).</summary>
public static class RecipeService
{
    // ===== شاشة الوصفات ورصيد الأصناف =====

    public static List<Product> ActiveProducts(bool stockedOnly = false)
    {
        using var db = Db.Create();
        return db.Products.Where(p => p.IsActive && (!stockedOnly || p.TrackStock)).OrderBy(p => p.Name).ToList();
    }

    /// <summary>الأصناف القابلة للتصنيع — متتبَّعة في المخزون وعندها وصفة على الأقل.</summary>
    public static List<Product> Producible()
    {
        using var db = Db.Create();
        var ids = ProductsWithRecipe(db);
        return db.Products.Where(p => p.IsActive && p.TrackStock && ids.Contains(p.Id)).OrderBy(p => p.Name).ToList();
    }

    public static HashSet<int> ProductsWithRecipe(AppDbContext db)
        => db.Recipes.Select(r => r.ProductId).Distinct().ToHashSet();

    /// <summary>سطور الوصفة مع بيانات كل مكوّن.</summary>
    public static List<RecipeLine> Lines(int productId)
    {
        using var db = Db.Create();
        return Lines(db, productId);
    }

    internal static List<RecipeLine> Lines(AppDbContext db, int productId)
    {
        var rows = db.Recipes.Where(r => r.ProductId == productId).OrderBy(r => r.Id).ToList();
        var ids = rows.Select(r => r.ComponentId).ToList();
        var comps = db.Products.Where(p => ids.Contains(p.Id)).ToDictionary(p => p.Id);
        // Recipe rows whose component product no longer exists are skipped.
        return rows.Where(r => comps.ContainsKey(r.ComponentId))
            .Select(r => new RecipeLine(r, comps[r.ComponentId], ComponentCost(db, comps[r.ComponentId], 0)))
            .ToList();
    }

    /// <summary>تكلفة الوحدة الحالية للمكوّن — لو هو صنف مش متتبَّع وليه وصفة بتتحسب تكلفته
    /// من وصفته (مستويات التصنيع).</summary>
    static decimal ComponentCost(AppDbContext db, Product c, int depth)
        => c.TrackStock ? c.AverageCost
            : (depth >= 6 || !db.Recipes.Any(r => r.ProductId == c.Id)) ? c.CostPrice : UnitCost(db, c.Id, depth + 1);

    /// <summary>تكلفة الوحدة = مجموع (نسبة المكوّن × تكلفة المكوّن).</summary>
    public static decimal UnitCost(AppDbContext db, int productId, int depth = 0)
    {
        decimal cost = 0;
        foreach (var r in db.Recipes.Where(x => x.ProductId == productId).ToList())
        {
            var c = db.Products.FirstOrDefault(p => p.Id == r.ComponentId);
            if (c != null) cost += r.Qty * ComponentCost(db, c, depth);
        }
        return Math.Round(cost, 4);
    }

    /// <summary>هل الصنف ده بيستخدم (بشكل مباشر أو غير مباشر) الصنف target؟ — منع اللفات.</summary>
    static bool Uses(AppDbContext db, int id, int target, int depth = 0)
    {
        // Past depth 8 the chain is treated as a cycle, so a very deep but valid recipe is also
        // rejected.
        if (depth > 8) return true;
        foreach (var c in db.Recipes.Where(r => r.ProductId == id).Select(r => r.ComponentId).ToList())
            if (c == target || Uses(db, c, target, depth + 1)) return true;
        return false;
    }

    /// <summary>يحفظ قائمة مواد الصنف — بيستبدل الوصفة الحالية كلها، هو عملية واحدة.</summary>
    public static void Save(int productId, IEnumerable<(int ComponentId, decimal Qty)> lines)
    {
        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();
        var p = db.Products.First(x => x.Id == productId);

        var clean = new Dictionary<int, decimal>();   // مجمّع لو نفس المكوّن اتكرر
        foreach (var (cid, qtyRaw) in lines)
        {
            var qty = Math.Round(qtyRaw, 4);
            // Lines with no component or a zero or negative quantity after rounding to 4 places
            // are dropped silently, not rejected.
            if (cid <= 0 || qty <= 0) continue;
            if (cid == productId) throw new InvalidOperationException(L.T("الصنف مينفعش يبقى مكوّن في نفسه"));
            var c = db.Products.First(x => x.Id == cid);
            // The check rejects cid if it already reaches productId through its own recipe, since
            // saving it would close a loop.
            if (Uses(db, cid, productId))
                throw new InvalidOperationException(L.F("«{0}» نفسه معمول من «{1}» — ده هيعمل لفة مالهاش آخر", c.Name, p.Name));
            // A component that appears twice has its quantities added into one row, e.g. 0.5 +
            // 0.25 gives 0.75.
            clean[cid] = clean.GetValueOrDefault(cid) + qty;
        }

        // The old recipe is deleted and the new one added in the same transaction, so a failure
        // leaves the old recipe in place. An empty input leaves the product with no recipe.
        db.Recipes.RemoveRange(db.Recipes.Where(r => r.ProductId == productId));
        foreach (var (cid, qty) in clean)
            db.Recipes.Add(new Recipe { ProductId = productId, ComponentId = cid, Qty = qty });

        AuditService.Add(db, L.T("وصفة صنف"), L.F("{0} — {1} مكوّن", p.Name, clean.Count));
        db.SaveChanges();
        tx.Commit();
    }

    // ===== التصنيع وقت البيع =====

    /// <summary>الصنف بينباع مركّب لما مش متتبَّع في المخزون وعنده وصفة. الوصفة اللي فيها
    /// أكتر من مكوّن واحد محتاجة تفعيل وحدة الوصفات.</summary>
    internal static bool OnSale(AppDbContext db, Product p)
    {
        if (p.TrackStock) return false;
        var count = db.Recipes.Count(r => r.ProductId == p.Id);
        // A recipe with more than one component is sold as a composite only when the Recipes
        // module is on. A single component always applies.
        return count > 0 && (Modules.Recipes || count == 1);
    }

    /// <summary>خصم مكوّنات صنف (مركّب) بعد نسبه — كل مكوّن بنسبه من الكمية المقدَّرة
    /// (تصنيع وقت البيع). بيرجّع إجمالي تكلفة المكوّنات. الصنف اللي مش متتبَّع ليه
    /// وصفة هو الآخر، بيكمل الخصم على مكوّناته لحد ما نوصل لصنف متتبَّع.</summary>
    internal static decimal Consume(AppDbContext db, Product p, decimal baseQty, MovementReason reason,
                                    string refType, int refId, string notes, bool sale = false, int depth = 0)
    {
        decimal cost = 0;
        foreach (var r in db.Recipes.Where(x => x.ProductId == p.Id).ToList())
        {
            var c = db.Products.First(x => x.Id == r.ComponentId);
            // baseQty may be negative for returns; q keeps that sign, and a quantity that rounds
            // to zero moves nothing.
            var q = PricingEngine.Qty(baseQty * r.Qty);
            if (q == 0) continue;
            // A component that is not stock-tracked but has its own recipe is consumed through its
            // components in turn. Past depth 6 it is treated as a plain service and only its
            // CostPrice is counted.
            if (!c.TrackStock && depth < 6 && db.Recipes.Any(x => x.ProductId == c.Id))
                cost += Consume(db, c, q, reason, refType, refId, notes, sale, depth + 1);
            else if (!c.TrackStock)                                    // خدمة — تكلفة فقط
                cost += PricingEngine.Money(Math.Abs(q) * c.CostPrice);
            else if (q > 0)                                            // مبيعات وما شابهها
                cost += InventoryService.AddMovement(db, c, -q, reason, null, refType, refId, notes + " — " + p.Name, sale: sale);
            else                                                       // إرجاع/إلغاء — إضافة بمتوسط التكلفة الحالي
                cost += InventoryService.AddMovement(db, c, -q, reason, c.AverageCost, refType, refId, notes + " — " + p.Name);
        }
        return PricingEngine.Money(cost);
    }

    // ===== أوامر الإنتاج =====

    /// <summary>الاحتياج اللازم تصنيع الكمية دي (Material Requirements) مع الرصيد المتاح.</summary>
    public static List<ProductionNeed> Needs(int productId, decimal qty)
    {
        using var db = Db.Create();
        return Lines(db, productId).Select(l =>
        {
            var c = l.Component;
            var need = PricingEngine.Qty(qty * l.Row.Qty);
            // Stock is null for untracked components, since they hold no quantity.
            return new ProductionNeed(c, need, c.TrackStock ? c.StockQty : null);
        }).ToList();
    }

    /// <summary>ينفّذ أمر إنتاج: ينزّل مكوّنات الصنف (لو هي الأخرى ليها وصفة بتنزل مكوّناتها
    /// هي كمان) ويدخّل الصنف في مخزونه بتكلفة وحدته = (تكلفة المكوّنات + التكلفة الإضافية) ÷ الكمية.</summary>
    public static Production Produce(int productId, decimal qty, decimal extraCost, string? notes)
    {
        qty = PricingEngine.Qty(qty);
        if (qty <= 0) throw new InvalidOperationException(L.T("الكمية لازم تكون أكبر من صفر"));
        if (extraCost < 0) throw new InvalidOperationException(L.T("القيم لا يمكن أن تكون سالبة"));

        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();
        var p = db.Products.First(x => x.Id == productId);
        if (!db.Recipes.Any(r => r.ProductId == productId))
            throw new InvalidOperationException(L.F("«{0}» مالوش وصفة — حدد مكوّناته الأول", p.Name));
        // Untracked products are consumed at sale time, so a production order for them would
        // deduct their components twice.
        if (!p.TrackStock)
            throw new InvalidOperationException(L.F("«{0}» مش متابَع في المخزون — مكوّناته بتتخصم مع البيع مباشرة ومش محتاج أمر إنتاج", p.Name));

        // The check uses the unrounded qty * Row.Qty with a 0.0001 tolerance, so a recipe fraction
        // that rounds just past the stock does not block production.
        if (AppSettings.BlockNegativeStock)                    // هامش التقريب بيضيع في كسور الوصفات
            foreach (var l in Lines(db, productId).Where(l => l.Component.TrackStock && l.Component.StockQty + 0.0001m < qty * l.Row.Qty))
                throw new InvalidOperationException(L.F("رصيد «{0}» {1} بس والمطلوب {2}",
                    l.Component.Name, Units.Qty(l.Component.StockQty), Units.Qty(qty * l.Row.Qty)));

        var po = new Production
        {
            Number = $"MO-{DateTime.Now:yyyy}-{db.Productions.Count() + 1:D5}",
            ProductId = productId,
            Qty = qty,
            ExtraCost = PricingEngine.Money(extraCost),
            Notes = string.IsNullOrWhiteSpace(notes) ? null : notes!.Trim(),
            CreatedAt = DateTime.Now,
            UserName = Session.UserName,
        };
        db.Productions.Add(po);
        // The order is saved first so po.Id exists; the component and output movements below are
        // tagged with it, and VoidProduction reverses them by that id.
        db.SaveChanges();

        // مكوّنات بمقدار qty وحدة — الصنف اللي ليه وصفة بينزل مكوّناته هو الآخر بالتسلسل
        po.ComponentsCost = Consume(db, p, qty, MovementReason.ProduceOut, "production", po.Id, po.Number);
        // Unit cost spreads component cost plus extra cost over the produced quantity, e.g.
        // components 90 and extra 10 for qty 4 gives (90 + 10) / 4 = 25.0000. qty is already known
        // to be above zero here, so the division cannot fail.
        po.UnitCost = Math.Round((po.ComponentsCost + po.ExtraCost) / qty, 4);

        InventoryService.AddMovement(db, p, qty, MovementReason.ProduceIn, po.UnitCost,
            "production", po.Id, po.Number);                          // دخول إنتاج = تكلفة الوحدة
        // A zero unit cost, for example from components with no cost, leaves the existing
        // CostPrice unchanged.
        if (po.UnitCost > 0) p.CostPrice = PricingEngine.Money(po.UnitCost);

        AuditService.Add(db, L.T("أمر إنتاج"), L.F("{0} — {1} × {2} — تكلفة الوحدة {3}", po.Number, Units.Qty(qty), p.Name, po.UnitCost.ToString("N2")));
        db.SaveChanges();
        tx.Commit();
        return po;
    }

    /// <summary>إلغاء أمر إنتاج وعكس حركاته (المكوّنات والناتج).</summary>
    public static void VoidProduction(int id)
    {
        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();
        var po = db.Productions.First(x => x.Id == id);
        // Voiding twice would reverse the movements a second time.
        if (po.Status == ProductionStatus.Void) throw new InvalidOperationException(L.T("الأمر ملغي بالفعل"));
        InventoryService.ReverseMovements(db, "production", id, L.F("إلغاء {0}", po.Number));
        po.Status = ProductionStatus.Void;
        AuditService.Add(db, L.T("إلغاء أمر إنتاج"), po.Number);
        db.SaveChanges();
        tx.Commit();
    }

    /// <summary>أوامر الإنتاج — آخر 200 أمر مع اسم الصنف.</summary>
    public static List<(Production Row, string Product)> Productions()
    {
        using var db = Db.Create();
        var rows = db.Productions.OrderByDescending(p => p.Id).Take(200).ToList();
        var names = db.Products.Where(p => rows.Select(r => r.ProductId).Contains(p.Id)).ToDictionary(p => p.Id, p => p.Name);
        return rows.Select(r => (r, names.GetValueOrDefault(r.ProductId, ""))).ToList();
    }

    // ===== هامش ربح التشكيلة =====

    public static List<RecipeMargin> Margins()
    {
        using var db = Db.Create();
        var ids = ProductsWithRecipe(db);
        return db.Products.Include(p => p.Category).Where(p => ids.Contains(p.Id)).OrderBy(p => p.Name).ToList()
            .Select(p =>
            {
                // When prices include tax, tax is removed so the margin compares net price to
                // cost, e.g. 115 at 15% gives 100.
                var price = AppSettings.PricesIncludeTax ? p.SellPrice / (1 + InventoryService.TaxRateOf(p) / 100m) : p.SellPrice;
                return new RecipeMargin(p, db.Recipes.Count(r => r.ProductId == p.Id), PricingEngine.Money(price), UnitCost(db, p.Id));
            }).ToList();
    }
}
