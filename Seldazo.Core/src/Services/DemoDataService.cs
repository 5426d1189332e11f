/*
 * Fills the store with a sample data set that matches the configured business type. Seed reads
 * AppSettings.BusinessType and gets that type's product list from For. It creates a supplier, then
 * saves each product with its opening stock and links it to that supplier. After that it records a
 * purchase invoice, a customer and six sales. Depending on the type, it also adds an open
 * restaurant order or two subscriptions, and it ends with one expense. Later steps use the ids of
 * records saved earlier. Names, units and categories go through L.T, so every lookup compares
 * translated text.
 */
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;

namespace Seldazo.Core.Services;

/// <summary>بيانات تجريبية واقعية لكل قطاع — للتجربة وعرض البرنامج على زبون.</summary>
public static class DemoDataService
{
    /// <summary>
    /// One sample item. Qty is only used as opening stock when Track is true. ExpiryDays and the
    /// batch number are only used when Expiry is true. Pack, PackQty and PackPrice describe a
    /// larger selling unit, and Min becomes MinQty.
    /// </summary>
    private sealed record Demo(string Name, string Category, decimal Price, decimal Cost, decimal Qty,
        string Unit = "قطعة", string? Barcode = null, string? Sci = null, string? Pack = null,
        decimal PackQty = 0, decimal PackPrice = 0, bool Track = true, bool Expiry = false,
        int ExpiryDays = 365, bool Weighed = false, string? Code = null, decimal Min = 0);

    /// <summary>
    /// Returns the fixed list for Supermarket, Pharmacy, Restaurant or Services. Any other value
    /// falls to the last list. Restaurant dishes and every Services entry have Track off and zero
    /// quantity, and Services entries also have zero cost.
    /// </summary>
    private static IEnumerable<Demo> For(BusinessType t) => t switch
    {
        BusinessType.Supermarket => new[]
        {
            new Demo("لبن جهينة 1 لتر", "ألبان وأجبان", 38m, 32m, 60, "علبة", "6221034000014", Min: 12),
            new Demo("جبنة دومتي 500 جم", "ألبان وأجبان", 55m, 46m, 40, "علبة", "6221034000021"),
            new Demo("بيبسي 1 لتر", "مشروبات", 20m, 15.5m, 96, "زجاجة", "6221034000038", Pack: "كرتونة", PackQty: 12, PackPrice: 225, Min: 24),
            new Demo("مياه نستله 600 مل", "مشروبات", 6m, 4.2m, 240, "زجاجة", "6221034000045", Pack: "كرتونة", PackQty: 24, PackPrice: 135),
            new Demo("أرز الضحى 1 كجم", "بقالة جافة", 42m, 36m, 80, "كيس", "6221034000052", Min: 20),
            new Demo("سكر 1 كجم", "بقالة جافة", 35m, 30m, 6, "كيس", "6221034000069", Min: 20),
            new Demo("زيت عافية 800 مل", "زيوت وسمن", 85m, 74m, 30, "زجاجة", "6221034000076"),
            new Demo("تونة صن شاين", "معلبات", 48m, 40m, 50, "علبة", "6221034000083"),
            new Demo("شيبسي عائلي", "حلويات وسناكس", 15m, 11m, 120, "كيس", "6221034000090"),
            new Demo("طماطم", "خضار وفاكهة", 18m, 12m, 70, "كيلو", null, null, null, 0, 0, true, false, 365, true, "00101"),
            new Demo("بطاطس", "خضار وفاكهة", 16m, 10m, 90, "كيلو", null, null, null, 0, 0, true, false, 365, true, "00102"),
            new Demo("فراخ مجمدة", "مجمدات", 120m, 100m, 25, "كيلو", null, null, null, 0, 0, true, false, 365, true, "00201"),
            new Demo("صابون لوكس", "عناية شخصية", 22m, 17m, 60, "قطعة", "6221034000106"),
            new Demo("مسحوق أريال 1 كجم", "منظفات", 110m, 92m, 20, "كيس", "6221034000113"),
        },
        BusinessType.Pharmacy => new[]
        {
            new Demo("بانادول 500 مجم", "مسكنات وخافض حرارة", 26m, 20m, 60, "شريط", "6221025000017", "Paracetamol", "علبة", 2, 50, true, true, 25, false, null, 10),
            new Demo("سيتال 500 مجم", "مسكنات وخافض حرارة", 18m, 13m, 40, "شريط", "6221025000024", "Paracetamol", "علبة", 2, 34, true, true, 400),
            new Demo("بروفين 400 مجم", "مسكنات وخافض حرارة", 32m, 25m, 30, "شريط", "6221025000031", "Ibuprofen", "علبة", 2, 62, true, true, 300),
            new Demo("أوجمنتين 1 جم", "مضادات حيوية", 125m, 100m, 18, "علبة", "6221025000048", "Amoxicillin + Clavulanate", null, 0, 0, true, true, 200, false, null, 5),
            new Demo("كونجستال", "أدوية", 24m, 18m, 35, "شريط", "6221025000055", "Paracetamol + Pseudoephedrine", "علبة", 2, 46, true, true, 15),
            new Demo("فيتامين سي 1000", "فيتامينات ومكملات", 95m, 70m, 20, "علبة", "6221025000062", "Ascorbic acid", null, 0, 0, true, true, 500),
            new Demo("كريم نيفيا 100 مل", "مستحضرات تجميل", 85m, 65m, 15, "علبة", "6221025000079"),
            new Demo("حفاضات بامبرز 4", "أطفال ورضع", 320m, 270m, 8, "كيس", "6221025000086"),
            new Demo("سرنجة 5 سم", "مستلزمات طبية", 3m, 1.5m, 200, "قطعة", "6221025000093", Pack: "علبة", PackQty: 100, PackPrice: 250),
            new Demo("جهاز قياس ضغط", "أجهزة طبية", 950m, 780m, 3, "قطعة", "6221025000109"),
        },
        BusinessType.Restaurant => new[]
        {
            new Demo("برجر كلاسيك", "ساندويتشات", 120m, 55m, 0, "ساندويتش", Track: false),
            new Demo("تشيز برجر", "ساندويتشات", 140m, 62m, 0, "ساندويتش", Track: false),
            new Demo("شاورما فراخ", "ساندويتشات", 85m, 35m, 0, "ساندويتش", Track: false),
            new Demo("نص فرخة مشوية", "مشويات", 190m, 95m, 0, "طبق", Track: false),
            new Demo("كفتة مشوية", "مشويات", 210m, 110m, 0, "طبق", Track: false),
            new Demo("بيتزا مارجريتا", "بيتزا ومعجنات", 160m, 60m, 0, "قطعة", Track: false),
            new Demo("سلطة سيزر", "مقبلات وسلطات", 75m, 28m, 0, "طبق", Track: false),
            new Demo("بطاطس محمرة", "مقبلات وسلطات", 40m, 12m, 0, "طبق", Track: false),
            new Demo("كنافة بالقشطة", "حلويات", 70m, 30m, 0, "طبق", Track: false),
            new Demo("شاي", "مشروبات ساخنة", 20m, 4m, 0, "كوب", Track: false),
            new Demo("قهوة تركي", "مشروبات ساخنة", 35m, 8m, 0, "كوب", Track: false),
            new Demo("كوكاكولا", "مشروبات باردة", 25m, 12m, 120, "زجاجة"),
            new Demo("مياه معدنية", "مشروبات باردة", 10m, 4m, 200, "زجاجة"),
            new Demo("عصير مانجو", "عصائر", 45m, 15m, 0, "كوب", Track: false),
            new Demo("صوص إضافي", "إضافات", 10m, 3m, 0, "قطعة", Track: false),
        },
        BusinessType.Services => new[]
        {
            new Demo("تصميم لوجو", "تصميم", 1500m, 0, 0, "خدمة", Track: false),
            new Demo("تصميم هوية بصرية", "تصميم", 4500m, 0, 0, "مشروع", Track: false),
            new Demo("تصميم موقع تعريفي", "مواقع وبرمجة", 12000m, 0, 0, "مشروع", Track: false),
            new Demo("استضافة موقع سنوية", "اشتراكات وباقات", 1200m, 0, 0, "سنة", Track: false),
            new Demo("إدارة صفحات سوشيال ميديا", "تسويق وإعلانات", 3000m, 0, 0, "شهر", Track: false),
            new Demo("فيديو إعلاني قصير", "فيديو وتصوير", 2500m, 0, 0, "خدمة", Track: false),
            new Demo("ساعة استشارة", "استشارات", 500m, 0, 0, "ساعة", Track: false),
            new Demo("زيارة صيانة", "صيانة ودعم فني", 350m, 0, 0, "زيارة", Track: false),
        },
        _ => new[]
        {
            new Demo("تيشيرت قطن", "ملابس", 250m, 140m, 40, "قطعة", "2000000000015", Min: 10),
            new Demo("بنطلون جينز", "ملابس", 550m, 320m, 25, "قطعة", "2000000000022"),
            new Demo("كوتشي رياضي", "أحذية وشنط", 900m, 600m, 12, "جوز", "2000000000039"),
            new Demo("شنطة يد", "أحذية وشنط", 650m, 400m, 8, "قطعة", "2000000000046"),
            new Demo("سماعة بلوتوث", "إلكترونيات", 450m, 300m, 15, "قطعة", "2000000000053"),
            new Demo("شاحن سريع 20W", "موبايلات وإكسسواراتها", 280m, 170m, 30, "قطعة", "2000000000060", Min: 10),
            new Demo("جراب موبايل", "موبايلات وإكسسواراتها", 90m, 35m, 4, "قطعة", "2000000000077", Min: 10),
            new Demo("طقم أطباق", "أدوات منزلية", 1200m, 850m, 5, "طقم", "2000000000084"),
            new Demo("كشكول 100 ورقة", "أدوات مكتبية", 35m, 20m, 150, "قطعة", "2000000000091", Pack: "دستة", PackQty: 12, PackPrice: 380),
            new Demo("برفان", "مستحضرات تجميل", 750m, 480m, 10, "قطعة", "2000000000107"),
        },
    };

    /// <summary>يضيف منتجات + مورد + عميل + فواتير تجريبية.</summary>
    public static void Seed()
    {
        // Read once at the start, so every branch below follows the same business type.
        var bt = AppSettings.BusinessType;
        // Categories are read once, before any product is saved, so CatId only matches categories
        // that already exist.
        var cats = InventoryService.GetCategories();
        // Matches on the translated category name. If nothing matches it uses the first category,
        // and if there are no categories at all it returns null.
        int? CatId(string n) => (cats.FirstOrDefault(c => c.Name == L.T(n)) ?? cats.FirstOrDefault())?.Id;

        // The supplier is saved first because every product below stores its Id. It starts with an
        // opening balance of 1500.
        var supplier = SupplierService.Save(new Supplier
        {
            Name = bt == BusinessType.Pharmacy ? L.T("شركة ابن سينا فارما")
                : bt == BusinessType.Restaurant ? L.T("مورد اللحوم والخضار")
                : bt == BusinessType.Supermarket ? L.T("شركة التوزيع المتحدة") : L.T("مورد الجملة"),
            Phone = "01011112222", IsActive = true,
        }, openingBalance: 1500m);

        // Kept in save order. Its Count works as the index of the product being saved.
        var products = new List<Product>();
        foreach (var d in For(bt))
        {
            // Untracked items start with 0 stock. A product that has Expiry set gets the lot
            // LOT-{100+index} and an expiry date of today plus ExpiryDays, even when
            // Features.Expiry is off. In a pharmacy the location cycles through six shelves: index
            // 0 gets A1, index 5 gets A6, and index 6 wraps back to A1.
            var p = InventoryService.SaveProduct(new Product
            {
                Name = L.T(d.Name), CategoryId = CatId(d.Category), SellPrice = d.Price, CostPrice = d.Cost,
                Unit = L.T(d.Unit), Barcode = d.Barcode, Code = d.Code, ScientificName = d.Sci,
                PackUnit = d.Pack == null ? null : L.T(d.Pack), PackQty = d.PackQty, PackPrice = d.PackPrice,
                TrackStock = d.Track, TrackExpiry = d.Expiry && Features.Expiry, IsWeighed = d.Weighed,
                MinQty = d.Min, ShowInPos = true, IsActive = true, SupplierId = supplier.Id,
                Location = bt == BusinessType.Pharmacy ? $"{L.T("رف")} A{(products.Count % 6) + 1}" : null,
            }, d.Track ? d.Qty : 0, d.Cost, d.Expiry ? $"LOT-{100 + products.Count}" : null,
                d.Expiry ? DateTime.Today.AddDays(d.ExpiryDays) : null);
            // Must come after SaveProduct, because the lot number and shelf label above read Count
            // as the current item's index.
            products.Add(p);
        }

        // فاتورة شراء للمخزون المتتبّع
        var stocked = products.Where(p => p.TrackStock).Take(3).ToList();
        // Services has no tracked items, so it gets no purchase invoice. Restaurant has only two
        // tracked items, so its invoice has two lines.
        if (stocked.Count > 0)
        {
            // Buys 10 units of each of the first tracked products at cost price. Lines whose
            // product tracks expiry get batch LOT-NEW and an expiry 18 months ahead.
            SalesService.CreateInvoice(new InvoiceRequest
            {
                Type = InvoiceType.Purchase, SupplierId = supplier.Id, SupplierRef = "INV-7781",
                Lines = stocked.Select(p => new InvoiceLineRequest
                {
                    ProductId = p.Id, Qty = 10, UnitPrice = p.CostPrice,
                    BatchNo = p.TrackExpiry ? "LOT-NEW" : null,
                    ExpiryDate = p.TrackExpiry ? DateTime.Today.AddMonths(18) : null,
                }).ToList(),
            });
        }

        // Used below for the credit sale, sale index 4 and both subscriptions.
        var customer = CustomerService.Save(new Customer { Name = L.T("أحمد محمود"), Phone = "01001234567" });

        // مبيعات تجريبية
        var rnd = new Random(7);
        // The fixed seed 7 makes the product picks and quantities repeat from one run to the next.
        for (int i = 0; i < 6; i++)
        {
            // Sorting on random keys shuffles the products, and Next(1, 4) keeps one to three of
            // them. Weighed items sell 1.25 each, and the rest sell a whole number from 1 to 3.
            var lines = products.OrderBy(_ => rnd.Next()).Take(rnd.Next(1, 4)).Select(p => new InvoiceLineRequest
            {
                ProductId = p.Id, Qty = p.IsWeighed ? 1.25m : rnd.Next(1, 4), UnitPrice = p.SellPrice,
            }).ToList();
            // The total is worked out first, with each product's tax rate, so the payments below
            // can cover the invoice exactly.
            var total = SalesService.Preview(InvoiceType.Sale, lines.Select(l => new Seldazo.Core.Pricing.LineInput
            {
                Qty = l.Qty, UnitPrice = l.UnitPrice,
                TaxRate = InventoryService.TaxRateOf(products.First(p => p.Id == l.ProductId), null),
            }).ToList()).Total;

            // Payment pattern by index: 1 and 4 are paid fully by card, and 0, 3 and 5 fully in
            // cash. Index 2 is paid in cash too, unless credit sales are allowed. In that case it
            // pays half in cash, for example 50.5 of a 101 total, and the rest goes on the
            // customer's account.
            bool credit = i == 2 && AppSettings.AllowCreditSales;
            // In a restaurant, even indexes are dine-in orders with table labels 1, 3 and 5, and
            // odd indexes are takeaway. Other types are always walk-in.
            SalesService.CreateInvoice(new InvoiceRequest
            {
                Type = InvoiceType.Sale, Lines = lines,
                PaidCash = credit ? Math.Round(total / 2, 2) : (i % 3 == 1 ? 0 : total),
                PaidCard = i % 3 == 1 ? total : 0,
                CustomerId = (credit || i == 4) ? customer.Id : null,
                OrderType = bt == BusinessType.Restaurant ? (i % 2 == 0 ? OrderType.DineIn : OrderType.Takeaway) : OrderType.Walkin,
                TableName = bt == BusinessType.Restaurant && i % 2 == 0 ? L.F("ترابيزة {0}", i + 1) : null,
            });
        }

        // أمر مفتوح تجريبي في المطعم
        if (bt == BusinessType.Restaurant)
        {
            // Takes the first table returned, and leaves TableId null if there is none.
            var table = OrderService.GetTables(true).FirstOrDefault();
            // Two of each of the first three products. For the restaurant list the total is 2×120
            // + 2×140 + 2×85 = 690. GoesToKitchen decides which lines the kitchen sees.
            var oLines = products.Take(3).Select(p => new OrderLine
            {
                ProductId = p.Id, Description = p.Name, Unit = p.Unit, Qty = 2, UnitPrice = p.SellPrice,
                Kitchen = InventoryService.GoesToKitchen(p),
            }).ToList();
            // Saved with markKitchen set, so the order is sent to the kitchen.
            OrderService.Save(new OpenOrder { OrderType = OrderType.DineIn, TableId = table?.Id, Guests = 3 },
                oLines, oLines.Sum(l => l.Qty * l.UnitPrice), markKitchen: true);
        }

        // باقات تجريبية لـ«الخدمات»
        if (bt == BusinessType.Services && Modules.Subscriptions)
        {
            // Plans are found by their translated unit, so the product names can change without
            // breaking the lookup.
            var yearPlan = products.FirstOrDefault(p => p.Unit == L.T("سنة"));
            var monthPlan = products.FirstOrDefault(p => p.Unit == L.T("شهر"));
            // The yearly plan starts one year back, is billed now and is paid its full sell price.
            if (yearPlan != null)
                SubscriptionService.Create(customer.Id, yearPlan.Id, null, yearPlan.SellPrice, 12,
                    DateTime.Today.AddYears(-1), null, null, billNow: true, paid: yearPlan.SellPrice);
            // The monthly plan starts 12 days from today, and nothing is billed or paid.
            if (monthPlan != null)
                SubscriptionService.Create(customer.Id, monthPlan.Id, null, monthPlan.SellPrice, 1,
                    DateTime.Today.AddDays(12), null, null);
        }

        // مصروف تجريبي
        var expCat = ExpenseService.GetCategories().FirstOrDefault();
        // Skipped when there are no expense categories. Otherwise it adds one cash expense of 250
        // dated today.
        if (expCat != null)
            ExpenseService.AddExpense(new Expense { CategoryId = expCat.Id, Amount = 250, Date = DateTime.Today,
                Description = L.T("مصروف تجريبي"), Method = PaymentMethod.Cash });
    }
}
