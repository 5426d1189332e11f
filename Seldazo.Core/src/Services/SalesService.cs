using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Pricing;
using Seldazo.Core.EInvoice;
using static Seldazo.Core.Entities.Units;
using Seldazo.Core.Localization;  // L.T / L.F — الفواتير تطلع باللغة المختارة

namespace Seldazo.Core.Services;

public static class SalesService
{
    /// <summary>رسالة البيع الآجل المقفول (بتتعرض للكاشير).</summary>
    public static string CreditDisabledMessage =>
        L.T("البيع الآجل غير مفعّل — يجب استلام المبلغ كاملاً.\n") +
        L.T("يمكن للمدير تفعيله من الإعدادات ← البيع والضريبة.");

    /// <summary>
    /// بيع ومرتجع بيع → إعداد «أسعار البيع شاملة الضريبة».
    /// غير كده (مشتريات ومرتجعها) → إعداد «أسعار الشراء شاملة الضريبة».
    /// </summary>
    private static bool Inclusive(InvoiceType t) => t is InvoiceType.Sale or InvoiceType.SaleReturn
        ? AppSettings.PricesIncludeTax : AppSettings.PurchasePricesIncludeTax;

    /// <summary>احسب الفاتورة من غير ما تحفظ — والـ GrandTotal هو اللي المفروض يتحصّل.</summary>
    public static InvoicePreview Preview(InvoiceType type, IReadOnlyList<LineInput> lines, decimal invoiceDiscount = 0m)
    {
        var totals = PricingEngine.Calculate(lines, invoiceDiscount, Inclusive(type));
        return new InvoicePreview(totals, totals.Total, null);
    }

    /// <summary>عروض وكوبونات وترقية (للبيع) — لازمة عشان تظهر قبل الحفظ على طول.</summary>
    public static InvoicePreview Preview(InvoiceType type, IReadOnlyList<LineInput> lines, decimal invoiceDiscount,
        IReadOnlyList<PromoLine> promoLines, PromoRequest? promo = null)
    {
        // مرتجع وشراء وتالف ما فيهاش عروض — بنحسبها من غير
        if (type != InvoiceType.Sale || !Modules.Loyalty)
            return Preview(type, lines, invoiceDiscount);

        using var db = Db.Create();
        var (final, pr) = PromoService.Apply(db, promoLines, lines, invoiceDiscount, promo);
        var totals = PricingEngine.Calculate(final, invoiceDiscount + pr.InvDisc, Inclusive(type));
        return new InvoicePreview(totals, totals.Total, pr);
    }

    // ==========================================================
    // حفظ فاتورة جديدة
    // ==========================================================
    public static Invoice CreateInvoice(InvoiceRequest r)
    {
        if (r.Lines.Count == 0) throw new InvalidOperationException(L.T("الفاتورة فارغة — أضف بنداً واحداً على الأقل"));

        // ===== الصلاحيات: بيع / مرتجع بيع / مشتريات =====
        string wantedPerm = r.Type switch
        {
            InvoiceType.Sale         => Security.Perm.PosSell,
            InvoiceType.SaleReturn   => Security.Perm.PosReturn,
            _                        => Security.Perm.PurchasesManage,   // الشراء ومرتجعه لمدير المشتريات
        };
        if (!Security.Session.Can(wantedPerm))
            throw new InvalidOperationException(L.T("ليس لديك صلاحية هذه العملية"));

        if (r.PaidCash < 0 || r.PaidCard < 0 || r.PaidTransfer < 0 || r.PaidTamara < 0 || r.PaidTabby < 0)
            throw new InvalidOperationException(L.T("المبالغ المدفوعة لا يمكن أن تكون سالبة"));
        if ((r.PaidTamara > 0 || r.PaidTabby > 0) && r.Type != InvoiceType.Sale)
            throw new InvalidOperationException(L.T("تمارا وتابي للبيع بس"));
        if (r.Lines.Any(l => l.Qty <= 0)) throw new InvalidOperationException(L.T("الكمية لازم تكون أكبر من صفر"));
        if (r.Lines.Any(l => l.UnitPrice < 0 || l.Discount < 0))
            throw new InvalidOperationException(L.T("القيم لا يمكن أن تكون سالبة"));

        bool customerInvoice = r.Type is InvoiceType.Sale or InvoiceType.SaleReturn;
        bool inclusive = Inclusive(r.Type);  // بيع: إعداد الأسعار؛ شراء: «سعر الشراء» — الضريبة/الخصم سطر سطر

        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();

        var customer = customerInvoice ? ResolveCustomer(db, r) : null;
        var supplier = (customerInvoice || r.SupplierId is null) ? null : db.Suppliers.First(s => s.Id == r.SupplierId.Value);

        // المنتجات اللي في الفاتورة بنجيبها مرة واحدة بس مش لكل بند.
        var products = new Dictionary<int, Product>();
        // A local cache so a product repeated on several lines is loaded once. The same tracked
        // entity is then updated by every later stock and cost step.
        Product Product(int id) => products.TryGetValue(id, out var p) ? p : products[id] = db.Products.First(x => x.Id == id);

        Invoice? returned = null;
        if (r.RefInvoiceId is int refId)
        {
            returned = db.Invoices.Include(i => i.Lines).First(i => i.Id == refId);
            var wantedType = r.Type == InvoiceType.SaleReturn ? InvoiceType.Sale : InvoiceType.Purchase;
            // The type check needs both sides. The request must be a return type, and the
            // referenced invoice must be the matching forward type (Sale for SaleReturn, otherwise
            // Purchase).
            if (!r.Type.ToString().EndsWith("Return") || returned.Type != wantedType)
                throw new InvalidOperationException(L.T("الفاتورة الأصلية مش من النوع المناسب للمرتجع"));
            if (returned.Status != InvoiceStatus.Active)
                throw new InvalidOperationException(L.T("الفاتورة الأصلية ملغاة"));
            // A return with no party of its own inherits the customer or supplier of the original
            // invoice. This lets credit on a return be charged back to that account.
            customer ??= returned.CustomerId is int ? db.Customers.First(c => c.Id == returned.CustomerId) : null;
            supplier ??= returned.SupplierId is int ? db.Suppliers.First(s => s.Id == returned.SupplierId) : null;
        }

        var inv = new Invoice
        {
            Type = r.Type,
            CreatedAt = DateTime.Now,
            CustomerId = customer?.Id,
            Customer = customer,
            CustomerName = customer?.Name ?? (customerInvoice ? r.CustomerName?.Trim() : null),
            CustomerPhone = customer?.Phone ?? (customerInvoice ? r.CustomerPhone?.Trim() : null),
            SupplierId = supplier?.Id, SupplierName = supplier?.Name,
            SupplierRef = string.IsNullOrWhiteSpace(r.SupplierRef) ? null : r.SupplierRef.Trim(),
            RefInvoiceId = returned?.Id, RefInvoiceNumber = returned?.Number,
            UserId = Security.Session.UserId, UserName = Security.Session.UserName,
            OrderType = r.OrderType, TableName = string.IsNullOrWhiteSpace(r.TableName) ? null : r.TableName.Trim(),
            DeliveryAddress = string.IsNullOrWhiteSpace(r.DeliveryAddress) ? null : r.DeliveryAddress.Trim(),
            Notes = string.IsNullOrWhiteSpace(r.Notes) ? null : r.Notes.Trim(),
            CustomerTaxId = customerInvoice ? (string.IsNullOrWhiteSpace(r.CustomerTaxId) ? customer?.TaxId : r.CustomerTaxId.Trim()) : null,
            Tendered = Math.Max(0, r.Tendered),        // «واصل»
        };

        var categories = db.Categories.ToDictionary(c => c.Id);

        // --- أصناف الفاتورة ---
        var inputs = new List<(InvoiceLineRequest req, InvoiceLine line, Product? prod, LineInput input)>();
        foreach (var l in r.Lines)
        {
            Product? prod = null;
            var line = new InvoiceLine { Kind = l.Kind, Notes = string.IsNullOrWhiteSpace(l.Notes) ? null : l.Notes.Trim() };
            Category? cat;
            decimal taxRate;

            if (l.Kind == LineKind.Product)
            {
                if (l.ProductId is not int pid) throw new InvalidOperationException(L.T("بند صنف من غير صنف"));
                prod = Product(pid);
                cat = prod.CategoryId is int ci && categories.TryGetValue(ci, out var c1) ? c1 : null;
                bool pack = l.IsPack && prod.HasPack;

                line.ProductId = prod.Id; line.CategoryId = cat?.Id; line.CategoryName = cat?.Name ?? "";
                line.Barcode = pack ? (prod.PackBarcode ?? prod.Barcode) : prod.Barcode;
                line.Description = string.IsNullOrWhiteSpace(l.Description) ? prod.Name : l.Description.Trim();
                line.Unit = pack ? prod.PackUnit : prod.Unit;       // اتحفظ الاسم وقت البيع
                line.UnitFactor = pack ? prod.PackQty : 1;

                taxRate = l.TaxRate ?? InventoryService.TaxRateOf(prod, cat);
                if (!prod.IsActive && r.Type == InvoiceType.Sale)
                    throw new InvalidOperationException(L.F("الصنف «{0}» موقوف", prod.Name));
            }
            else
            {
                if (string.IsNullOrWhiteSpace(l.Description)) throw new InvalidOperationException(L.T("اكتب وصف البند"));
                line.Description = l.Description.Trim(); line.Unit = "";
                taxRate = l.TaxRate ?? (l.Kind == LineKind.Delivery ? 0 : AppSettings.EffectiveTaxRate);
            }

            line.Qty = PricingEngine.Qty(l.Qty);
            line.UnitPrice = PricingEngine.Money(l.UnitPrice);
            if (taxRate < 0 || taxRate > 100) throw new InvalidOperationException(L.T("نسبة الضريبة من 0 لـ 100"));
            // When tax is off, tax is zeroed only for Sale and Purchase. Returns keep their given
            // or derived rate.
            if (!AppSettings.TaxEnabled && (r.Type == InvoiceType.Sale || r.Type == InvoiceType.Purchase)) taxRate = 0;

            inputs.Add((l, line, prod, new LineInput
            {
                Qty = line.Qty, UnitPrice = line.UnitPrice, Discount = l.Discount, TaxRate = taxRate,
                Discountable = l.Kind is LineKind.Product or LineKind.Custom,
            }));
        }

        // --- مرتجع: التأكد إن الكميات اللي راجعة لسه ممكنة من الفاتورة الأصلية ---
        if (returned != null)
        {
            var returnable = Returnable(db, returned);

            foreach (var g in inputs.Where(b => b.prod != null).GroupBy(b => b.prod!.Id))
            {
                // Return limits are compared in base units: each original line's remaining qty
                // times its UnitFactor, summed per product. So a return can mix packs and singles,
                // e.g. 2 packs of 12 sold leaves 24 base units, and 1 pack plus 12 singles fits.
                var returnableQty = returnable.Where(x => x.Line.ProductId == g.Key).Sum(x => x.Remaining * x.Line.UnitFactor);
                // The 0.0001 slack absorbs decimal rounding from dividing base quantities back
                // into pack units in Returnable.
                if (g.Sum(b => b.line.Qty * b.line.UnitFactor) > returnableQty + 0.0001m)
                    throw new InvalidOperationException(L.F("«{0}»: الممكن إرجاعه {1} بس من الفاتورة {2}",
                        g.First().prod!.Name, Units.Qty(returnableQty), returned.Number));
            }
        }

        // --- العروض والكوبونات والترقية (البيع من الكاشير) — قبل الحسبة ---
        PromoResult? pr = null;
        var inputsList = inputs.Select(b => b.input).ToList();
        decimal invDiscIn = r.InvoiceDiscount;
        if (r.Type == InvoiceType.Sale && Modules.Loyalty)
        {
            var promoLines = inputs.Select(b => new PromoLine(b.line.Kind, b.prod?.Id, b.prod?.CategoryId,
                b.req.IsPack && b.prod is { HasPack: true })).ToList();
            (inputsList, pr) = PromoService.Apply(db, promoLines, inputsList, r.InvoiceDiscount,
                new PromoRequest(r.Coupon, r.RedeemPoints, customer?.Id, customer == null ? r.CustomerPhone : null));
            if (pr.Errors.Count > 0) throw new InvalidOperationException(pr.Errors[0]);
            invDiscIn += pr.InvDisc;
        }

        // --- الحسبة (الترتيب + الضريبة + التقريب) ---
        var totals = PricingEngine.Calculate(inputsList, invDiscIn, inclusive);
        for (int i = 0; i < inputs.Count; i++)
        {
            // totals.Lines is read by index. This relies on Calculate returning lines in the same
            // order and count as the inputs, including after PromoService.Apply replaced
            // inputsList.
            var (req, line, _, _) = inputs[i]; var lr = totals.Lines[i];
            line.Gross = lr.Gross; line.Discount = lr.Discount; line.InvoiceDiscount = lr.InvoiceDiscount;
            line.TaxRate = lr.TaxRate; line.TaxAmount = lr.Tax; line.NetAmount = lr.Net; line.LineTotal = lr.Total;
            inv.Lines.Add(line);
        }

        // --- حارس الخصم: بيع + مستخدم مش مدير + مفيش موافقة مدير → الخصم (سطر سطر وعلى الفاتورة)
        //     لازم يفضل في حدود نسبة المستخدم (+ 0.01٪ سماحية) ---
        if (r.Type == InvoiceType.Sale
            && !Security.Session.IsAdmin
            && string.IsNullOrWhiteSpace(r.ApprovedBy)
            && Security.Session.User != null)
        {
            // The 0.01 is a percentage-point slack. With a 10% limit, up to 10.01% passes, so
            // rounded percentages do not reject an exact 10%.
            decimal cap = Security.Session.MaxDiscountPercent + 0.01m;
            decimal grossTotal = 0, discountTotal = 0;
            for (int i = 0; i < inputs.Count; i++)
            {
                if (inputs[i].line.Kind is not (LineKind.Product or LineKind.Custom)) continue;  // خدمة/توصيل مش من ميزانيته
                decimal gross = totals.Lines[i].Gross, d = inputs[i].req.Discount;
                grossTotal += gross; discountTotal += d;
                if (d > 0 && PricingEngine.DiscountPercent(d, gross) > cap)
                    throw new InvalidOperationException(L.T("الخصم أكبر من الحد المسموح لك — محتاج موافقة المدير"));
            }
            // The invoice-wide check adds line discounts and the invoice discount against the
            // gross of discountable lines. Example: gross 200 with line discount 10 and invoice
            // discount 15 gives 12.5%. Promo discounts are not counted here because
            // r.InvoiceDiscount is used, not invDiscIn.
            if (r.InvoiceDiscount > 0 && PricingEngine.DiscountPercent(discountTotal + r.InvoiceDiscount, grossTotal) > cap)
                throw new InvalidOperationException(L.T("الخصم أكبر من الحد المسموح لك — محتاج موافقة المدير"));
        }

        // حقول الإجماليات — الخدمة والتوصيل (أسطر) مش بتدخل في الـ SubTotal «صافي الأصناف»
        inv.SubTotal = inputs.Where(b => b.line.Kind is LineKind.Product or LineKind.Custom).Sum(b => b.line.Gross);
        inv.DiscountTotal = totals.DiscountTotal;
        inv.InvoiceDiscount = totals.InvoiceDiscount;
        inv.ServiceCharge = inv.Lines.Where(l => l.Kind == LineKind.ServiceCharge).Sum(l => l.LineTotal);
        inv.DeliveryFee = inv.Lines.Where(l => l.Kind == LineKind.Delivery).Sum(l => l.LineTotal);
        inv.TaxTotal = totals.Tax;
        inv.NetTotal = totals.Total;
        if (inv.NetTotal < 0) throw new InvalidOperationException(L.T("إجمالي الفاتورة لا يمكن أن يكون سالباً"));

        // --- المدفوع والآجل: كل طريقة لحسابها والآجل اللي يفضل على حساب الطرف ---
        var paidIn = r.PaidCash + r.PaidCard + r.PaidTransfer + r.PaidTamara + r.PaidTabby;
        // Overpayment is rejected past 0.001. Change given is kept apart in Tendered, so the paid
        // fields must not exceed the total.
        if (paidIn > inv.NetTotal + 0.001m)
            throw new InvalidOperationException(L.F("المدفوع ({0:N2}) أكبر من المطلوب ({1:N2})", paidIn, inv.NetTotal));
        // Cash, card and transfer are stored signed: positive when money comes in, negative when
        // it goes out. Tamara and Tabby are only allowed on sales, so they stay positive.
        int sign = inv.MoneyIn ? 1 : -1;              // في المرتجع/الشراء بنرجّع الفلوس
        inv.PaidCash = sign * r.PaidCash; inv.PaidCard = sign * r.PaidCard; inv.PaidTransfer = sign * r.PaidTransfer;
        inv.PaidTamara = r.PaidTamara; inv.PaidTabby = r.PaidTabby;  // تمارا وتابي للبيع بس — من غير إشارة
        // Credit is the unpaid remainder after rounding. Only a positive remainder is recorded.
        // Its sign per type is set below, so that SupplierService.Move and the postings see a debt
        // or a reduction.
        decimal credit = PricingEngine.Money(inv.NetTotal - paidIn);
        if (credit > 0)
        {
            switch (r.Type)
            {
                case InvoiceType.Sale:
                    if (!AppSettings.AllowCreditSales && !r.AllowCredit)  // إلا لو الطلب نفسه سامح بالآجل
                        throw new InvalidOperationException(CreditDisabledMessage);
                    if (customer == null)
                        throw new InvalidOperationException(L.T("يوجد مبلغ متبقي (آجل) — سجّل اسم وهاتف العميل أولاً"));
                    if (customer.CreditLimit > 0)
                    {
                        var bal = CustomerService.Balance(db, customer.Id);
                        // The limit applies to the balance after this sale. Example: limit 1000,
                        // balance 900, new credit 150 gives 1050 and is rejected. A limit of 0
                        // means no limit.
                        if (bal + credit > customer.CreditLimit)
                            throw new InvalidOperationException(L.F("حد الآجل للعميل {0:N2} — عليه دلوقتي {1:N2}",
                                customer.CreditLimit, bal));
                    }
                    inv.CreditAmount = credit;            // العميل عليه المبلغ
                    break;
                case InvoiceType.SaleReturn:
                    if (customer == null)
                        throw new InvalidOperationException(L.T("المرتجع من غير ما ترد فلوسه كاملة محتاج عميل مسجل (المبلغ بيتخصم من حسابه)"));
                    inv.CreditAmount = -credit;           // بنخصم له اللي لسه عليه
                    break;
                case InvoiceType.Purchase:
                    if (supplier == null)
                        throw new InvalidOperationException(L.T("فيه مبلغ متبقي للمورد — اختار المورد عشان يتسجل على حسابه"));
                    inv.CreditAmount = credit;            // علينا للمورد
                    break;
                case InvoiceType.PurchaseReturn:
                    if (supplier == null)
                        throw new InvalidOperationException(L.T("اختار المورد عشان المرتجع يتخصم من حسابه"));
                    inv.CreditAmount = -credit;           // هيرد لنا اللي لسه عليه
                    break;
            }
        }

        // ترقيم الفاتورة — من الفاتورة الإلكترونية (لو البيع هيتبعت) أو التسلسل العادي
        bool autoEinv = inv.Type == InvoiceType.Sale && EInvoiceService.Wants(r.SendTax);
        // Sales sent as e-invoices take their number from the e-invoice sequence. Only other
        // invoices use the local counter below.
        inv.Number = autoEinv ? EInvoiceService.NextNumber(db, "invoice", inv.CreatedAt).Item3 : NextNumber(db, inv.Type, inv.CreatedAt);
        inv.ShiftId = Shifts.CurrentId(db, inv.UserId);  // وردية الكاشير المفتوحة (لو فيه)
        db.Invoices.Add(inv);
        // The first save assigns inv.Id. Stock, serial, ledger and supplier movements reference
        // it, so this save must come before them, still inside the open transaction.
        db.SaveChanges();                     // عشان يطلع الـ Id

        // ===== تكلفة الشراء: الشحن والجمارك متجمعة في الفاتورة بتوزيع بالقيمة =====
        string number = inv.Number;
        decimal landedPool = inv.Type == InvoiceType.Purchase ? PricingEngine.Money(Math.Max(0, r.LandedCost)) : 0;
        decimal landedGoods = landedPool > 0
            ? inputs.Where(b => b.prod != null).Sum(b => b.line.NetAmount) : 0;
        if (landedPool > 0 && landedGoods <= 0)
            throw new InvalidOperationException(L.T("مصاريف الشحن محتاجة أصناف في الفاتورة"));
        inv.LandedCost = landedPool;

        // تكلفة المرتجع = تكلفة الفاتورة الأصلية (مش السعر الحالي)
        Dictionary<int, decimal>? originalCost = returned == null ? null
            : returned.Lines.Where(l => l.ProductId != null && l.Qty > 0)
                .GroupBy(l => l.ProductId!.Value)
                .ToDictionary(g => g.Key, g => g.Sum(l => l.CostTotal) / Math.Max(0.0001m, g.Sum(l => l.BaseQty)));

        foreach (var (req, line, prod, _) in inputs)
        {
            if (prod == null) continue;
            decimal baseQty = line.Qty * line.UnitFactor;

            switch (inv.Type)
            {
                case InvoiceType.Sale:
                    line.CostTotal = RecipeService.OnSale(db, prod)
                        ? RecipeService.Consume(db, prod, baseQty, MovementReason.Sale, "invoice", inv.Id, number, true)
                        : (prod.TrackStock
                            ? InventoryService.AddMovement(db, prod, -baseQty, MovementReason.Sale, null, "invoice",
                                inv.Id, number, null, null, req.BatchId, true)
                            : PricingEngine.Money(baseQty * prod.CostPrice));
                    break;

                case InvoiceType.SaleReturn:
                    if (RecipeService.OnSale(db, prod))
                    {
                        line.CostTotal = RecipeService.Consume(db, prod, -baseQty, MovementReason.SaleReturn,
                            "invoice", inv.Id, number, false);
                        break;
                    }
                    // A return costs the product at what the original invoice cost, averaged per
                    // base unit. Average cost is used only when there is no original, or the
                    // product was not on it.
                    var cost = originalCost != null && originalCost.TryGetValue(prod.Id, out var oc) ? oc : prod.AverageCost;
                    line.CostTotal = prod.TrackStock
                        ? InventoryService.AddMovement(db, prod, baseQty, MovementReason.SaleReturn,
                            cost, "invoice", inv.Id, number)
                        : PricingEngine.Money(baseQty * cost);
                    break;

                case InvoiceType.Purchase:
                    // نصيب الصنف من الشحن (بالقيمة) بيدخل في التكلفة
                    decimal lpLine = landedPool > 0 ? landedPool * line.NetAmount / landedGoods : 0;
                    // Unit cost is per base unit, including the landed share. Example: (200 + 10)
                    // / 24 units = 8.75.
                    decimal unitCost = baseQty > 0 ? (line.NetAmount + lpLine) / baseQty : 0;
                    line.CostTotal = PricingEngine.Money(line.NetAmount + lpLine);

                    // دفعة بصلاحية (اختياري — الأدوية والأغذية بتطلب الصلاحية)
                    line.BatchNo = string.IsNullOrWhiteSpace(req.BatchNo) ? null : req.BatchNo.Trim();
                    line.ExpiryDate = req.ExpiryDate?.Date;
                    if (prod.TrackExpiry && req.ExpiryDate == null && AppSettings.GetBool("RequireExpiryOnPurchase", true))
                        throw new InvalidOperationException(L.F("«{0}» ليه صلاحية — اكتب تاريخ الانتهاء", prod.Name));

                    InventoryService.AddMovement(db, prod, baseQty, MovementReason.Purchase, unitCost,
                        "invoice", inv.Id, number, req.BatchNo, req.ExpiryDate);
                    // بضاعة «بس على الفاتورة» ما لهاش متوسط — التكلفة بتتحدّث هنا من الفاتورة نفسها
                    if (!prod.TrackStock && unitCost > 0) prod.CostPrice = PricingEngine.Money(unitCost);

                    // سعر بيع جديد مع فاتورة الشراء (لصاحب صلاحية الأصناف) — بيتحسب على الوحدة الأساسية
                    if (req.NewSellPrice is decimal newPrice && newPrice > 0 && newPrice != prod.SellPrice
                        && Security.Session.Can(Security.Perm.ProductsManage))
                    {
                        AuditService.Add(db, L.T("تغيير سعر صنف"), L.F("{0} — {1:N2} ← {2:N2} (مع فاتورة الشراء {3})",
                            prod.Name, prod.SellPrice, newPrice, inv.Number), null);
                        // The new sell price is entered per purchased unit. For a pack it is
                        // divided into the base unit, e.g. 120 per pack of 12 becomes 10.
                        prod.SellPrice = PricingEngine.Money(line.UnitFactor > 1 ? newPrice / line.UnitFactor : newPrice);
                        prod.UpdatedAt = DateTime.Now;
                    }
                    // الصنف اللي ملوش مورد بياخد مورد الفاتورة
                    if (supplier != null && prod.SupplierId == null) prod.SupplierId = supplier.Id;
                    break;

                case InvoiceType.PurchaseReturn:
                    line.CostTotal = InventoryService.AddMovement(db, prod, -baseQty, MovementReason.PurchaseReturn,
                        null, "invoice", inv.Id, number, batchId: req.BatchId);
                    break;
            }
        }

        // الأرقام التسلسلية للأصناف
        foreach (var (req, line, prod, _) in inputs)
        {
            if (prod != null)
                SerialService.Apply(db, inv.Type, prod, req.Serials, line.Qty * line.UnitFactor, inv.Id, customer?.Id);
        }

        // CostTotal is summed only after all stock movements have set each line's cost, and before
        // ledger posting, which reads it.
        inv.CostTotal = inv.Lines.Sum(l => l.CostTotal);
        // ===== العروض والكوبونات والنقاط — بعد الترحيل =====
        if (Modules.Loyalty && (inv.Type is InvoiceType.Sale or InvoiceType.SaleReturn))
            PromoService.AfterInvoice(db, inv, customer, pr);
        // محركات القيود — الفاتورة بتولّد قيودها بنفسها (طريقة الدفع بتحدّد الحساب)
        AccountService.PostInvoice(db, inv, r.AccountCash, r.AccountCard, r.AccountTransfer, r.AccountTamara, r.AccountTabby);

        // مصاريف الشحن — بتطلع من حساب الدفع (الخزنة لو مش محدد)
        if (landedPool > 0)
        {
            int? payFrom = r.LandedAccountId ?? AccountService.Default(db, PaymentMethod.Cash);
            if (payFrom != null)
                AccountService.Move(db, payFrom.Value, -landedPool, "landed", "invoice", inv.Id,
                    L.F("شحن وجمارك فاتورة شراء {0}", inv.Number));
        }

        if (supplier != null && inv.CreditAmount != 0)
            SupplierService.Move(db, supplier.Id, inv.CreditAmount,
                inv.Type == InvoiceType.Purchase ? "invoice" : "return", null, "invoice", inv.Id,
                inv.Number + (inv.SupplierRef != null ? " / " + inv.SupplierRef : ""));

        // الفاتورة دي جت من طلب مفتوح (من شاشة المطاعم) ← اتقفل
        if (r.OpenOrderId is int oid)
        {
            var o = db.OpenOrders.First(x => x.Id == oid);
            o.Status = OpenOrderStatus.Closed; o.InvoiceId = inv.Id; o.UpdatedAt = DateTime.Now;
        }

        AuditService.Add(db, L.F("فاتورة {0}", inv.TypeName),
            L.F("{0} — الإجمالي {1:N2} — {2} بند", inv.Number, inv.NetTotal, inv.Lines.Count)
            + (string.IsNullOrEmpty(r.ApprovedBy) ? "" : L.F(" — بموافقة {0}", r.ApprovedBy)));
        // The second save writes stock, ledger and audit changes before the e-invoice is issued
        // inside the same transaction.
        db.SaveChanges();

        // الفاتورة الإلكترونية — فاتورة البيع أو إشعار دائن للمرتجع
        bool eInvoiceIssued = false;
        if (autoEinv)
            eInvoiceIssued = EInvoiceService.Issue(db, inv, "invoice", inv.Number, "") != null;
        else if (inv.Type == InvoiceType.SaleReturn && EInvoiceService.On)
            eInvoiceIssued = EInvoiceService.Issue(db, inv, "credit", null, inv.Notes ?? L.T("مرتجع")) != null;

        tx.Commit();
        // Background sending starts only after commit, so it never sees an invoice that could
        // still roll back.
        if (eInvoiceIssued) EInvoiceService.ProcessInBackground();

        return inv;
    }

    /// <summary>أثر الفاتورة على الحسابات — مجموع الحركات لكل حساب (من غير الصفري).</summary>
    public static List<(string Account, decimal Amount)> AccountMovesFor(int invoiceId)
    {
        using var db = Db.Create();
        return db.AccountMoves.Include(m => m.Account)
            .Where(m => m.RefType == "invoice" && m.RefId == invoiceId).ToList()
            .GroupBy(m => m.Account.Name)
            .Select(g => (Account: g.Key, Amount: g.Sum(m => m.Amount)))
            .Where(x => x.Amount != 0).ToList();
    }

    /// <summary>العميل الحالي لو موجود (بالكود/الهاتف) — أو عميل جديد لو فيه اسم وهاتف.</summary>
    private static Customer? ResolveCustomer(AppDbContext db, InvoiceRequest r)
    {
        if (r.CustomerId is int id)
        {
            var picked = db.Customers.First(c => c.Id == id);
            // An existing customer picked by id still gets the request's delivery address
            // recorded.
            CustomerService.AddAddress(db, picked.Id, r.DeliveryAddress, null);  // عنوان جديد لعميل قائم يتحفظ معاه
            return picked;
        }

        string? phone = r.CustomerPhone?.Trim();
        if (!string.IsNullOrEmpty(phone))
        {
            var existing = db.Customers.FirstOrDefault(c => c.Phone == phone);
            if (existing != null)
            {
                if (string.IsNullOrWhiteSpace(existing.TaxId) && !string.IsNullOrWhiteSpace(r.CustomerTaxId))
                    existing.TaxId = r.CustomerTaxId.Trim();  // عميل قديم ملوش رقم ضريبي — بنضيفه بس (مش بنغيّر رقم موجود)
                CustomerService.AddAddress(db, existing.Id, r.DeliveryAddress, null);  // العنوان بيتراكم كل ما يطلع
                return existing;
            }
        }

        // A new customer is created only with both a name and a phone. Otherwise the invoice stays
        // anonymous, and later credit checks then reject any unpaid remainder.
        if (string.IsNullOrWhiteSpace(r.CustomerName) || string.IsNullOrEmpty(phone)) return null;

        var c = new Customer { Name = r.CustomerName.Trim(), Phone = phone,
            Address = string.IsNullOrWhiteSpace(r.DeliveryAddress) ? null : r.DeliveryAddress.Trim(),
            TaxId = string.IsNullOrWhiteSpace(r.CustomerTaxId) ? null : r.CustomerTaxId.Trim(), CreatedAt = DateTime.Now,
        };
        // The save here gives the customer an Id before the invoice references it.
        db.Customers.Add(c); db.SaveChanges(); return c;
    }

    // ==========================================================
    // الترقيم
    // ==========================================================
    // البادئة + التسلسل + السنة + عدد الأرقام كلها من الإعدادات.
    // البادئة الافتراضية: R مرتجع بيع · PR مرتجع مشتريات — بادئة البيع والشراء من إعدادات الفاتورة الإلكترونية.
    public static string Prefix(InvoiceType type) => type switch
    {
        InvoiceType.Sale => EInvoiceService.SalePrefix,
        InvoiceType.SaleReturn => AppSettings.Get("SaleReturnPrefix", "R"),
        InvoiceType.Purchase => EInvoiceService.PurchasePrefix,
        _ => AppSettings.Get("PurchaseReturnPrefix", "PR"),
    };

    /// <summary>هل أرقام الفواتير بتحمل السنة (INV-2026-000001) ولا بس تسلسل متصل (INV-000001)؟</summary>
    public static bool NumberWithYear => AppSettings.GetBool("InvNumYear", true);

    /// <summary>عدد خانات الرقم (من 3 لـ 9) — 6 افتراضي.</summary>
    public static int NumberDigits => Math.Clamp(AppSettings.GetInt("InvNumDigits", 6), 3, 9);

    /// <summary>أول الرقم: البادئة (+ السنة لو مفعّلة) — الترقيم بيعدّ داخله فقط.</summary>
    private static string NumberHead(InvoiceType type, DateTime date)
        => $"{Prefix(type)}-{(NumberWithYear ? $"{date:yyyy}-" : "")}";

    /// <summary>
    /// The counter is keyed by the full head, so each prefix and year has its own stored counter.
    /// </summary>
    private static string CounterKey(string head) => "InvNext:" + head;

    /// <summary>أعلى تسلسل موجود تحت الـ head ده (بالرقم مش بالنص) — بنقرأ اللي بعد الـ head.</summary>
    private static long MaxSeq(AppDbContext db, string head)
        => db.Invoices.Where(i => i.Number.StartsWith(head)).Select(i => i.Number).AsEnumerable()
             .Select(n => n[head.Length..])
             .Where(s => s.Length > 0 && s.All(char.IsAsciiDigit) && s.Length <= 12)   // <= 12 يحمي من أي رقم غريب
             .Select(long.Parse).DefaultIfEmpty(0).Max();

    /// <summary>رقم الفاتورة اللي بيجي بعد كده (من الإعدادات لو متظبط، غير كده من آخر واحدة + 1).</summary>
    public static long NextSeq(InvoiceType type)
    {
        using var db = Db.Create();
        var head = NumberHead(type, DateTime.Now);
        int stored = AppSettings.GetInt(CounterKey(head), 0);
        // This reads the same counter as NextNumber without reserving it, so the shown value can
        // be taken before it is saved.
        return stored > 0 ? stored : MaxSeq(db, head) + 1;
    }

    /// <summary>تظبيط «الرقم اللي بعد كده» لفاتورة بعينها من شاشة الإعدادات.</summary>
    public static void SetNextSeq(InvoiceType type, long next)
        => AppSettings.Set(CounterKey(NumberHead(type, DateTime.Now)), Math.Clamp(next, 1, 999_999_999).ToString());

    /// <summary>
    /// الترقيم: البادئة + السنة (لو الخيار مفعّل) + عداد محفوظ + خانات ثابتة.
    /// العداد: من الإعدادات لو متظبط (مع القفز على أي رقم مستخدم)، غير كده من آخر فاتورة + 1 —
    /// فـ أول ما تحط رقم تتابع منه. التسلسل مستقل عن المرتجعات — كل نوع عداده بادئته.
    /// لو تغيرت السنة تبدأ من جديد تلقائياً (لأن البادئة بتتغير).
    /// </summary>
    private static string NextNumber(AppDbContext db, InvoiceType type, DateTime date)
    {
        string head = NumberHead(type, date);
        string key = CounterKey(head);
        int stored = AppSettings.GetInt(key, 0);
        long seq = stored > 0 ? stored : MaxSeq(db, head) + 1;
        string format = "D" + NumberDigits;
        string number;
        while (true)
        {
            number = head + seq.ToString(format);
            // The loop skips numbers already taken, so a stored counter set too low still yields a
            // unique number.
            if (!db.Invoices.Any(i => i.Number == number)) break;
            seq++; // لو ظبطت بالغلط على رقم مستخدم
        }
        // The stored counter advances only when one was set. Otherwise the next number keeps
        // coming from the highest existing one.
        if (stored > 0) AppSettings.SetIn(db, key, (seq + 1).ToString());
        return number;
    }

    // ==========================================================
    // قدرة المرتجع على فاتورة بيع / فاتورة شراء — لا يسمح بإرجاع أكثر من الكمية المباعة
    // ==========================================================
    public static List<ReturnableLine> Returnable(int invoiceId)
    {
        using var db = Db.Create();
        var inv = db.Invoices.Include(i => i.Lines).First(i => i.Id == invoiceId);
        return Returnable(db, inv);
    }

    private static List<ReturnableLine> Returnable(AppDbContext db, Invoice inv)
    {
        var returnType = inv.Type == InvoiceType.Sale ? InvoiceType.SaleReturn : InvoiceType.PurchaseReturn;
        // Only active returns pointing at this invoice count, so voiding a return frees its
        // quantity to be returned again.
        var returned = db.Invoices.Include(i => i.Lines).Where(i => i.RefInvoiceId == inv.Id && i.Type == returnType && i.Status == InvoiceStatus.Active).ToList()
            .SelectMany(i => i.Lines).Where(l => l.ProductId != null)
            .GroupBy(l => l.ProductId!.Value).ToDictionary(g => g.Key, g => g.Sum(l => l.BaseQty));

        var list = new List<ReturnableLine>();
        foreach (var line in inv.Lines.Where(l => l.Kind == LineKind.Product && l.ProductId != null))
        {
            decimal returnedLeft = returned.TryGetValue(line.ProductId!.Value, out var done) ? done : 0;
            decimal full = line.BaseQty, inBase = Math.Min(returnedLeft, full);
            // The returned base quantity for a product is used up line by line. Each original line
            // absorbs what it can and the rest carries to the next line of the same product, so
            // the returned amount is never counted twice when a product appears on several lines.
            returned[line.ProductId!.Value] = returnedLeft - inBase;
            // Returned and remaining are given in the line's own unit. Example: full 24 base
            // units, 6 returned, factor 12 gives returned 0.5 and remaining 1.5.
            list.Add(new ReturnableLine(line, inBase / line.UnitFactor, (full - inBase) / line.UnitFactor));
        }
        return list;
    }

    // ==========================================================
    // إلغاء فاتورة
    // ==========================================================
    public static void VoidInvoice(int invoiceId, string reason, string? approvedBy)
    {
        if (string.IsNullOrWhiteSpace(reason))
            throw new InvalidOperationException(L.T("اكتب سبب الإلغاء"));

        // الإلغاء محتاج صلاحية الإلغاء أو موافقة مدير (لو فيه مستخدم داخل)
        if (Security.Session.User != null && !Security.Session.Can(Security.Perm.InvoicesVoid) && string.IsNullOrWhiteSpace(approvedBy))
            throw new InvalidOperationException(L.T("ليس لديك صلاحية هذه العملية"));

        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();
        var inv = db.Invoices.Include(i => i.Lines).First(i => i.Id == invoiceId);
        if (inv.Status == InvoiceStatus.Voided)
            throw new InvalidOperationException(L.T("الفاتورة ملغاة بالفعل"));
        // لازم يتلغي الأول المرتجع الساري عليها
        if (db.Invoices.Any(i => i.RefInvoiceId == inv.Id && i.Status == InvoiceStatus.Active))
            throw new InvalidOperationException(L.T("الفاتورة عليها مرتجع ساري — ألغِ المرتجع الأول"));
        // آجل الفاتورة لازم يفضل كما هو على حساب العميل — لو اتحصّل منه جزء، الإلغاء يبوظ الحساب
        if (inv.CustomerId is int custId && inv.CreditAmount > 0
            && CustomerService.Balance(db, custId) - inv.CreditAmount < 0)
            throw new InvalidOperationException(L.T("تم تحصيل جزء من آجل هذه الفاتورة — راجع حساب العميل قبل الإلغاء"));
        bool hasTaxDoc = inv.Type == InvoiceType.Sale && db.TaxDocs.Any(d => d.InvoiceId == inv.Id && d.Kind == "invoice" && d.Status != "rejected");
        // An empty string from Ready means the e-invoice link is usable. Otherwise voiding a sent
        // sale is blocked, because the required credit note could not be issued.
        if (hasTaxDoc && EInvoiceService.Ready() != "")   // لو الربط مش جاهز مينفعش يطلع إشعار دائن
            throw new InvalidOperationException(L.T("الفاتورة متبعتة للضرايب والربط مش جاهز دلوقتي — كمّل إعداد الفاتورة الإلكترونية الأول عشان يطلع إشعار دائن"));
        // مرتجع المبيعات اللي اتسجل عند الضرايب كإشعار دائن مينفعش يتلغي
        if (inv.Type == InvoiceType.SaleReturn && db.TaxDocs.Any(d => d.InvoiceId == inv.Id && d.Status != "rejected"))
            throw new InvalidOperationException(L.T("المرتجع اتبعت للضرايب كإشعار دائن — مينفعش يتلغي، اعمل فاتورة بيع جديدة بدله"));

        // 1) عكس حركات المخزون
        InventoryService.ReverseMovements(db, "invoice", inv.Id, L.F("إلغاء {0}", inv.Number));
        // 1b) الأرقام التسلسلية
        SerialService.OnVoid(db, inv.Id);

        // 2) حالة الفاتورة
        inv.Status = InvoiceStatus.Voided;
        inv.VoidedAt = DateTime.Now;
        inv.VoidedBy = approvedBy;
        inv.VoidReason = reason.Trim();

        // 3) القيود اللي ترحلت مع الفاتورة — أي نوع من الفواتير بيعكس نفسه
        AccountService.Reverse(db, "invoice", inv.Id, L.F("إلغاء {0}", inv.Number));
        PromoService.VoidInvoice(db, inv);               // العروض والنقاط اللي في الفاتورة بترجع مع الإلغاء
        SupplierService.Reverse(db, "invoice", inv.Id, L.F("إلغاء {0}", inv.Number));

        AuditService.Add(db, L.T("إلغاء فاتورة"), L.F("{0} — {1:N2} — السبب: {2} — بواسطة {3}",
            inv.Number, inv.NetTotal, reason, approvedBy));
        db.SaveChanges();

        // الإشعار الدائن للضرايب — لفاتورة البيع المتبعتة بس
        if (hasTaxDoc)
            EInvoiceService.Issue(db, inv, "credit", null, reason.Trim());

        // Voiding marks the invoice, never deletes it. Only Active invoices are counted by default
        // listings and return checks.
        tx.Commit();   // «ملغاة» علامة (مش حذف) — تقارير وكشوف اللي تعلّمت عليها تفضل تبيّن الفاتورة
        if (hasTaxDoc) EInvoiceService.ProcessInBackground();
    }

    #region قراءة الفواتير
    /// <summary>قائمة الفواتير في نطاق تاريخ (اختياري تقييد بنوع) + بحث برقم أو اسم أو تليفون.</summary>
    public static List<Invoice> GetInvoices(DateTime from, DateTime to, string? search = null, bool includeVoided = false,
        InvoiceType? type = null, int? shiftId = null)
    {
        using var db = Db.Create();
        // «الفواتير المتسجّلة على الوردية دي» — مش تاريخ، المفتاح هو ShiftId نفسه
        var end = to.Date.AddDays(1);
        // With a shift id, the date range is ignored entirely.
        var q = shiftId is > 0
            ? db.Invoices.Include(i => i.Lines).Where(i => i.ShiftId == shiftId)
            : db.Invoices.Include(i => i.Lines).Where(i => i.CreatedAt >= from.Date && i.CreatedAt < end);
        if (!includeVoided) q = q.Where(i => i.Status == InvoiceStatus.Active);
        if (type.HasValue) q = q.Where(i => i.Type == type.Value);
        if (!string.IsNullOrWhiteSpace(search))
        {
            var s = search.Trim();
            q = q.Where(i => i.Number.Contains(s)
                          || (i.CustomerName != null && i.CustomerName.Contains(s))
                          || (i.CustomerPhone != null && i.CustomerPhone.Contains(s))
                          || i.UserName.Contains(s)
                          || (i.SupplierName != null && i.SupplierName.Contains(s))
                          || (i.SupplierRef != null && i.SupplierRef.Contains(s))
                          || (i.TableName != null && i.TableName.Contains(s)));
        }
        // AsSplitQuery loads lines in a separate query, so the invoice rows are not repeated once
        // per line.
        return q.OrderByDescending(i => i.Id).AsSplitQuery().ToList();
    }

    /// <summary>فاتورة واحدة بسطورها.</summary>
    public static Invoice GetInvoice(int id)
    {
        using var db = Db.Create();
        return db.Invoices.Include(i => i.Lines).First(i => i.Id == id);
    }
    #endregion

    public static Invoice? FindByNumber(string number)
    {
        using var db = Db.Create();
        var n = number.Trim();
        // The search matches either the local number or the tax number. The first match wins if
        // both exist.
        return db.Invoices.Include(i => i.Lines).FirstOrDefault(i => i.Number == n || i.TaxNumber == n);
    }

    /// <summary>آخر الفواتير بسطورها (اختياري بنوع واحد).</summary>
    public static List<Invoice> GetRecent(int take, InvoiceType? type = null)
    {
        using var db = Db.Create();
        var q = db.Invoices.Include(i => i.Lines).AsQueryable();
        if (type.HasValue) q = q.Where(i => i.Type == type.Value);
        return q.OrderByDescending(i => i.Id).Take(take).AsSplitQuery().ToList();
    }
}
