using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Pricing;
using Seldazo.Core.Security;

namespace Seldazo.Core.Services;

// Repairs — the khedma/service department.
//
// The shop's working day is mostly repairs: a phone screen, a laptop
// that won't power on. In a real shop this has its own board because
// it's NOT a sale — work happens over days and the customer decides on
// a quoted number. This gives it a job number, an approval step before
// the work, the spare parts as a priced job-card, and at the end an
// invoice through SalesService.
//
// > Lifecycle: received → diagnosing → approval → parts → repairing
//   → ready → delivered (or returned without repair).
// > Parts are a job-card, not a sale: priced at issue, sold at delivery
//   where the till gets a number.
// > Delivery = invoice through SalesService + warranty window.
// > Returned unrepaired uses the same invoice with the diagnosis fee.
// > Every event carries the UserName of whoever did it.
public static class RepairService
{
    public const string Received = "received";
    public const string Diagnosing = "diagnosing";
    public const string Approval = "approval";
    public const string Parts = "parts";
    public const string Repairing = "repairing";
    public const string Ready = "ready";
    public const string Delivered = "delivered";
    public const string Returned = "returned";

    public static readonly string[] OpenStatuses =
    [
        Received, Diagnosing, Approval, Parts, Repairing, Ready
    ];

    public static readonly string[] AllStatuses =
    [
        Received, Diagnosing, Approval, Parts, Repairing, Ready, Delivered, Returned
    ];

    // Suggested device types — free text is allowed.
    public static readonly string[] DeviceTypes =
    [
        "موبايل", "تابلت", "لابتوب", "كمبيوتر", "شاشة / تليفزيون",
        "طابعة", "ساعة", "سماعة", "جهاز ألعاب", "جهاز منزلي", "أخرى"
    ];

    /// <summary>
    /// Only Delivered and Returned count as closed. Any other string, including an unknown one,
    /// counts as not open.
    /// </summary>
    public static bool IsOpen(string status) => OpenStatuses.Contains(status);

    public static string StatusName(string s) => s switch
    {
        Received => L.T("اتستلم"),
        Diagnosing => L.T("تحت الفحص"),
        Approval => L.T("مستني موافقة العميل"),
        Parts => L.T("مستني قطع غيار"),
        Repairing => L.T("جاري الإصلاح"),
        Ready => L.T("جاهز للتسليم"),
        Delivered => L.T("اتسلّم"),
        Returned => L.T("اترجع من غير إصلاح"),
        _ => s
    };

    public static string DefaultTerms => L.T(
        "الجهاز اللي يفضل في المحل أكتر من 30 يوم بعد إبلاغ العميل إنه جاهز "
        + "المحل مش مسؤول عنه. المحل مش مسؤول عن البيانات اللي على الجهاز — "
        + "خد نسخة منها قبل التسليم. الضمان على العطل اللي اتصلح بس.");

    private static void Require()
    {
        // Every method that changes data checks RepairsManage first. The read methods do not
        // check.
        if (!Session.Can(Perm.RepairsManage))
            throw new InvalidOperationException(L.T("ليس لديك صلاحية هذه العملية"));
    }

    private static string? Clean(string? v, int max)
    {
        // Input is trimmed, blank becomes null, and anything longer is cut to max characters
        // instead of being rejected.
        v = (v ?? "").Trim();
        return v == "" ? null : v.Length <= max ? v : v[..max];
    }

    private static void Log(AppDbContext db, int id, string status, string? note) =>
        db.RepairEvents.Add(new RepairEvent
        {
            RepairId = id, Status = status,
            Note = Clean(note, 300),
            UserName = Session.UserName,
            CreatedAt = DateTime.Now
        });

    public sealed class NewRepair
    {
        public int? CustomerId { get; set; }
        public string CustomerName { get; set; } = "";
        public string CustomerPhone { get; set; } = "";
        public string DeviceType { get; set; } = "";
        public string? Brand { get; set; }
        public string? Model { get; set; }
        // IMEI / serial — drives the repaired-before lookup.
        public string? Serial { get; set; }
        public string Problem { get; set; } = "";
        public string? Accessories { get; set; }
        public string? ConditionNotes { get; set; }
        public decimal Estimate { get; set; }
        // Deposit paid at intake — becomes a Payment on them.
        public decimal Deposit { get; set; }
        public PaymentMethod Method { get; set; } = PaymentMethod.Cash;
        public int? AccountId { get; set; }
        public string? Technician { get; set; }
        public DateTime? DueDate { get; set; }
        public string? Notes { get; set; }
    }

    // ---- Intake ------------------------------------------------------------

    // Takes the device in. The phone is the identity; an unknown number
    // creates the contact. The deposit, if any, is a payment on the account.
    public static RepairOrder Create(NewRepair n)
    {
        Require();
        Customer? c = null;
        // If the id is given but not found, the code falls through to the phone/name path, the
        // same as when no id is given.
        if (n.CustomerId is int cid)
            using (var db = Db.Create())
                c = db.Customers.FirstOrDefault(x => x.Id == cid);

        if (c == null)
        {
            var phone = n.CustomerPhone.Trim();
            if (n.CustomerName.Trim() == "" || phone == "")
                throw new InvalidOperationException(
                    L.T("اكتب اسم العميل ورقم موبايله"));
            // An existing customer with the same phone is reused and the typed name is ignored.
            // Only an unknown phone creates a new contact.
            c = CustomerService.FindByPhone(phone)
                ?? CustomerService.Save(new Customer
                {
                    Name = n.CustomerName.Trim(), Phone = phone
                });
        }

        var device = Clean(n.DeviceType, 60)
            ?? throw new InvalidOperationException(L.T("اختار نوع الجهاز"));
        var problem = Clean(n.Problem, 1000)
            ?? throw new InvalidOperationException(
                L.T("اكتب العطل اللي العميل بيقول عليه"));

        var deposit = PricingEngine.Money(Math.Max(0, n.Deposit));
        RepairOrder order;
        using (var db = Db.Create())
        {
            order = new RepairOrder
            {
                CustomerId = c.Id,
                Number = $"REP-{DateTime.Now:yyyy}-{db.RepairOrders.Count() + 1:D5}",
                DeviceType = device, Brand = Clean(n.Brand, 80),
                Model = Clean(n.Model, 80), Serial = Clean(n.Serial, 80),
                Problem = problem, Accessories = Clean(n.Accessories, 300),
                ConditionNotes = Clean(n.ConditionNotes, 300),
                Estimate = PricingEngine.Money(Math.Max(0, n.Estimate)),
                Deposit = deposit,
                Technician = Clean(n.Technician, 100),
                Status = Received,
                DueDate = n.DueDate?.Date,
                WarrantyDays = Math.Clamp(AppSettings.RepairWarrantyDays, 0, 3650),
                Notes = Clean(n.Notes, 500),
                ReceivedAt = DateTime.Now, UpdatedAt = DateTime.Now,
                UserName = Session.UserName
            };
            db.RepairOrders.Add(order);
            // The first save assigns order.Id. The event logged next needs that Id as its
            // RepairId.
            db.SaveChanges();
            Log(db, order.Id, Received,
                deposit > 0 ? L.F("عربون {0:N2}", deposit) : null);
            AuditService.Add(db, L.T("استلام جهاز للصيانة"),
                $"{order.Number} — {c.Name} — {device} {order.Brand} {order.Model}".Trim());
            db.SaveChanges();
        }

        // The deposit is recorded only after the order is saved, in its own call with its own
        // context. It is stored on the order as well, and Deliver subtracts it from the default
        // receipt.
        if (deposit > 0)
            CustomerService.AddPayment(c.Id, deposit, n.Method,
                L.F("عربون صيانة {0}", order.Number), n.AccountId);
        return order;
    }

    // Header edit. Never while closed.
    public static void Update(RepairOrder input)
    {
        Require();
        using var db = Db.Create();
        var order = db.RepairOrders.First(x => x.Id == input.Id);
        if (!IsOpen(order.Status))
            throw new InvalidOperationException(L.T("أمر الصيانة مقفول"));
        // DeviceType and Problem keep their old values when the input is blank, because they are
        // required. Every other text field is cleared when left blank.
        order.DeviceType = Clean(input.DeviceType, 60) ?? order.DeviceType;
        order.Brand = Clean(input.Brand, 80);
        order.Model = Clean(input.Model, 80);
        order.Serial = Clean(input.Serial, 80);
        order.Problem = Clean(input.Problem, 1000) ?? order.Problem;
        order.Accessories = Clean(input.Accessories, 300);
        order.ConditionNotes = Clean(input.ConditionNotes, 300);
        order.Diagnosis = Clean(input.Diagnosis, 1000);
        order.Estimate = PricingEngine.Money(Math.Max(0, input.Estimate));
        order.Labor = PricingEngine.Money(Math.Max(0, input.Labor));
        order.Technician = Clean(input.Technician, 100);
        order.DueDate = input.DueDate?.Date;
        // Here the warranty comes from the input. At intake it comes from AppSettings. Both are
        // held between 0 and 3650 days.
        order.WarrantyDays = Math.Clamp(input.WarrantyDays, 0, 3650);
        order.Notes = Clean(input.Notes, 500);
        order.UpdatedAt = DateTime.Now;
        db.SaveChanges();
    }

    // Step the lifecycle. Delivered/Returned go through Deliver so the
    // invoice and the warranty stamp are not skipped.
    public static void SetStatus(int id, string status, string? note = null)
    {
        Require();
        // Only open statuses are accepted here. Delivered and Returned are set only by Deliver.
        if (!IsOpen(status))
            throw new ArgumentException(nameof(status));
        using var db = Db.Create();
        var order = db.RepairOrders.First(x => x.Id == id);
        if (!IsOpen(order.Status))
            throw new InvalidOperationException(L.T("أمر الصيانة مقفول"));
        // Setting the same status again with no note does nothing. With a note, it is logged as a
        // fresh event.
        if (order.Status == status && string.IsNullOrWhiteSpace(note)) return;
        order.Status = status;
        // ReadyAt is stamped only the first time the job becomes ready. Going back to an earlier
        // status and returning to ready keeps the original time.
        if (status == Ready) order.ReadyAt ??= DateTime.Now;
        order.UpdatedAt = DateTime.Now;
        Log(db, id, status, note);
        db.SaveChanges();
    }

    // ---- Parts -------------------------------------------------------------

    // Issue a part onto the job. Price defaults to the product's sell price.
    public static void AddPart(int id, int productId, decimal qty, decimal? price = null)
    {
        Require();
        if (qty <= 0)
            throw new InvalidOperationException(L.T("الكمية يجب أن تكون أكبر من صفر"));
        using var db = Db.Create();
        var order = db.RepairOrders.First(x => x.Id == id);
        if (!IsOpen(order.Status))
            throw new InvalidOperationException(L.T("أمر الصيانة مقفول"));
        var p = db.Products.FirstOrDefault(x => x.Id == productId)
            ?? throw new InvalidOperationException(L.T("الصنف غير موجود"));
        // The price is fixed when the part is issued. Later changes to the product's SellPrice do
        // not touch rows already on the job.
        var unitPrice = price ?? p.SellPrice;
        if (unitPrice < 0)
            throw new InvalidOperationException(L.T("السعر غير صحيح"));
        db.RepairParts.Add(new RepairPart
        {
            RepairId = id, ProductId = p.Id,
            Qty = qty, UnitPrice = PricingEngine.Money(unitPrice),
            CreatedAt = DateTime.Now
        });
        order.UpdatedAt = DateTime.Now;
        db.SaveChanges();
    }

    // Strike a part off the job (customer declined / wrong model). Never
    // once delivered — the sold line isn't ours to remove.
    public static void RemovePart(int id, int partId)
    {
        Require();
        using var db = Db.Create();
        if (!IsOpen(db.RepairOrders.First(x => x.Id == id).Status))
            throw new InvalidOperationException(L.T("أمر الصيانة مقفول"));
        // If the part is missing, or belongs to another order, nothing happens and no error is
        // raised.
        var row = db.RepairParts.FirstOrDefault(x => x.Id == partId && x.RepairId == id);
        if (row != null) db.RepairParts.Remove(row);
        db.SaveChanges();
    }

    public static List<RepairPartRow> PartsOf(int id)
    {
        using var db = Db.Create();
        var rows = db.RepairParts.AsNoTracking().Where(x => x.RepairId == id)
            .OrderBy(x => x.Id).ToList();
        var ids = rows.Select(p => p.ProductId).ToList();
        var prods = db.Products.AsNoTracking().Where(p => ids.Contains(p.Id))
            .ToDictionary(p => p.Id);
        // A product that no longer exists shows as "?" with an empty unit.
        return rows.Select(p => new RepairPartRow(
            p,
            prods.TryGetValue(p.ProductId, out var pr) ? pr.Name : "?",
            prods.TryGetValue(p.ProductId, out var pr2) ? pr2.Unit : "")).ToList();
    }

    public static List<RepairEvent> Events(int id)
    {
        using var db = Db.Create();
        return db.RepairEvents.AsNoTracking().Where(x => x.RepairId == id)
            .OrderByDescending(x => x.Id).ToList();
    }

    // What the job totals — parts plus labor.
    public static decimal Total(int id)
    {
        using var db = Db.Create();
        var order = db.RepairOrders.AsNoTracking().First(x => x.Id == id);
        var parts = db.RepairParts.AsNoTracking().Where(x => x.RepairId == id).ToList();
        // Total is parts plus labour at their stored prices, before tax or discount. The invoice
        // total from Preview can differ from it.
        return PricingEngine.Money(parts.Sum(p => p.Qty * p.UnitPrice) + order.Labor);
    }

    // ---- Delivery & return -------------------------------------------------

    // Hand the device over: every issued part becomes a sold line on ONE
    // sale invoice, the labor / diagnosis fee too, paid through ONE
    // payment. The warranty runs from today for the order's warranty days.
    public static Invoice? Deliver(int id, decimal? paid = null,
        PaymentMethod method = PaymentMethod.Cash, int? accountId = null,
        bool returned = false)
    {
        Require();
        RepairOrder order;
        using (var db = Db.Create())
            order = db.RepairOrders.AsNoTracking().First(x => x.Id == id);
        if (!IsOpen(order.Status))
            throw new InvalidOperationException(L.T("الجهاز اتسلّم قبل كده"));

        var device = string.Join(" ", new[]
        {
            order.DeviceType, order.Brand, order.Model
        }.Where(x => !string.IsNullOrWhiteSpace(x)));

        var lines = new List<InvoiceLineRequest>();
        var gross = new List<LineInput>();
        var promo = new List<PromoLine>();
        // A return bills no parts. Only the labour line goes on the invoice, worded as a diagnosis
        // fee.
        if (!returned)
        {
            using (var db = Db.Create())
            {
                foreach (var p in db.RepairParts.AsNoTracking()
                    .Where(x => x.RepairId == id).OrderBy(x => x.Id).ToList())
                {
                    var prod = db.Products.AsNoTracking().Include(x => x.Category)
                        .First(x => x.Id == p.ProductId);
                    lines.Add(new InvoiceLineRequest
                    {
                        Kind = LineKind.Product, ProductId = p.ProductId,
                        Qty = p.Qty, UnitPrice = p.UnitPrice
                    });
                    gross.Add(new LineInput
                    {
                        Qty = p.Qty, UnitPrice = p.UnitPrice,
                        TaxRate = InventoryService.TaxRateOf(prod, prod.Category),
                        Discountable = true
                    });
                    promo.Add(new PromoLine(LineKind.Product, prod.Id, prod.CategoryId));
                }
            }
        }
        if (order.Labor > 0)
        {
            lines.Add(new InvoiceLineRequest
            {
                Kind = LineKind.Custom, Qty = 1, UnitPrice = order.Labor,
                Description = returned
                    ? L.F("رسوم فحص — {0} ({1})", device, order.Number)
                    : L.F("مصنعية صيانة — {0} ({1})", device, order.Number)
            });
            gross.Add(new LineInput
            {
                Qty = 1, UnitPrice = order.Labor,
                TaxRate = AppSettings.EffectiveTaxRate, Discountable = true
            });
            promo.Add(new PromoLine(LineKind.Custom, null, null));
        }

        Invoice? invoice = null;
        // With no parts and no labour there is no invoice. The order is still closed below, with a
        // null InvoiceId and an event that has no note.
        if (lines.Count > 0)
        {
            // Preview runs over the same gross lines that make up the invoice, with the automatic
            // offers, so the default receipt follows the total that CreateInvoice will charge. Each
            // part line takes its product's tax rate, and labour takes the shop-wide effective rate.
            var total = SalesService.Preview(InvoiceType.Sale, gross, 0, promo,
                new PromoRequest(null, 0, order.CustomerId, null)).Total;
            // If the customer already paid the deposit, the receipt is
            // the rest. Defaulting to the full total would double-charge
            // the customer.
            var amt = paid ?? Math.Max(0, total - order.Deposit);
            // An explicit paid amount is held between zero and the invoice total, so overpayment
            // is never booked. Example: total 500 and deposit 200 give a default of 300. Paid 800
            // becomes 500. Whatever is left unpaid is allowed as credit because of AllowCredit.
            var pay = Math.Clamp(PricingEngine.Money(amt), 0m, total);
            var req = new InvoiceRequest
            {
                Type = InvoiceType.Sale,
                CustomerId = order.CustomerId,
                AllowCredit = true,
                ApprovedBy = Session.UserName,
                Notes = L.F("صيانة {0}", order.Number),
                PaidCash = method == PaymentMethod.Cash ? pay : 0,
                PaidCard = method == PaymentMethod.Card ? pay : 0,
                PaidTransfer = method != PaymentMethod.Cash && method != PaymentMethod.Card
                    ? pay : 0,
                AccountCash = method == PaymentMethod.Cash ? accountId : null,
                AccountCard = method == PaymentMethod.Card ? accountId : null,
                AccountTransfer = method != PaymentMethod.Cash && method != PaymentMethod.Card
                    ? accountId : null
            };
            foreach (var l in lines) req.Lines.Add(l);
            invoice = SalesService.CreateInvoice(req);
        }

        // The invoice is created before this step, so a failure after CreateInvoice leaves a sale
        // with the order still open. The order is only closed once the invoice exists.
        using (var db = Db.Create())
        {
            var row = db.RepairOrders.First(x => x.Id == id);
            row.Status = returned ? Returned : Delivered;
            row.InvoiceId = invoice?.Id;
            row.DeliveredAt = DateTime.Now;
            // The warranty runs from today's date, not from ReadyAt. It is null for returns and
            // when WarrantyDays is zero or less.
            row.WarrantyUntil = returned || row.WarrantyDays <= 0
                ? (DateTime?)null
                : DateTime.Today.AddDays(row.WarrantyDays);
            row.UpdatedAt = DateTime.Now;
            Log(db, id, row.Status,
                invoice != null ? L.F("فاتورة {0}", invoice.Number) : null);
            var customerName = db.Customers.AsNoTracking().FirstOrDefault(x => x.Id == row.CustomerId)?.Name ?? "";
            AuditService.Add(db, returned ? L.T("رجوع جهاز من غير إصلاح") : L.T("تسليم جهاز صيانة"),
                $"{row.Number} — {customerName}");
            db.SaveChanges();
        }
        return invoice;
    }

    // ---- Queries -----------------------------------------------------------

    public static RepairRow Get(int id)
    {
        using var db = Db.Create();
        var r = db.RepairOrders.AsNoTracking().First(x => x.Id == id);
        var c = db.Customers.AsNoTracking().FirstOrDefault(x => x.Id == r.CustomerId);
        return new RepairRow(r, c?.Name ?? "", c?.Phone);
    }

    /// <summary>
    /// قائمة الأوامر: المفتوحة فقط أو الكل، بحالة واحدة أو بدونها، وبحث في الرقم والعميل
    /// والهاتف والجهاز والسيريال. الأحدث أولاً.
    /// </summary>
    public static List<RepairRow> List(bool openOnly, string? status, string? search)
    {
        using var db = Db.Create();
        var q = db.RepairOrders.AsNoTracking();
        if (openOnly) q = q.Where(r => OpenStatuses.Contains(r.Status));
        if (!string.IsNullOrEmpty(status)) q = q.Where(r => r.Status == status);
        var orders = q.OrderByDescending(r => r.Id).ToList();
        var ids = orders.Select(r => r.CustomerId).Distinct().ToList();
        var custs = db.Customers.AsNoTracking().Where(c => ids.Contains(c.Id)).ToDictionary(c => c.Id);
        IEnumerable<RepairRow> rows = orders.Select(r => custs.TryGetValue(r.CustomerId, out var c)
            ? new RepairRow(r, c.Name, c.Phone) : new RepairRow(r, "", null));
        if (!string.IsNullOrWhiteSpace(search))
        {
            var t = search.Trim();
            rows = rows.Where(r => r.Order.Number.Contains(t, StringComparison.OrdinalIgnoreCase)
                                   || r.CustomerName.Contains(t, StringComparison.OrdinalIgnoreCase)
                                   || (r.CustomerPhone ?? "").Contains(t)
                                   || r.Device.Contains(t, StringComparison.OrdinalIgnoreCase)
                                   || (r.Order.Serial ?? "").Contains(t, StringComparison.OrdinalIgnoreCase));
        }
        return rows.ToList();
    }

    // One query, counted in SQL — for the dashboard chips.
    public static Dictionary<string, int> Counts()
    {
        using var db = Db.Create();
        // Every known status starts at zero so the dashboard chips always show. A stored status
        // outside AllStatuses still gets its own key.
        var counts = AllStatuses.ToDictionary(s => s, _ => 0);
        foreach (var g in db.RepairOrders.AsNoTracking()
            .GroupBy(r => r.Status).Select(g => new { g.Key, N = g.Count() }).ToList())
            counts[g.Key] = g.N;
        return counts;
    }

    // Serial in front of you — the desk asks 'already fixed this one?'
    // Match by the serial string alone. Empty serial matches never
    // (return empty).
    public static List<RepairOrder> History(string? serial, int exceptId = 0)
    {
        // Blank or whitespace serials return an empty list without touching the database.
        if (string.IsNullOrWhiteSpace(serial)) return [];
        var s = serial.Trim();
        using var db = Db.Create();
        // The match is exact on the trimmed serial. The order being viewed is left out through
        // exceptId, and at most the ten newest orders are returned.
        return db.RepairOrders.AsNoTracking()
            .Where(r => r.Serial == s && r.Id != exceptId)
            .OrderByDescending(r => r.Id).Take(10).ToList();
    }

    // ---- Messages ----------------------------------------------------------

    // Status text for the customer. Includes the shop name so the message
    // is recognizable without a sender ID.
    public static string MessageText(RepairRow r)
    {
        var total = Total(r.Order.Id);
        // The amount due is the pre-tax Total minus the deposit, floored at zero in the ready
        // message.
        var due = total - r.Order.Deposit;
        var body = r.Order.Status switch
        {
            Ready => L.F("أهلاً {0}، جهازك ({1}) جاهز للاستلام ✅ — أمر صيانة {2}. المطلوب: {3:N2} {4}.",
                r.CustomerName, r.Device, r.Order.Number, Math.Max(0, due), AppSettings.Currency),
            Approval => L.F("أهلاً {0}، فحصنا جهازك ({1}) — {2}. التكلفة المتوقعة {3:N2} {4}. نبدأ الإصلاح؟",
                r.CustomerName, r.Device, r.Order.Diagnosis ?? r.Order.Problem,
                Math.Max(r.Order.Estimate, total), AppSettings.Currency),
            _ => L.F("أهلاً {0}، حالة جهازك ({1}) — أمر صيانة {2}: {3}.",
                r.CustomerName, r.Device, r.Order.Number, StatusName(r.Order.Status))
        };
        return body + "\n" + AppSettings.ShopName;
    }
}
