/*
 * Maintains product categories, products and their stock, with each method creating its own
 * context in a using declaration. Every public write method checks a session permission, validates
 * input, adds an audit entry to the same context and then saves. Product saves, adjustments and
 * stock counts also run inside a transaction. All quantity changes go through AddMovement, which
 * updates the product's running quantity and cost, draws expiry batches earliest-first, and writes
 * one StockMovement per portion; ReverseMovements undoes a reference's movements partly through
 * it. Read methods query without tracking, and several finish filtering or sorting in memory after
 * ToList.
 */
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Pricing;
using Seldazo.Core.Security;

namespace Seldazo.Core.Services;

/// <summary>الأصناف والمخزون — الأصناف يديرها المشرف فقط (ProductsManage):
/// لا إنشاء ولا تعديل ولا حذف لأي صلاحية أخرى</summary>
public static class InventoryService
{
    // ---------------- أقسام الأصناف ----------------
    public static List<Category> GetCategories(bool activeOnly = true)
    {
        using var db = Db.Create();
        // Reads are not tracked because the list is returned after the context is disposed.
        var q = db.Categories.AsNoTracking();
        if (activeOnly) q = q.Where(c => c.IsActive);
        // Categories with equal SortOrder fall back to alphabetical order by name.
        return q.OrderBy(c => c.SortOrder).ThenBy(c => c.Name).ToList();
    }

    public static Category SaveCategory(Category input)
    {
        if (!Session.Can(Perm.ProductsManage)) throw new InvalidOperationException(L.T("ليس لديك صلاحية تعديل الأصناف"));
        var name = input.Name.Trim();
        if (name == "") throw new InvalidOperationException(L.T("اكتب اسم القسم"));
        // A null TaxRate passes this check; null lets TaxRateOf fall back to the global setting.
        if (input.TaxRate is < 0 or > 100) throw new InvalidOperationException(L.T("نسبة الضريبة من 0 لـ 100"));
        using var db = Db.Create();
        // Names are trimmed and compared ignoring case in memory, so " Drinks" and "drinks" clash;
        // the category's own Id is excluded so re-saving it unchanged is allowed.
        if (db.Categories.ToList().Any(c => c.Id != input.Id && c.Name.Trim().Equals(name, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException(L.T("فيه قسم بنفس الاسم"));
        // A positive Id loads the stored row for update, and First throws if that row no longer
        // exists; otherwise a new entity is filled in.
        var c = input.Id > 0 ? db.Categories.First(x => x.Id == input.Id) : new Category();
        // A blank colour is replaced by a fixed default, so every saved category has a colour
        // string.
        c.Name = name; c.Color = string.IsNullOrWhiteSpace(input.Color) ? "#0F8A7E" : input.Color.Trim();
        c.SortOrder = input.SortOrder; c.IsActive = input.IsActive; c.ShowInPos = input.ShowInPos;
        c.TaxRate = input.TaxRate; c.PrintToKitchen = input.PrintToKitchen;
        if (c.Id == 0)
        {
            // A new category left at SortOrder 0 is placed last: with a current maximum of 7 it
            // gets 8, and with no categories the nullable Max yields null, so it gets 1.
            c.SortOrder = c.SortOrder == 0 ? (db.Categories.Max(x => (int?)x.SortOrder) ?? 0) + 1 : c.SortOrder;
            db.Categories.Add(c);
        }
        // The audit entry is added before SaveChanges so it is written in the same save as the
        // category.
        AuditService.Add(db, input.Id > 0 ? L.T("تعديل قسم") : L.T("إضافة قسم"), name);
        db.SaveChanges();
        return c;
    }

    public static void DeleteCategory(int id)
    {
        if (!Session.Can(Perm.ProductsManage)) throw new InvalidOperationException(L.T("ليس لديك صلاحية تعديل الأصناف"));
        using var db = Db.Create();
        // Any product referencing the category blocks deletion, including inactive products,
        // because the check applies no IsActive filter.
        if (db.Products.Any(p => p.CategoryId == id))
            throw new InvalidOperationException(L.T("القسم فيه أصناف — انقلها لقسم تاني أو أوقف القسم"));
        var c = db.Categories.First(x => x.Id == id);
        db.Categories.Remove(c);
        AuditService.Add(db, L.T("حذف قسم"), c.Name);
        db.SaveChanges();
    }

    public static List<Product> Search(ProductFilter f)
    {
        using var db = Db.Create();
        // Category is included so callers can read it after the context is gone.
        IQueryable<Product> q = db.Products.AsNoTracking().Include(p => p.Category).AsQueryable();
        if (!f.IncludeInactive) q = q.Where(p => p.IsActive);
        if (f.CategoryId.HasValue) q = q.Where(p => p.CategoryId == f.CategoryId);
        if (f.PosOnly) q = q.Where(p => p.ShowInPos);
        if (!string.IsNullOrWhiteSpace(f.Search))
        {
            var s = f.Search.Trim();
            // Name, scientific name and brand match on a substring, while barcode, pack barcode
            // and code must match the whole trimmed text.
            q = q.Where(p => p.Name.Contains(s) || (p.Barcode != null && p.Barcode == s)
                             || (p.PackBarcode != null && p.PackBarcode == s) || (p.Code != null && p.Code == s)
                             || (p.ScientificName != null && p.ScientificName.Contains(s))
                             || (p.Brand != null && p.Brand.Contains(s)));
        }
        // Take limits the rows fetched before the LowOnly filter runs.
        var items = q.OrderBy(p => p.Name).Take(f.Take).ToList();
        // LowOnly is applied in memory to the already limited rows, so it can return fewer than
        // Take items even when more low products exist.
        if (f.LowOnly) items = items.Where(p => p.IsLow).ToList();
        return items;
    }

    public static Product? GetProduct(int id)
    {
        using var db = Db.Create();
        return db.Products.AsNoTracking().Include(p => p.Category).FirstOrDefault(p => p.Id == id);
    }

    /// <summary>تحليل الباركود الممسوح. بيرجع الصنف + الكمية أو الوزن/المبلغ لو باركود ميزان</summary>
    public static ScanResult? Scan(string code)
    {
        // Trim runs before the empty check, so a code made only of spaces returns null.
        code = code.Trim();
        if (code == "") return null;
        using var db = Db.Create();
        // Lookups run in a fixed order — unit barcode, pack barcode, then internal code — and the
        // first active match wins.
        var p = db.Products.AsNoTracking().Include(x => x.Category)
                  .FirstOrDefault(x => x.IsActive && x.Barcode == code);
        if (p != null) return new ScanResult(p, false, null);
        p = db.Products.AsNoTracking().Include(x => x.Category)
              .FirstOrDefault(x => x.IsActive && x.PackBarcode == code);
        // A pack barcode hit is flagged as a pack only if the product still has a pack unit.
        if (p != null) return new ScanResult(p, p.HasPack, null);
        p = db.Products.AsNoTracking().Include(x => x.Category)
              .FirstOrDefault(x => x.IsActive && x.Code == code);
        if (p != null) return new ScanResult(p, false, null);
        // باركود ميزان (وزن أو مبلغ)
        if (Features.Weighed && ScaleBarcode.Parse(code, AppSettings.ScaleBarcodePrefixes, AppSettings.ScaleBarcodeCodeLength,
            AppSettings.ScaleBarcodeValueLength, AppSettings.ScaleBarcodeDivisor, AppSettings.ScaleBarcodeIsPrice) is { } s)
        {
            // The scale item code is matched by EndsWith in the query to narrow candidates to at
            // most 50, then exactly after stripping leading zeros, so item "123" matches code
            // "000123".
            var item = s.ItemCode;
            p = db.Products.AsNoTracking().Include(x => x.Category)
                  .Where(x => x.IsActive && (x.Code != null && x.Code.EndsWith(item) || x.Barcode != null && x.Barcode.EndsWith(item)))
                  .Take(50).AsEnumerable()
                  .FirstOrDefault(x => x.Code?.TrimStart('0') == item || x.Barcode?.TrimStart('0') == item);
            // In price mode the quantity is amount over unit price: an amount of 30 at a price of
            // 12 gives 2.5. A zero price falls back to quantity 1 instead of dividing by zero.
            if (p != null)
                return s.IsPrice
                    ? new ScanResult(p, false, p.SellPrice > 0 ? PricingEngine.Qty(s.Value / p.SellPrice) : 1)
                    : new ScanResult(p, false, s.Value);
        }
        // Reached when nothing matched, or when a scale barcode did not parse or had no matching
        // product.
        return null;
    }

    /// <summary>أصناف بديلة بنفس المادة الفعالة (شبيه بشبيه — نفس الاسم العلمي)</summary>
    public static List<Product> Alternatives(int productId)
    {
        using var db = Db.Create();
        // First throws when the id does not exist, instead of returning an empty list.
        var p = db.Products.AsNoTracking().First(x => x.Id == productId);
        if (string.IsNullOrWhiteSpace(p.ScientificName)) return new();
        var sci = p.ScientificName.Trim();
        // Contains matching also returns products whose scientific name includes the source name
        // as a part. The 50 results are ordered with the largest stock first.
        return db.Products.AsNoTracking().Include(x => x.Category)
                 .Where(x => x.IsActive && x.Id != p.Id && x.ScientificName != null && x.ScientificName.Contains(sci))
                 .OrderByDescending(x => x.StockQty).Take(50).ToList();
    }

    // ---------------- باركود داخلي بيتولّد تلقائياً ----------------
    /// <summary>الباركود الجاي في التسلسل: 20 + 10 أرقام + رقم تحقق EAN-13 (لو مفيش باركود مصنّع)</summary>
    public static string NextBarcode()
    {
        using var db = Db.Create();
        // Only 13-character barcodes starting with "20" count as generated ones.
        var used = db.Products.Where(p => p.Barcode != null && p.Barcode.StartsWith("20") && p.Barcode.Length == 13)
                     .Select(p => p.Barcode!).ToList();
        // The sequence continues from the highest 10-digit body in use, and a body that does not
        // parse counts as 0. For example, a maximum body of 0000000041 makes the next candidate
        // 42.
        long next = used.Count == 0 ? 1 : used.Max(b => long.TryParse(b.Substring(2, 10), out var n) ? n : 0) + 1;
        string code;
        do
        {
            // D10 pads the number with zeros to ten digits, so 42 becomes 0000000042.
            var body = "20" + next.ToString("D10");
            code = body + Ean13Check(body);
            next++;
        } while (db.Products.Any(p => p.Barcode == code || p.PackBarcode == code));
        return code;
    }

    /// <summary>رقم التحقق في باركود EAN-13 (مع إنه الداخلي مش لازم يكون صالح عالمياً — لكنه بيبقى صحيح)</summary>
    public static int Ean13Check(string twelve)
    {
        int sum = 0;
        // Digits at even indexes weigh 1 and at odd indexes weigh 3. For "200000000001" the sum is
        // 2×1 + 1×3 = 5.
        for (int i = 0; i < 12; i++) sum += (twelve[i] - '0') * (i % 2 == 0 ? 1 : 3);
        // The outer modulo turns a remainder of 0 into check digit 0 instead of 10; for a sum of 5
        // the digit is 5, giving "2000000000015".
        return (10 - sum % 10) % 10;
    }

    // ---------------- الأصناف ----------------
    /// <param name="openingQty">رصيد افتتاحي عند إنشاء الصنف (0 = من غير حركة مخزون)</param>
    public static Product SaveProduct(Product input, decimal openingQty = 0, decimal? openingCost = null,
                                      string? batchNo = null, DateTime? expiry = null)
    {
        if (!Session.Can(Perm.ProductsManage))
            throw new InvalidOperationException(L.T("ليس لديك صلاحية تعديل الأصناف"));
        var name = input.Name.Trim();
        if (name == "") throw new InvalidOperationException(L.T("اكتب اسم الصنف"));
        // A null TaxRate is allowed and means the product inherits its category or global rate.
        if (input.SellPrice < 0 || input.CostPrice < 0 || input.PackPrice < 0
            || input.WholesalePrice < 0 || input.MinSellPrice < 0 || input.MinQty < 0)
            throw new InvalidOperationException(L.T("القيم لا يمكن أن تكون سالبة"));
        if (input.TaxRate is < 0 or > 100) throw new InvalidOperationException(L.T("نسبة الضريبة من 0 لـ 100"));
        // A pack unit needs more than one base unit per pack; without a pack unit, PackQty is
        // later forced to 0.
        if (!string.IsNullOrWhiteSpace(input.PackUnit) && input.PackQty <= 1)
            throw new InvalidOperationException(L.T("اكتب عدد الوحدات الصغرى في الوحدة الكبرى (أكبر من 1)"));
        if (openingQty < 0) throw new InvalidOperationException(L.T("الرصيد الافتتاحي لا يمكن أن يكون سالباً"));

        // Blank codes become null, so several products can have no barcode without tripping the
        // uniqueness checks.
        var barcode = Clean(input.Barcode);
        var packBarcode = Clean(input.PackBarcode);
        var code = Clean(input.Code);

        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();
        // Each barcode is checked against both barcode columns of every other product, so a unit
        // barcode cannot reuse another product's pack barcode.
        foreach (var bc in new[] { barcode, packBarcode }.Where(b => b != null))
        {
            var dupe = db.Products.FirstOrDefault(p => p.Id != input.Id && (p.Barcode == bc || p.PackBarcode == bc));
            if (dupe != null) throw new InvalidOperationException(L.F("الباركود {0} مستخدم للصنف «{1}»", bc!, dupe.Name));
        }
        if (barcode != null && barcode == packBarcode)
            throw new InvalidOperationException(L.T("باركود الوحدة الكبرى لازم يختلف عن باركود الوحدة"));
        if (code != null)
        {
            var dupe = db.Products.FirstOrDefault(p => p.Id != input.Id && p.Code == code);
            if (dupe != null) throw new InvalidOperationException(L.F("الكود {0} مستخدم للصنف «{1}»", code, dupe.Name));
        }

        var p = input.Id > 0 ? db.Products.First(x => x.Id == input.Id) : new Product { CreatedAt = DateTime.Now };
        // The old prices are read before the fields are overwritten, so the audit text can show
        // the change from old to new.
        bool priceChanged = p.Id > 0 && (p.SellPrice != input.SellPrice || p.PackPrice != input.PackPrice);
        decimal oldPrice = p.SellPrice;

        p.Name = name;
        p.Code = code; p.Barcode = barcode;
        p.ScientificName = Clean(input.ScientificName); p.Brand = Clean(input.Brand);
        p.CategoryId = input.CategoryId > 0 ? input.CategoryId : null;
        p.Unit = Clean(input.Unit) ?? L.T("قطعة");
        p.SellPrice = PricingEngine.Money(input.SellPrice);
        p.WholesalePrice = PricingEngine.Money(input.WholesalePrice);
        p.MinSellPrice = PricingEngine.Money(input.MinSellPrice);
        p.TaxRate = input.TaxRate;
        // When the pack unit is cleared, pack quantity, price and barcode are cleared with it.
        p.PackUnit = Clean(input.PackUnit); p.PackQty = p.PackUnit == null ? 0 : input.PackQty;
        p.PackPrice = p.PackUnit == null ? 0 : PricingEngine.Money(input.PackPrice);
        p.PackBarcode = p.PackUnit == null ? null : packBarcode;
        // Stock tracking can be switched only on a new product or one with zero stock. Otherwise
        // the existing quantity would stop matching the movement history.
        if (p.Id == 0 || p.StockQty == 0) p.TrackStock = input.TrackStock;
        else if (p.TrackStock != input.TrackStock)
            throw new InvalidOperationException(L.F("الصنف عليه رصيد {0} — صفّر رصيده الأول قبل ما تغيّر متابعة المخزون: من زرار «تعديل الرصيد» في شاشة الصنف خليه 0 (أو «تسوية» بالسالب من قائمة الأصناف).", p.StockText));
        p.IsWeighed = input.IsWeighed;
        // الصلاحية بالتشغيلات (للأصناف اللي ليها تاريخ صلاحية: دواء/كريم/ألبان)
        if (p.Id > 0 && p.TrackExpiry && !input.TrackExpiry
            && db.Batches.Any(b => b.ProductId == p.Id && b.Qty != 0))
            throw new InvalidOperationException(L.T("الصنف عليه تشغيلات برصيد — مينفعش تقفل الصلاحية دلوقتي"));
        // Expiry and serial tracking are forced off for products that do not track stock.
        p.TrackExpiry = input.TrackStock && input.TrackExpiry;
        p.TrackSerial = input.TrackStock && input.TrackSerial;
        p.MinQty = input.MinQty;
        p.Location = Clean(input.Location);
        p.SupplierId = input.SupplierId > 0 ? input.SupplierId : null;
        p.ShowInPos = input.ShowInPos; p.PrintToKitchen = input.PrintToKitchen;
        p.Notes = Clean(input.Notes); p.IsActive = input.IsActive;

        // متوسط التكلفة: لو للصنف رصيد بيفضل زي ما هو، وإلا بنخزنه كسعر أساس للرصيد الافتتاحي
        if (p.Id == 0)
            p.CostPrice = PricingEngine.Money(openingCost ?? input.CostPrice);
        else if (p.StockQty <= 0)
            p.CostPrice = PricingEngine.Money(input.CostPrice);
        p.UpdatedAt = DateTime.Now;
        if (p.Id == 0) db.Products.Add(p);
        // The first save assigns p.Id, which the opening movement and any new batch need as their
        // ProductId.
        db.SaveChanges();

        // رصيد افتتاحي → حركة إدخال
        if (input.Id == 0 && openingQty > 0 && p.TrackStock)
            AddMovement(db, p, openingQty, MovementReason.OpeningBalance, openingCost ?? p.CostPrice,
                        "product", p.Id, L.T("رصيد افتتاحي"), batchNo, expiry);
        // The audit text notes a price change only for an existing product, and notes the opening
        // quantity when one was given.
        AuditService.Add(db, input.Id > 0 ? L.T("تعديل صنف") : L.T("إضافة صنف"),
                         p.Name + (priceChanged ? L.F(" — السعر {0:N2} ← {1:N2}", oldPrice, p.SellPrice) : "")
                         + (openingQty > 0 ? L.F(" — رصيد افتتاحي {0}", Units.Qty(openingQty)) : ""));
        db.SaveChanges();
        // Without this commit, disposing the transaction rolls back the product, the opening
        // movement and the audit entry together.
        tx.Commit();
        return p;
    }

    /// <summary>تغيير سعر صنف من شاشة البيع — بيتسجّل في السجل</summary>
    public static void SetPrice(int productId, decimal sellPrice, decimal? packPrice = null)
    {
        if (!Session.Can(Perm.ProductsManage))
            throw new InvalidOperationException(L.T("ليس لديك صلاحية تعديل الأصناف"));
        // With packPrice null the lifted comparison is false, so only a negative value is
        // rejected.
        if (sellPrice < 0 || packPrice < 0) throw new InvalidOperationException(L.T("القيم لا يمكن أن تكون سالبة"));
        using var db = Db.Create();
        var p = db.Products.First(x => x.Id == productId);
        decimal old = p.SellPrice;
        p.SellPrice = PricingEngine.Money(sellPrice);
        // The pack price is ignored for products without a pack.
        if (packPrice.HasValue && p.HasPack) p.PackPrice = PricingEngine.Money(packPrice.Value);
        p.UpdatedAt = DateTime.Now;
        AuditService.Add(db, L.T("تغيير سعر صنف"), L.F("{0} — {1:N2} ← {2:N2}", p.Name, old, p.SellPrice));
        db.SaveChanges();
    }

    /// <summary>حذف صنف لو مفيهوش حركات، غير كده بيتوقف (أرشفة)</summary>
    public static bool DeleteOrDeactivate(int productId)
    {
        if (!Session.Can(Perm.ProductsManage))
            throw new InvalidOperationException(L.T("ليس لديك صلاحية تعديل الأصناف"));
        using var db = Db.Create();
        var p = db.Products.First(x => x.Id == productId);
        // Any invoice line or stock movement counts as history. Such products are only made
        // inactive, so past records keep their product row.
        bool hasHistory = db.InvoiceLines.Any(l => l.ProductId == productId) || db.StockMovements.Any(m => m.ProductId == productId);
        if (hasHistory)
        {
            p.IsActive = false;
            AuditService.Add(db, L.T("إيقاف صنف"), p.Name);
            db.SaveChanges();
            return false;
        }
        // Batches and images are removed with the product so no rows are left referencing a
        // deleted product.
        db.Batches.RemoveRange(db.Batches.Where(b => b.ProductId == productId));
        db.ProductImages.RemoveRange(db.ProductImages.Where(i => i.ProductId == productId));
        db.Products.Remove(p);
        AuditService.Add(db, L.T("حذف صنف"), p.Name);
        db.SaveChanges();
        return true;
    }

    /// <summary>نسبة ضريبة الصنف (ضريبة الصنف ← القسم ← الإعداد العام). الضريبة مقفلة = 0% في كل شيء.</summary>
    public static decimal TaxRateOf(Product p, Category? c = null)
        => AppSettings.TaxEnabled ? (p.TaxRate ?? (c ?? p.Category)?.TaxRate ?? AppSettings.TaxRate) : 0m;

    /// <summary>هل الصنف بيروح للمطبخ (خيار الصنف ← القسم ← طباعة كل الأصناف للمطبخ)</summary>
    public static bool GoesToKitchen(Product p)
        => p.PrintToKitchen ?? (AppSettings.KitchenAllItems || (p.Category?.PrintToKitchen ?? false));

    // ---------------- المخزون (يشتغل مع أي عمليات تانية في نفس الـ DbContext) ----------------
    private static StockMovement NewMove(Product p, int? batchId, decimal qty, decimal value, MovementReason reason,
                                         string? refType, int? refId, string? notes)
        => new()
        {
            CreatedAt = DateTime.Now,
            ProductId = p.Id, BatchId = batchId,
            Qty = qty, CostValue = value,
            Reason = reason, RefType = refType, RefId = refId,
            Notes = notes, UserName = Session.UserName
        };

    /// <summary>
    /// Returns the cost value moved, always non-negative; it returns 0 when the quantity rounds to
    /// zero or the product does not track stock. It only adds changes to the caller's context and
    /// leaves saving to the caller, except when a new batch must be saved to get its Id.
    /// </summary>
    internal static decimal AddMovement(Data.AppDbContext db, Product product, decimal qty, MovementReason reason,
                                        decimal? unitCost, string? refType, int? refId, string? notes,
                                        string? batchNo = null, DateTime? expiry = null, int? batchId = null,
                                        bool sale = false)
    {
        qty = PricingEngine.Qty(qty);
        if (qty == 0 || !product.TrackStock) return 0;
        if (qty > 0)
        {
            // Without an explicit unit cost, incoming stock is valued at the current average cost.
            decimal unit = unitCost ?? product.AverageCost;
            decimal value = PricingEngine.Money(qty * unit);
            int? batchOut = null;
            if (product.TrackExpiry)
            {
                // An explicit batchId sends the quantity back to that batch; otherwise the batch
                // is found or created by number and expiry.
                var b = batchId.HasValue ? db.Batches.First(x => x.Id == batchId.Value) : FindOrCreateBatch(db, product, batchNo, expiry, unit);
                b.Qty += qty;
                batchOut = b.Id;
            }
            // From negative stock the old cost is discarded: at −3 units, receiving 5 at 10 leaves
            // 2 units costing 20, not the previous cost plus 50.
            if (product.StockQty < 0)
            {
                // رصيد سالب (باع قبل ما يشتري): التكلفة بتتحسب من جديد على سعر الحركة
                product.StockQty += qty;
                product.StockCost = product.StockQty > 0 ? PricingEngine.Money(product.StockQty * unit) : 0;
            }
            else
            {
                product.StockQty += qty;
                product.StockCost += value;
            }
            // Only purchases and opening balances with a positive unit cost update the product's
            // cost price; the pattern binds before &&.
            if (reason is MovementReason.Purchase or MovementReason.OpeningBalance && unit > 0) product.CostPrice = PricingEngine.Money(unit);
            db.StockMovements.Add(NewMove(product, batchOut, qty, value, reason, refType, refId, notes));
            return value;
        }
        else
        {
            decimal need = -qty;
            // Only sales honour the negative-stock block; adjustments, counts and other reasons
            // may take stock below zero.
            if (sale && AppSettings.BlockNegativeStock && product.StockQty < need)
                throw new InvalidOperationException(L.F("رصيد «{0}» {1} بس — مينفعش تبيع أكتر من الموجود", product.Name, Units.Qty(product.StockQty)));
            // The average cost is read before quantities change, so every portion of this issue is
            // valued at the same rate.
            decimal avg = product.AverageCost;
            decimal total = 0;
            // الصرف من التشغيلات بترتيب الصلاحية (FEFO)
            var allocs = new List<(int? batchId, decimal qty)>();
            if (product.TrackExpiry)
            {
                // Batches without an expiry date sort last, and ties go to the older batch Id.
                var list = db.Batches.Where(b => b.ProductId == product.Id && b.Qty > 0).ToList()
                               .OrderBy(b => b.ExpiryDate ?? DateTime.MaxValue).ThenBy(b => b.Id).ToList();
                if (batchId.HasValue)
                {
                    var wanted = batchId.Value;
                    // The requested batch is moved to the front even if it has no quantity; a
                    // batch with nothing left is skipped by the take check in the loop.
                    var requestedBatch = db.Batches.First(b => b.Id == wanted && b.ProductId == product.Id);
                    list = list.Where(b => b.Id != wanted).Prepend(requestedBatch).ToList();  // التشغيلة المطلوبة أولاً
                }
                if (sale && AppSettings.BlockExpired)
                {
                    // في البيع بس: منتهي الصلاحية مبيتباعش — الصرف من الكمية الصالحة
                    decimal okQty = list.Where(b => !b.IsExpired).Sum(b => b.Qty);
                    var expQty = list.Where(b => b.IsExpired).Sum(b => b.Qty);
                    // The sale is refused only when expired stock exists and the unexpired
                    // quantity cannot cover it. Without expired stock, any shortfall is issued as
                    // an unbatched remainder.
                    if (expQty > 0 && okQty < need)
                        throw new InvalidOperationException(L.F("«{0}»: الكمية الصالحة {1} بس والباقي منتهي الصلاحية — اعدمه من المخزون", product.Name, Units.Qty(okQty)));
                    list = list.Where(b => !b.IsExpired).ToList();
                }
                decimal left = need;
                foreach (var b in list)
                {
                    if (left <= 0) break;
                    // For example, batches holding 3 and 5 with 6 needed give 3 from the first and
                    // 3 from the second.
                    var take = Math.Min(b.Qty, left);
                    if (take <= 0) continue;
                    b.Qty -= take; left -= take;
                    allocs.Add((b.Id, take));
                }
                // Any shortfall becomes a movement with no batch, letting stock go negative.
                if (left > 0) allocs.Add((null, left));   // الباقي بدون تشغيلة (بيأخذ متوسط التكلفة)
            }
            else allocs.Add((null, need));
            foreach (var (bid, k) in allocs)
            {
                decimal val = PricingEngine.Money(k * avg);
                total += val;
                db.StockMovements.Add(NewMove(product, bid, -k, val, reason, refType, refId, notes));
            }
            product.StockQty -= need;
            // The cost is clamped at zero and reset once stock is no longer positive, so no cost
            // is left on empty or negative stock.
            product.StockCost = product.StockQty > 0 ? Math.Max(0, product.StockCost - total) : 0;
            return total;
        }
    }

    /// <summary>تشغيلة الصنف بنفس الرقم والتاريخ، أو تشغيلة جديدة لو مش موجودة</summary>
    private static ProductBatch FindOrCreateBatch(Data.AppDbContext db, Product p, string? batchNo, DateTime? expiry, decimal cost)
    {
        // Blank batch numbers are stored as an empty string, and expiry keeps only the date, so
        // the same batch and day always match one row.
        var no = string.IsNullOrWhiteSpace(batchNo) ? "" : batchNo.Trim();
        var exp = expiry?.Date;
        // The context's Local set is checked first so a batch added earlier in the same unit of
        // work is reused before it has been saved.
        var b = db.Batches.Local.FirstOrDefault(x => x.ProductId == p.Id && x.BatchNo == no && x.ExpiryDate == exp)
                ?? db.Batches.FirstOrDefault(x => x.ProductId == p.Id && x.BatchNo == no && x.ExpiryDate == exp);
        if (b != null) return b;
        b = new ProductBatch { ProductId = p.Id, BatchNo = no, ExpiryDate = exp, CostPrice = cost, CreatedAt = DateTime.Now };
        db.Batches.Add(b);
        // Saving at once assigns b.Id, which the caller writes into the movement. Like any
        // SaveChanges, it also saves the context's other pending changes.
        db.SaveChanges();
        return b;
    }

    /// <summary>عكس حركات مرجع (إلغاء فاتورة / مرتجع) — بيرجّع الكميات والرصيد</summary>
    internal static void ReverseMovements(Data.AppDbContext db, string refType, int refId, string notes)
    {
        // ToList loads the set before the loop adds new movements. Rows with reason Void are left
        // out.
        foreach (var g in db.StockMovements.Where(m => m.RefType == refType && m.RefId == refId && m.Reason != MovementReason.Void).ToList().GroupBy(m => m.ProductId))
        {
            var product = db.Products.First(x => x.Id == g.Key);
            foreach (var m in g)
            {
                if (m.Qty < 0)
                {
                    // عكس خروج: إرجاع للمخزون
                    decimal avgCost = m.Qty != 0 ? m.CostValue / -m.Qty : 0;
                    // A batched issue is returned to the same batch when expiry tracking is still
                    // on.
                    if (m.BatchId.HasValue && product.TrackExpiry)
                        AddMovement(db, product, -m.Qty, MovementReason.Return, avgCost, refType, refId, notes, batchId: m.BatchId.Value);
                    else { bool trackExpiry = product.TrackExpiry; product.TrackExpiry = false; AddMovement(db, product, -m.Qty, MovementReason.Return, avgCost, refType, refId, notes); product.TrackExpiry = trackExpiry; }
                }
                else
                {
                    if (m.BatchId.HasValue && product.TrackExpiry)
                    {
                        var bid = m.BatchId.Value;
                        var b = db.Batches.First(x => x.Id == bid);
                        // An incoming movement is undone directly rather than through AddMovement,
                        // so no negative-stock check applies and the batch and product can go
                        // below zero.
                        b.Qty -= m.Qty;
                        product.StockQty -= m.Qty;
                        product.StockCost = product.StockQty > 0 ? Math.Max(0, product.StockCost - m.CostValue) : 0;
                        db.StockMovements.Add(NewMove(product, m.BatchId, -m.Qty, m.CostValue, MovementReason.Void, refType, refId, notes));
                    }
                    else
                    {
                        product.StockQty -= m.Qty;
                        product.StockCost = product.StockQty > 0 ? Math.Max(0, product.StockCost - m.CostValue) : 0;
                        db.StockMovements.Add(NewMove(product, null, -m.Qty, m.CostValue, MovementReason.Void, refType, refId, notes));
                    }
                }
            }
        }
    }

    // ---------------- الجرد والتسويات ----------------
    /// <summary>تسوية يدوية لصنف واحد — الكمية بالموجب تزود والسالب تقلل</summary>
    public static void Adjust(int productId, decimal qty, MovementReason reason, string notes,
                              decimal? unitCost = null, string? batchNo = null, DateTime? expiry = null,
                              int? batchId = null)
    {
        // Users without adjust permission may still enter an opening balance if they can manage
        // products.
        if (!Session.Can(Perm.InventoryAdjust))
        {
            bool openingByManager = reason == MovementReason.OpeningBalance && Session.Can(Perm.ProductsManage);
            if (!openingByManager) throw new InvalidOperationException(L.T("ليس لديك صلاحية تسوية المخزون"));
        }
        if (qty == 0) throw new InvalidOperationException(L.T("اكتب الكمية"));
        if (string.IsNullOrWhiteSpace(notes) && reason != MovementReason.OpeningBalance)
            throw new InvalidOperationException(L.T("اكتب السبب"));
        // Damage and consumption always reduce stock, so an entered 5 becomes −5.
        if (reason is MovementReason.Damaged or MovementReason.Consumption && qty > 0) qty = -qty;
        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();
        var p = db.Products.First(x => x.Id == productId);
        if (!p.TrackStock) throw new InvalidOperationException(L.T("الصنف ده مالوش مخزون (خدمة / صنف منيو)"));
        // Going below zero is refused unless the AllowNegativeAdjust setting, false when unset, is
        // enabled.
        if (qty < 0 && p.StockQty + qty < 0 && !AppSettings.GetBool("AllowNegativeAdjust", false))
            throw new InvalidOperationException(L.F("الرصيد الحالي {0} — مينفعش تخصم أكتر منه", Units.Qty(p.StockQty)));
        // sale is left false, so the negative-stock and expired-batch sale blocks in AddMovement
        // do not apply.
        var value = AddMovement(db, p, qty, reason, unitCost, "adjust", null, notes, batchNo, expiry, batchId);
        AuditService.Add(db, Display.Of(reason), L.F("{0} — {1} — قيمة {2:N2} — {3}", p.Name, Units.Qty(qty), value, notes));
        db.SaveChanges();
        tx.Commit();
    }

    /// <summary>تنفيذ جرد: بيعدل الرصيد للكميات المعدودة وبيسجل كل فرق في سجل التدقيق</summary>
    public static (int items, decimal loss, decimal gain) ApplyCount(IEnumerable<CountLine> lines, string notes)
    {
        if (!Session.Can(Perm.InventoryAdjust)) throw new InvalidOperationException(L.T("ليس لديك صلاحية تسوية المخزون"));
        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();
        int n = 0; decimal loss = 0, gain = 0;
        var memo = string.IsNullOrWhiteSpace(notes) ? L.T("جرد") : notes.Trim();
        foreach (var l in lines)
        {
            // A negative count throws mid-loop; because the transaction is not committed, all
            // earlier lines in this call are discarded too.
            if (l.CountedQty < 0) throw new InvalidOperationException(L.T("الكمية المعدودة لا يمكن أن تكون سالبة"));
            var product = db.Products.First(x => x.Id == l.ProductId);
            // Products that do not track stock are skipped and not counted in the item total.
            if (!product.TrackStock) continue;
            // The difference sets stock to the counted amount: counted 8 against 10 gives −2,
            // which is a loss; counted 12 gives +2, which is a gain.
            decimal delta = PricingEngine.Qty(l.CountedQty - product.StockQty);
            if (delta == 0) continue;
            // With no unit cost given, gains are valued at the current average cost, and losses
            // always are.
            var value = AddMovement(db, product, delta, MovementReason.StockCount, null, "count", null, memo);
            if (delta < 0) loss += value; else gain += value;
            n++;
        }
        AuditService.Add(db, L.T("جرد المخزون"), L.F("{0} صنف — عجز {1:N2} — زيادة {2:N2} — {3}", n, loss, gain, memo));
        db.SaveChanges();
        tx.Commit();
        return (n, loss, gain);
    }

    /// <summary>حركات المخزون في فترة (للتقارير)</summary>
    public static List<StockMovement> GetMovements(DateTime from, DateTime to, int? productId)
    {
        using var db = Db.Create();
        // The end is the day after "to" at midnight, so the whole final day is included whatever
        // its time of day; the start is cut to midnight as well.
        DateTime end = to.Date.AddDays(1);
        IQueryable<StockMovement> q = db.StockMovements.AsNoTracking()
               .Include(m => m.Product)
               .Where(m => m.CreatedAt >= from.Date && m.CreatedAt < end);
        if (productId.HasValue) q = q.Where(m => m.ProductId == productId);
        // Only the 10,000 newest rows by Id are returned.
        return q.OrderByDescending(m => m.Id).Take(10000).ToList();
    }

    // ---------------- التشغيلات والصلاحية ----------------
    /// <summary>تشغيلات صنف (اللي ليها رصيد، بترتيب الصلاحية)</summary>
    public static List<BatchRow> GetBatches(int productId, bool withQtyOnly = true)
    {
        using var db = Db.Create();
        // Loaded only for its name and unit, and First throws if the product does not exist.
        var p = db.Products.AsNoTracking().First(x => x.Id == productId);
        IQueryable<ProductBatch> q = db.Batches.AsNoTracking().Where(b => b.ProductId == productId);
        // Qty != 0 keeps batches with negative quantities as well as positive ones.
        if (withQtyOnly) q = q.Where(b => b.Qty != 0);
        // Sorting happens in memory, with undated batches placed last.
        return q.ToList().OrderBy(b => b.ExpiryDate ?? DateTime.MaxValue).Select(b => new BatchRow(b, p.Name, p.Unit)).ToList();
    }

    /// <summary>تشغيلات قرب ما تنتهي</summary>
    public static List<BatchRow> Expiring(int? days = null)
    {
        // There is no lower bound, so batches already past expiry are included along with those
        // due within the window.
        var limit = DateTime.Today.AddDays(days ?? AppSettings.ExpiryAlertDays);
        using var db = Db.Create();
        return db.Batches.AsNoTracking().Include(b => b.Product)
                 .Where(b => b.Qty > 0 && b.ExpiryDate != null).ToList()
                 .Where(b => b.ExpiryDate!.Value <= limit && b.Product.IsActive)
                 .OrderBy(b => b.ExpiryDate)
                 .Select(b => new BatchRow(b, b.Product.Name, b.Product.Unit)).ToList();
    }

    /// <summary>أصناف وصلت لحد الطلب</summary>
    public static List<Product> LowStock()
    {
        using var db = Db.Create();
        // IsLow is checked in memory after loading, and MinQty of zero means no reorder level.
        return db.Products.AsNoTracking().Include(p => p.Category)
                 .Where(p => p.IsActive && p.TrackStock && p.MinQty != 0)
                 .ToList()
                 .Where(p => p.IsLow)
                 .OrderBy(p => p.StockQty - p.MinQty).ToList();
    }

    /// <summary>قيمة المخزون (عدد الأصناف اللي ليها رصيد + التكلفة + قيمة البيع)</summary>
    public static (int items, decimal cost, decimal retail) Valuation()
    {
        using var db = Db.Create();
        var items = db.Products.AsNoTracking().Where(p => p.TrackStock && p.IsActive).ToList()
              .Where(p => p.StockQty > 0).ToList();
        // Cost sums the stored stock cost, while retail values each positive stock at the current
        // unit selling price.
        return (items.Count, items.Sum(p => p.StockCost), PricingEngine.Money(items.Sum(p => p.StockQty * p.SellPrice)));
    }

    /// <summary>
    /// Whitespace-only and null both become null; anything else is trimmed.
    /// </summary>
    internal static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
