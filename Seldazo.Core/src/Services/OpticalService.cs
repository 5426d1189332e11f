/*
 * Handles eyeglass prescriptions and workshop orders for the optical module. A prescription
 * arrives as typed text. Val parses and range-checks each measurement, and the record is stored
 * against a customer chosen by id or found or created by phone. An order reads a saved
 * prescription and turns the frame and lens price into sale invoice lines. It previews the invoice
 * total to cap the deposit, creates a credit invoice through SalesService, then stores an
 * OpticalOrder linked to it. Status moves forward from new through lab and ready to delivered, and
 * any payment made at delivery is recorded then.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Pricing;
using Seldazo.Core.Security;

namespace Seldazo.Core.Services
{
    /// <summary>مديول محلات النظارات — الروشتة + أمر التصنيع (Rx + Order).
    /// • الروشتة تتحفظ على العميل: العميل الراجع يبقى مقاسه جاهز.
    /// • الأمر بيعمل فاتورة بيع: الفريم والعدسات بنود فيها — فالضرائب والخصومات بتتحسب تلقائياً،
    ///   والباقي بيتعلق مديونية ويتحصّل لما العميل يستلم.
    /// • الشغل ورا تفعيل المديول وصلاحية المستخدم.</summary>
    public static class OpticalService
    {
        /// <summary>
        /// A new dictionary is built with localized labels on every access. The keys are the status
        /// codes stored on OpticalOrder.Status.
        /// </summary>
        public static IReadOnlyDictionary<string, string> Statuses => new Dictionary<string, string>
        {
            ["new"] = L.T("جديد"),
            ["lab"] = L.T("في المعمل"),
            ["ready"] = L.T("جاهز للاستلام"),
            ["delivered"] = L.T("اتسلّم"),
            ["cancelled"] = L.T("ملغي"),
        };

        /// <summary>
        /// The keys are the codes stored in OpticalOrder.LensType. CreateOrder falls back to
        /// "single" for any key not listed here.
        /// </summary>
        public static IReadOnlyDictionary<string, string> LensTypes => new Dictionary<string, string>
        {
            ["single"] = L.T("فردي (Single Vision)"),
            ["bifocal"] = L.T("بايفوكال"),
            ["progressive"] = L.T("ملتي فوكال (Progressive)"),
            ["contact"] = L.T("عدسات لاصقة"),
            ["sun"] = L.T("شمسي"),
        };

        /// <summary>
        /// An unknown code is returned as typed rather than throwing.
        /// </summary>
        public static string StatusName(string s) => Statuses.TryGetValue(s, out var n) ? n : s;

        /// <summary>
        /// Gives the single forward step. Delivered, cancelled and unknown codes give null, so
        /// cancellation is never offered as a next step.
        /// </summary>
        public static string? Next(string s) => s switch
        {
            "new" => "lab", "lab" => "ready", "ready" => "delivered", _ => null,
        };

        /// <summary>
        /// SetStatus compares these ranks so a status can only move forward. Cancelled and unknown
        /// codes get -1 and are handled separately there.
        /// </summary>
        private static int Rank(string s) => s switch
        {
            "new" => 0, "lab" => 1, "ready" => 2, "delivered" => 3, _ => -1,
        };

        /// <summary>
        /// SaveRx, CreateOrder and SetStatus call this before touching the database. The read
        /// methods CustomerRx, GetRx and Orders do not call it.
        /// </summary>
        private static void Guard()
        {
            if (!Modules.Optical) throw new InvalidOperationException(L.T("مديول محلات النظارات مش مفعّل"));
            if (!Session.Can(Perm.OpticalManage)) throw new InvalidOperationException(L.T("ليس لديك صلاحية هذه العملية"));
        }

        /// <summary>قيمة رقمية من حقل نص: فاضي = مفيش قياس (null)، ومش في الرينج أو مش بخطوة = خطأ يقال.</summary>
        public static decimal? Val(string? text, decimal min, decimal max, decimal step, string label)
        {
            // Replacing the comma lets a value typed as "1,25" parse as 1.25 under the invariant
            // culture.
            var t = (text ?? "").Trim().Replace(',', '.');
            if (t == "") return null;
            if (!decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out var v))
                throw new InvalidOperationException(L.F("{0}: رقم غير صحيح", label));
            if (v < min || v > max)
                throw new InvalidOperationException(L.F("{0}: من {1} لـ {2}", label, min, max));
            // The quotient must be a whole number. For example, -1.75 / 0.25 = -7 passes, but 1.30
            // / 0.25 = 5.2 fails. A step of zero or less skips this check.
            if (step > 0 && v / step != decimal.Round(v / step))
                throw new InvalidOperationException(L.F("{0}: لازم يبقى بخطوات {1}", label, step));
            return v;
        }

        /// <summary>الرقم شكله على الروشتة: (+1.25) / (-0.50) / Plano.</summary>
        public static string Fmt(decimal? v, bool sign = true)
        {
            if (v == null) return "—";
            // Zero prints as "Plano" only when signed. With sign false it prints "0.00". For
            // example, 1.25 gives "+1.25" and -0.5 gives "-0.50".
            if (sign && v == 0) return "Plano";
            return (sign && v > 0 ? "+" : "") + v.Value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>مدخل الروشتة — كل القياسات نصوص زي الموظف بيكتبها، والتحقق بيتعمل جوه الخدمة.</summary>
        public sealed class RxInput
        {
            /// <summary>
            /// When CustomerId is set, SaveRx uses it and ignores CustomerName and CustomerPhone.
            /// </summary>
            public int? CustomerId { get; init; }
            public string? CustomerName { get; init; }
            public string? CustomerPhone { get; init; }
            public DateTime? Date { get; init; }
            public string? Doctor { get; init; }
            public string? OdSph { get; init; }
            public string? OdCyl { get; init; }
            public string? OdAxis { get; init; }
            public string? OdAdd { get; init; }
            public string? OsSph { get; init; }
            public string? OsCyl { get; init; }
            public string? OsAxis { get; init; }
            public string? OsAdd { get; init; }
            public string? Pd { get; init; }
            public string? Notes { get; init; }
        }

        /// <summary>
        /// Every field is validated before a database context is opened, so bad input throws
        /// without side effects. SPH is limited to ±30 and CYL to ±10 in 0.25 steps, AXIS to whole
        /// degrees 0–180, ADD to 0–4, and PD to 40–80 in 0.5 steps.
        /// </summary>
        public static OpticalRx SaveRx(RxInput i)
        {
            Guard();
            var rx = new OpticalRx
            {
                OdSph = Val(i.OdSph, -30, 30, 0.25m, "OD SPH"),
                OdCyl = Val(i.OdCyl, -10, 10, 0.25m, "OD CYL"),
                OdAxis = Val(i.OdAxis, 0, 180, 1, "OD AXIS"),
                OdAdd = Val(i.OdAdd, 0, 4, 0.25m, "OD ADD"),
                OsSph = Val(i.OsSph, -30, 30, 0.25m, "OS SPH"),
                OsCyl = Val(i.OsCyl, -10, 10, 0.25m, "OS CYL"),
                OsAxis = Val(i.OsAxis, 0, 180, 1, "OS AXIS"),
                OsAdd = Val(i.OsAdd, 0, 4, 0.25m, "OS ADD"),
                Pd = Val(i.Pd, 40, 80, 0.5m, "PD"),
                Date = (i.Date ?? DateTime.Today).Date,
                Doctor = string.IsNullOrWhiteSpace(i.Doctor) ? null : i.Doctor.Trim(),
                Notes = string.IsNullOrWhiteSpace(i.Notes) ? null : i.Notes.Trim(),
                CreatedAt = DateTime.Now,
                UserName = Session.UserName,
            };
            // أسطوانة من غير محور = مقاس ناقص — الموظف لازم يكتب القياسين مع بعض.
            if (rx.OdCyl is { } odCyl && odCyl != 0 && rx.OdAxis == null) throw new InvalidOperationException(L.F("{0}: اكتب الـ AXIS مع الـ CYL", "OD"));
            if (rx.OsCyl is { } osCyl && osCyl != 0 && rx.OsAxis == null) throw new InvalidOperationException(L.F("{0}: اكتب الـ AXIS مع الـ CYL", "OS"));
            // ADD, AXIS or PD alone is rejected. At least one SPH or CYL value is required.
            if (rx.OdSph == null && rx.OsSph == null && rx.OdCyl == null && rx.OsCyl == null)
                throw new InvalidOperationException(L.T("اكتب مقاس عين واحدة على الأقل"));

            using var db = Db.Create();
            // The transaction wraps both the customer insert and the prescription insert, so a
            // failure before Commit also discards a newly added customer.
            using var tx = db.Database.BeginTransaction();
            Customer cust;
            // First throws if no customer has this id.
            if (i.CustomerId is { } cid)
                cust = db.Customers.First(x => x.Id == cid);
            else
            {
                var phone = (i.CustomerPhone ?? "").Trim();
                if (string.IsNullOrWhiteSpace(i.CustomerName) || phone == "")
                    throw new InvalidOperationException(L.T("اكتب اسم العميل ورقم موبايله"));
                // The phone number is the match key. An existing customer with this phone is
                // reused, and the typed name is then ignored.
                var ex = db.Customers.FirstOrDefault(x => x.Phone == phone);
                cust = ex ?? db.Customers.Add(new Customer { Name = i.CustomerName!.Trim(), Phone = phone, CreatedAt = DateTime.Now }).Entity;
                // Saving here gives a new customer its Id before it is copied onto rx.CustomerId.
                db.SaveChanges();
            }
            rx.CustomerId = cust.Id;
            db.OpticalRxs.Add(rx);
            db.SaveChanges();
            tx.Commit();
            return rx;
        }

        public static List<OpticalRx> CustomerRx(int customerId)
        {
            using var db = Db.Create();
            // Newest date first, with the higher Id winning on the same date, capped at 30 rows.
            return db.OpticalRxs.AsNoTracking().Where(r => r.CustomerId == customerId)
                .OrderByDescending(r => r.Date).ThenByDescending(r => r.Id).Take(30).ToList();
        }

        public static OpticalRx GetRx(int id)
        {
            using var db = Db.Create();
            return db.OpticalRxs.AsNoTracking().First(r => r.Id == id);
        }

        /// <summary>مدخل الأمر — بند الفاتورة بيتبني جوه الخدمة من الفريم + العدسات.</summary>
        public sealed class OrderInput
        {
            public int RxId { get; init; }
            public int? FrameProductId { get; init; }
            /// <summary>سعر الفريم يدوي — لو فاضي بيتاخد سعر بيع الصنف.</summary>
            public decimal? FramePrice { get; init; }
            public string? FrameDesc { get; init; }
            public string LensType { get; init; } = "single";
            public string? LensDesc { get; init; }
            public decimal LensPrice { get; init; }
            public string? LabName { get; init; }
            public DateTime? DueDate { get; init; }
            public string? Notes { get; init; }
            public decimal Paid { get; init; }
            public PaymentMethod Method { get; init; }
        }

        /// <summary>الأمر = فاتورة بيع آجلة بالعربون المدفوع — الضرائب والخصومات بتتحسب تلقائي، والباقي مديونية على العميل.</summary>
        public static OpticalOrder CreateOrder(OrderInput o)
        {
            Guard();
            OpticalRx rx;
            Customer cust;
            Product? frame = null;
            using (var db = Db.Create())
            {
                // This first context is read-only and is closed before the invoice is created.
                // First throws if the prescription or its customer is missing.
                rx = db.OpticalRxs.AsNoTracking().First(r => r.Id == o.RxId);
                cust = db.Customers.AsNoTracking().First(x => x.Id == rx.CustomerId);
                // Category is loaded because the tax rate lookup for the frame line below takes
                // the product together with its category.
                if (o.FrameProductId is { } fid) frame = db.Products.AsNoTracking().Include(p => p.Category).First(p => p.Id == fid);
            }
            var lines = new List<InvoiceLineRequest>();
            if (frame != null)
                lines.Add(new InvoiceLineRequest { ProductId = frame.Id, Qty = 1, UnitPrice = o.FramePrice ?? frame.SellPrice });
            var lensType = LensTypes.ContainsKey(o.LensType) ? o.LensType : "single";
            // A negative lens price is clamped to zero and then passed through Money. A zero
            // result adds no lens line.
            var lens = PricingEngine.Money(Math.Max(0, o.LensPrice));
            // The description reads as lenses, then the type label, then the optional description.
            // Trim removes the trailing space when LensDesc is null.
            if (lens > 0)
                lines.Add(new InvoiceLineRequest
                {
                    Kind = LineKind.Custom, Qty = 1, UnitPrice = lens,
                    Description = L.F("عدسات {0} {1}", LensTypes[lensType], o.LensDesc ?? "").Trim(),
                });
            // An order needs at least a frame line or a priced lens line.
            if (lines.Count == 0) throw new InvalidOperationException(L.T("اختار الإطار أو اكتب سعر العدسات"));

            // العربون محدود بالإجمالي الحقيقي (بعد الضرايب والخصومات والعروض).
            var total = SalesService.Preview(InvoiceType.Sale, lines.Select(l => new LineInput
            {
                Qty = l.Qty, UnitPrice = l.UnitPrice, Discountable = true,
                TaxRate = !AppSettings.TaxEnabled ? 0 : l.ProductId != null ? InventoryService.TaxRateOf(frame!, frame!.Category) : AppSettings.EffectiveTaxRate,
            }).ToList(), 0, lines.Select(l => new PromoLine(l.Kind, l.ProductId, l.ProductId != null ? frame!.CategoryId : null)).ToList(),
                new PromoRequest(null, 0, cust.Id, null)).Total;
            // In the preview, the frame line takes the tax rate of its product and category, the
            // lens line takes the global effective rate, and both take zero when tax is off. The
            // deposit is then clamped between zero and the total. For example, with a total of
            // 1500, Paid 2000 becomes 1500 and Paid -50 becomes 0.
            var deposit = PricingEngine.Money(Math.Max(0, Math.Min(o.Paid, total)));

            string num;
            using (var db = Db.Create())
                num = $"OPT-{DateTime.Now:yyyy}-{db.OpticalOrders.Count() + 1:D5}";

            // AllowCredit lets the invoice be saved with only the deposit paid. The deposit goes
            // to the chosen payment method, and the other two amounts are zero.
            var inv = SalesService.CreateInvoice(new InvoiceRequest
            {
                Type = InvoiceType.Sale, CustomerId = cust.Id, Lines = lines, AllowCredit = true,
                Notes = L.F("نظارة {0}", num),
                PaidCash = o.Method == PaymentMethod.Cash ? deposit : 0,
                PaidCard = o.Method == PaymentMethod.Card ? deposit : 0,
                PaidTransfer = o.Method == PaymentMethod.Transfer ? deposit : 0,
            });

            // The order is stored in a separate context after the invoice exists. Its Total is
            // copied from the invoice's NetTotal, so it reflects the taxes and discounts applied
            // there.
            using var c = Db.Create();
            // The due date defaults to three days from today. The frame description falls back to
            // the product name.
            var ord = new OpticalOrder
            {
                Number = num, CustomerId = cust.Id, RxId = rx.Id,
                FrameProductId = frame?.Id,
                FrameDesc = string.IsNullOrWhiteSpace(o.FrameDesc) ? frame?.Name : o.FrameDesc.Trim(),
                LensType = lensType,
                LensDesc = string.IsNullOrWhiteSpace(o.LensDesc) ? null : o.LensDesc.Trim(),
                LensPrice = lens,
                LabName = string.IsNullOrWhiteSpace(o.LabName) ? null : o.LabName.Trim(),
                Status = "new",
                DueDate = (o.DueDate ?? DateTime.Today.AddDays(3)).Date,
                InvoiceId = inv.Id, Total = inv.NetTotal,
                Deposit = deposit,
                Notes = string.IsNullOrWhiteSpace(o.Notes) ? null : o.Notes.Trim(),
                CreatedAt = DateTime.Now, UserName = Session.UserName,
            };
            c.OpticalOrders.Add(ord);
            // The audit entry goes into the same context, so it is saved with the order by the
            // SaveChanges below.
            AuditService.Add(c, L.T("أمر نظارة"), L.F("{0} — {1}", num, cust.Name));
            c.SaveChanges();
            return ord;
        }

        /// <summary>الطلبات — المفتوحة بس أو الكل، مع بحث بالرقم أو الاسم أو الموبايل؛ الجاهز الأول وبعدين بميعاد التسليم.</summary>
        public static List<OpticalOrderRow> Orders(bool openOnly, string? search = null)
        {
            using var db = Db.Create();
            // The inner join leaves out any order whose customer row is not found.
            var q = db.OpticalOrders.AsNoTracking()
                .Join(db.Customers.AsNoTracking(), o => o.CustomerId, c => c.Id, (o, c) => new { o, c.Name, c.Phone });
            // "Open" means any status other than delivered or cancelled.
            if (openOnly) q = q.Where(x => x.o.Status == "new" || x.o.Status == "lab" || x.o.Status == "ready");
            if (!string.IsNullOrWhiteSpace(search))
            {
                var s = search.Trim();
                // Phone is checked for null because customers may have none. Number and name are
                // matched directly.
                q = q.Where(x => x.o.Number.Contains(s) || x.Name.Contains(s) || (x.Phone != null && x.Phone.Contains(s)));
            }
            // The database returns the 300 newest matching rows. These are then sorted in memory:
            // ready first, then lab, then new, then the rest, and within each group by due date.
            return q.OrderByDescending(x => x.o.Id).Take(300).ToList().Select(x => new OpticalOrderRow(x.o, x.Name, x.Phone))
                .OrderBy(r => r.Order.Status == "ready" ? 0 : r.Order.Status == "lab" ? 1 : r.Order.Status == "new" ? 2 : 3)
                .ThenBy(r => r.Order.DueDate).ToList();
        }

        /// <summary>تقدّم الحالة: زي الورشة — من جديد ← في المعمل ← جاهز ← اتسلّم. الإلغاء مسموح من أي حالة مفتوحة، والمتسلّم والملغي مقفولين.</summary>
        public static void SetStatus(int orderId, string status, decimal paid = 0, PaymentMethod method = PaymentMethod.Cash)
        {
            Guard();
            // An unknown code is rejected before the order is loaded.
            if (!Statuses.ContainsKey(status)) throw new InvalidOperationException("status");
            OpticalOrder cur;
            using (var db = Db.Create()) cur = db.OpticalOrders.AsNoTracking().First(x => x.Id == orderId);
            if (cur.Status is "delivered" or "cancelled") throw new InvalidOperationException(L.T("الأمر اتقفل"));
            // Skipping ahead is allowed. For example, lab (1) to delivered (3) passes, but lab to
            // new, or lab to lab, is rejected. Cancelled bypasses the rank check.
            if (status != "cancelled" && Rank(status) <= Rank(cur.Status)) throw new InvalidOperationException(L.T("الحالة دي اتعدّت"));
            // الباقي بيتدفع لحظة التسليم — بيتسجل تحصيل من العميل زي أي دفعة.
            if (status == "delivered" && paid > 0)
                CustomerService.AddPayment(cur.CustomerId, PricingEngine.Money(paid), method, L.F("باقي نظارة {0}", cur.Number));
            // The payment is recorded through CustomerService before this context loads and
            // updates the order, so the two writes are saved separately.
            using var db2 = Db.Create();
            var o = db2.OpticalOrders.First(x => x.Id == orderId);
            o.Status = status;
            if (status == "delivered")
            {
                // A negative paid amount adds nothing here, and it was also skipped by the payment
                // call above.
                o.Deposit = PricingEngine.Money(o.Deposit + Math.Max(0, paid)); // المدفوع وقت التسليم بيتضاف للمدفوع
                o.DeliveredAt = DateTime.Now;
            }
            AuditService.Add(db2, L.T("أمر نظارة"), L.F("{0} ← {1}", o.Number, StatusName(status)));
            db2.SaveChanges();
        }

        /// <summary>
        /// The remaining balance is appended only when Left is above zero, formatted with two
        /// decimals and the shop currency. The shop name closes the message.
        /// </summary>
        public static string ReadyMessage(OpticalOrderRow r)
            => L.F("أهلاً {0} 👓 نظارتك (أمر {1}) جاهزة للاستلام.", r.Customer, r.Number)
               + (r.Left > 0 ? " " + L.F("الباقي {0:N2} {1}.", r.Left, AppSettings.Currency) : "")
               + " " + AppSettings.ShopName;
    }
}
