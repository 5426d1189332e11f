/*
 * Manages bookings for service providers, from weekly working hours and slot grids through
 * bookings, payment and an optional medical record of patient profiles, visits, vitals and
 * prescriptions. Most methods open their own short-lived context from Db.Create and read with
 * AsNoTracking, so callers pass ids rather than tracked entities. Times are stored as zero-padded
 * "HH:mm" strings and turned into minutes since midnight for every bounds and overlap check. Slots
 * and CheckTime use the same overlap rule, so a slot the grid shows as free is one that Create and
 * Update accept. Create chains into SetStatus and Collect, and SaveVisit chains into SetStatus,
 * each reopening the database after the previous save. Permission checks run before any database
 * work.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Pricing;
using Seldazo.Core.Security;
using Seldazo.Core.Localization;

namespace Seldazo.Core.Services;

/// <summary>
/// الحجز والمواعيد — السلعة الخدمية كلها في مكان واحد.
///
/// مقدم الخدمة كيان عام (دكتور / أخصائي / مصفف / فني / حلة...)،
/// والنشاط يسمّيه في العرض. فيه مجال طبي
/// اختياري (سجل المريض والروشتة) — ده اللي واصف الـ EHR.
/// </summary>
public static class BookingService
{
    /// <summary>
    /// These status strings are stored in Booking.Status. Done, Cancelled and NoShow count as
    /// closed in IsClosed, and Taken treats Cancelled and NoShow as freeing their slot.
    /// </summary>
    public const string Booked    = "booked";
    public const string Confirmed = "confirmed";
    public const string Arrived   = "arrived";
    public const string In        = "in";
    public const string Done      = "done";
    public const string Cancelled = "cancelled";
    public const string NoShow    = "no_show";

    /// <summary>
    /// These kind strings are stored in Booking.Kind. Create infers a kind for any other value, and
    /// Update keeps the old kind instead.
    /// </summary>
    public const string New      = "new";
    public const string Followup = "followup";

    /// <summary>
    /// SetStatus rejects any status missing from this array, so a new status constant must be added
    /// here as well.
    /// </summary>
    public static readonly string[] AllStatuses = [Booked, Confirmed, Arrived, In, Done, Cancelled, NoShow];

    /// <summary>
    /// Medical mode comes from settings alone. MedicalAllowed also needs the user permission, and
    /// it gates the visit counts in Patients and the medical path into SetStatus.
    /// </summary>
    public static bool Medical => AppSettings.BookingMedical;
    public static bool MedicalAllowed => Medical && Session.Can(Perm.BookingsMedical);

    // ---- التسميات حسب النشاط ----

    /// <summary>كلمة بالنشاط الحالي. client/provider/providers.</summary>
    public static string Word(string k) => k switch
    {
        "client"    => Medical ? L.T("المريض") : L.T("العميل"),
        "provider"  => Medical ? L.T("الدكتور") : L.T("مقدم الخدمة"),
        "providers" => Medical ? L.T("الدكاترة") : L.T("مقدمي الخدمة"),
        _           => k,
    };

    /// <summary>
    /// An unknown status string falls through and is shown raw, so an unexpected stored value still
    /// displays instead of throwing.
    /// </summary>
    public static string StatusName(string s) => s switch
    {
        Booked    => L.T("محجوز"),
        Confirmed => L.T("مؤكد"),
        Arrived   => L.T("في الانتظار"),
        In        => Medical ? L.T("جوه الكشف") : L.T("جاري الخدمة"),
        Done      => L.T("خلص"),
        Cancelled => L.T("اتلغى"),
        NoShow    => L.T("ماجاش"),
        _         => s,
    };

    /// <summary>
    /// Any value other than Followup, including null and New, is labelled as a first visit.
    /// </summary>
    public static string KindName(string k)
        => k == Followup ? (Medical ? L.T("إعادة") : L.T("متابعة")) : (Medical ? L.T("كشف") : L.T("موعد"));

    /// <summary>
    /// A closed booking is frozen. Update refuses it, SetStatus refuses it except for NoShow back
    /// to Arrived, and SaveVisit stops changing its status.
    /// </summary>
    public static bool IsClosed(string s) => s is Done or Cancelled or NoShow;

    /// <summary>اسم اليوم بالعربي. day = 0 الأحد … 6 السبت (زي DayOfWeek).</summary>
    public static string DayName(int d) => d switch
    {
        6 => L.T("السبت"),   0 => L.T("الأحد"),    1 => L.T("الاثنين"),
        2 => L.T("الثلاثاء"), 3 => L.T("الأربعاء"), 4 => L.T("الخميس"),
        _ => L.T("الجمعة"),
    };

    /// <summary>
    /// Expects "H:mm" or "HH:mm", for example "09:30" gives 9*60+30 = 570. A value without a colon
    /// or with non-digits throws, so values should already have passed CleanTime.
    /// </summary>
    public static int ToMinutes(string hhmm)
    {
        var p = hhmm.Split(':');
        return int.Parse(p[0], CultureInfo.InvariantCulture) * 60 + int.Parse(p[1], CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// This is the inverse of ToMinutes, with the hour wrapped at 24. So 570 gives "09:30" and 1500
    /// gives "01:00".
    /// </summary>
    public static string HhMm(int min) => $"{min / 60 % 24:00}:{min % 60:00}";

    /// <summary>
    /// Builds a 12-hour label with an Arabic AM/PM suffix. "13:05" gives m = 785 and h = 13, which
    /// shows as "1:05" PM. "00:15" shows as "12:15" AM. A blank value shows a dash instead of
    /// throwing.
    /// </summary>
    public static string TimeLabel(string hhmm)
    {
        if (string.IsNullOrWhiteSpace(hhmm)) return "—";
        var m = ToMinutes(hhmm);  var h = m / 60;
        return $"{(h % 12 == 0 ? 12 : h % 12)}:{m % 60:00} " + (h < 12 ? L.T("ص") : L.T("م"));
    }

    /// <summary>
    /// Blank input returns null, meaning "not set", and callers replace it with a default. Valid
    /// input is zero-padded, so "9:05" becomes "09:05"; the padding makes string ordering of
    /// StartTime match clock order. "24:00" and "9:5" fail the pattern and throw.
    /// </summary>
    public static string? CleanTime(string? v)
    {
        v = (v ?? "").Trim();
        if (v == "") return null;
        var m = Regex.Match(v, @"^([01]?\d|2[0-3]):([0-5]\d)$");
        if (!m.Success) throw new InvalidOperationException(L.T("الساعة غير صحيحة"));
        return $"{int.Parse(m.Groups[1].Value):00}:{m.Groups[2].Value}";
    }

    /// <summary>
    /// Trims, turns an empty result into null and cuts to max characters. Every free-text column
    /// goes through this, so blank input is stored as null rather than "".
    /// </summary>
    private static string? Clean(string? v, int max)
    {
        v = (v ?? "").Trim();
        return v == "" ? null : v.Length <= max ? v : v[..max];
    }

    /// <summary>
    /// Guard used by Create, Update and Collect before they touch the database.
    /// </summary>
    private static void RequireDesk()
    {
        if (!Session.Can(Perm.BookingsManage)) throw new InvalidOperationException(L.T("ليس لديك صلاحية هذه العملية"));
    }

    /// <summary>
    /// Checks the settings switch before the user permission, so a shop without medical mode gets
    /// the specific message rather than the generic permission one.
    /// </summary>
    private static void RequireMedical()
    {
        if (!Medical) throw new InvalidOperationException(L.T("سجل المريض والروشتة للعيادات بس — فعّلها من إعدادات الحجوزات"));
        if (!Session.Can(Perm.BookingsMedical)) throw new InvalidOperationException(L.T("ليس لديك صلاحية هذه العملية"));
    }

    // ===================================================================
    // مقدمو الخدمة
    // ===================================================================

    public static List<BookingProvider> Providers(bool activeOnly = true)
    {
        // Sorted by SortOrder then Name, which is the same order Day uses to group rows by
        // provider.
        using var db = Db.Create();
        var q = db.BookingProviders.AsNoTracking().AsQueryable();
        if (activeOnly) q = q.Where(p => p.IsActive);
        return q.OrderBy(p => p.SortOrder).ThenBy(p => p.Name).ToList();
    }

    /// <summary>
    /// Throws instead of returning null, so Slots, Create, Update and error messages can rely on a
    /// provider being present.
    /// </summary>
    public static BookingProvider Provider(int id)
    {
        using var db = Db.Create();
        return db.BookingProviders.AsNoTracking().FirstOrDefault(p => p.Id == id)
            ?? throw new InvalidOperationException(L.F("{0} غير موجود", Word("provider")));
    }

    /// <summary>أيام الشغل كأرقام DayOfWeek.</summary>
    public static IEnumerable<int> DaysOf(BookingProvider p)
        => p.Days.Split(',', StringSplitOptions.RemoveEmptyEntries)
                 .Select(x => int.TryParse(x, out var d) ? d : -1)
                 .Where(d => d is >= 0 and <= 6);

    /// <summary>
    /// Either the bookings or the settings permission is enough. The input is validated and
    /// normalised onto a new or existing row, and the saved entity is returned.
    /// </summary>
    public static BookingProvider SaveProvider(BookingProvider input)
    {
        if (!Session.Can(Perm.BookingsManage) && !Session.Can(Perm.SettingsManage))
            throw new InvalidOperationException(L.T("ليس لديك صلاحية هذه العملية"));

        // The name is required. The title below is optional and only truncated.
        var name = Clean(input.Name, 100) ?? throw new InvalidOperationException(L.T("اكتب الاسم"));
        // Blank hours default to 10:00 and 18:00. The end must then be strictly after the start,
        // so a span crossing midnight such as 22:00 to 02:00 is rejected.
        var start = CleanTime(input.StartTime) ?? "10:00";
        var end   = CleanTime(input.EndTime) ?? "18:00";
        if (ToMinutes(end) <= ToMinutes(start)) throw new InvalidOperationException(L.T("ساعة النهاية لازم تبقى بعد ساعة البداية"));
        // SlotMinutes 0 means queue mode with no fixed appointments. Any other value, negatives
        // included, must lie between 5 and 240.
        if (input.SlotMinutes != 0 && (input.SlotMinutes < 5 || input.SlotMinutes > 240))
            throw new InvalidOperationException(L.T("مدة الموعد من 5 لـ 240 دقيقة (أو 0 = بالدور)"));

        // Days are stored as a sorted list with duplicates removed. For example "3,1,1,9" is saved
        // as "1,3", because DaysOf drops 9. At least one valid day must remain.
        var days = DaysOf(input).Distinct().OrderBy(d => d).ToList();
        if (days.Count == 0) throw new InvalidOperationException(L.T("اختار أيام الشغل"));

        using var db = Db.Create();
        // An existing provider is loaded tracked, so the assignments below become an update. First
        // throws if that id no longer exists.
        var p = input.Id > 0
            ? db.BookingProviders.First(x => x.Id == input.Id)
            : new BookingProvider { CreatedAt = DateTime.Now };

        p.Name           = name;
        p.Title          = Clean(input.Title, 150);
        // Negative fees are floored to 0 before PricingEngine.Money is applied.
        p.Fee            = PricingEngine.Money(Math.Max(0, input.Fee));
        p.FollowupFee    = PricingEngine.Money(Math.Max(0, input.FollowupFee));
        // FollowupDays 0 turns off follow-up detection in FollowupOf. MaxPerDay 0 means CheckTime
        // applies no daily cap.
        p.FollowupDays   = Math.Clamp(input.FollowupDays, 0, 365);
        p.SlotMinutes    = input.SlotMinutes;
        p.Days           = string.Join(",", days);
        p.StartTime      = start;
        p.EndTime        = end;
        p.MaxPerDay      = Math.Clamp(input.MaxPerDay, 0, 500);
        // A new provider is saved active whatever the input flag says. An existing one takes the
        // flag as given.
        p.IsActive       = input.Id == 0 || input.IsActive;
        p.SortOrder      = input.SortOrder;

        // Only additions write an audit entry; edits are saved without one.
        if (input.Id == 0)
        {
            db.BookingProviders.Add(p);
            AuditService.Add(db, L.T("إضافة دكتور / مقدم خدمة"), name);
        }
        db.SaveChanges();
        return p;
    }

    // ===================================================================
    // المواعيد المتاحة
    // ===================================================================

    public static bool WorksOn(BookingProvider p, DateTime day) => DaysOf(p).Contains((int)day.DayOfWeek);

    /// <summary>
    /// Returns what occupies one provider's day: every booking except cancelled and no-show ones
    /// and except exceptId, so a booking being edited does not collide with itself. Comparing to
    /// day.Date lets callers pass a value with a time of day. Ordering by the padded StartTime
    /// string gives clock order.
    /// </summary>
    private static List<Booking> Taken(AppDbContext db, int providerId, DateTime day, int exceptId = 0)
        => db.Bookings.AsNoTracking()
             .Where(b => b.ProviderId == providerId && b.Day == day.Date
                         && b.Status != Cancelled && b.Status != NoShow && b.Id != exceptId)
             .OrderBy(b => b.StartTime).ToList();

    /// <summary>عدد الحجوزات الفعّالة في اليوم (بعد استثناء حجز معيّن).</summary>
    public static int TakenCount(int providerId, DateTime day, int exceptId = 0)
    {
        // Counts the same set CheckTime measures against MaxPerDay, with the same exclusion of
        // exceptId.
        using var db = Db.Create();
        return Taken(db, providerId, day, exceptId).Count;
    }

    /// <summary>كل مواعيد اليوم: مواعيد المقدم بالمدة، أو الفترة كلها بالدور.</summary>
    public static List<BookingSlot> Slots(int providerId, DateTime day, int exceptId = 0)
    {
        // Queue-mode providers and non-working days give an empty list. So an empty result means
        // "no fixed slots", not "fully booked".
        var p = Provider(providerId);
        var slot = p.SlotMinutes;
        if (slot <= 0 || !WorksOn(p, day)) return [];

        using var db = Db.Create();
        var taken = Taken(db, providerId, day, exceptId);
        // Sets the cut-off for Past in minutes. Today uses the current clock. A past day uses
        // int.MaxValue, so every slot is past, and a future day uses -1, so none is.
        var now = day.Date == DateTime.Today ? (DateTime.Now.Hour * 60 + DateTime.Now.Minute)
                : day.Date < DateTime.Today ? int.MaxValue : -1;
        var res = new List<BookingSlot>();
        // Slots begin at StartTime and step by SlotMinutes, and each must end by EndTime. With
        // 10:00 to 12:00 and 45 minutes this gives 10:00 and 10:45; the next would end at 12:15,
        // so the loop stops.
        for (int m = ToMinutes(p.StartTime); m + slot <= ToMinutes(p.EndTime); m += slot)
        {
            // Checks overlap of half-open ranges [m, m+slot) and [s, s+duration). Queue bookings
            // have Duration 0 and count as one minute, so they still block the slot holding their
            // time. A 30-minute booking at 10:30 against a 45-minute slot at 10:00 gives 600 < 660
            // and 630 < 645, so the slot is taken.
            var free = !taken.Any(b =>
            {
                var s = ToMinutes(b.StartTime);
                return m < s + Math.Max(1, b.Duration) && s < m + slot;
            });
            // Past slots are still returned with the flag set, so the list keeps its full shape.
            res.Add(new BookingSlot(HhMm(m), free, m < now));
        }
        return res;
    }

    /// <summary>أول ميعاد فاضي في الـ 30 يوم الجايين.</summary>
    public static (DateTime Day, string Time)? NextFree(int providerId)
    {
        // Looks at today and the next 29 days, calling Slots once per day. Today's slots before
        // the current time are skipped through Past. Queue-mode providers always get null, because
        // Slots returns nothing for them.
        for (int i = 0; i < 30; i++)
        {
            var d = DateTime.Today.AddDays(i);
            var s = Slots(providerId, d).FirstOrDefault(x => x.Free && !x.Past);
            if (s is not null) return (d, s.Time);
        }
        return null;
    }

    /// <summary>
    /// أحدث كشف للمريض عند نفس المقدم، طالع وجوّا فترة المتابعة
    /// (FollowupDays). بيخلّي الحجز يتصنّف متابعة تلقائي والسعر
    /// يتحسب سعر متابعة. null = مفيش (يبقى كشف جديد).
    /// </summary>
    public static Booking? FollowupOf(int customerId, BookingProvider p, DateTime day)
    {
        // The window is inclusive. With FollowupDays 14, completed first visits from 14 days
        // before the booking day up to that day qualify. Only Done bookings of kind New count, so
        // a follow-up never opens a new window. The latest matching booking by Day is returned.
        if (p.FollowupDays <= 0) return null;
        var from = day.Date.AddDays(-p.FollowupDays);
        using var db = Db.Create();
        return db.Bookings.AsNoTracking()
            .Where(b => b.CustomerId == customerId && b.ProviderId == p.Id
                        && b.Kind == New && b.Status == Done
                        && b.Day >= from && b.Day <= day.Date)
            .OrderByDescending(b => b.Day).FirstOrDefault();
    }

    /// <summary>
    /// يتأكد إن الميعاد ينفع: المقدم شغال اليوم ده، الحد اليومي ماكملش،
    /// والميعاد جوه ساعات الشغل ومش متداخل مع حجز تاني.
    /// بالدور: المدة 0 والساعة بداية الفترة لو مش محددة.
    /// </summary>
    private static (string time, int duration) CheckTime(AppDbContext db, BookingProvider p, DateTime day, string? time, int exceptId = 0)
    {
        // Checks run in this order: working day, daily cap, then for slot mode a time is required,
        // must be in bounds and must not overlap. A full day is reported before any problem with
        // the time.
        if (!WorksOn(p, day))
            throw new InvalidOperationException(L.F("{0} مش شغال يوم {1}", p.Name, DayName((int)day.DayOfWeek)));

        var taken = Taken(db, p.Id, day, exceptId);
        // taken already leaves out exceptId, so an edited booking does not count against the cap.
        // With MaxPerDay 10 and ten other active bookings, the call throws.
        if (p.MaxPerDay > 0 && taken.Count >= p.MaxPerDay)
            throw new InvalidOperationException(L.F("الحجز اكتمل اليوم ده ({0} حجز)", p.MaxPerDay));

        // In queue mode any given time is kept, otherwise the shift start is used, and the
        // duration is 0. No overlap check is done, because queue numbers order these bookings.
        if (p.SlotMinutes <= 0) return (time ?? p.StartTime, 0);
        if (time is null) throw new InvalidOperationException(L.T("اختار الميعاد"));

        var m = ToMinutes(time);
        // The whole slot must fit inside working hours. With a 45-minute slot and an 18:00 end,
        // 17:30 fails because 1050 + 45 > 1080. The time need not lie on the grid Slots produces.
        if (m < ToMinutes(p.StartTime) || m + p.SlotMinutes > ToMinutes(p.EndTime))
            throw new InvalidOperationException(L.F("الميعاد بره ساعات الشغل ({0} — {1})", TimeLabel(p.StartTime), TimeLabel(p.EndTime)));

        // Uses the same overlap rule as Slots.
        if (taken.Any(b =>
            {
                var s = ToMinutes(b.StartTime);
                return m < s + Math.Max(1, b.Duration) && s < m + p.SlotMinutes;
            }))
            throw new InvalidOperationException(L.F("الميعاد {0} محجوز — اختار ميعاد تاني", TimeLabel(time)));

        // Records the provider's current slot length as the booking's duration.
        return (time, p.SlotMinutes);
    }

    // ===================================================================
    // الحجوزات
    // ===================================================================

    public sealed class NewBooking
    {
        /// <summary>
        /// If this id does not resolve to a customer, Create falls back to the name and phone
        /// below.
        /// </summary>
        public int? CustomerId { get; set; }
        /// <summary>لو العميل جديد — بياناته.</summary>
        public string CustomerName { get; set; } = "";
        public string CustomerPhone { get; set; } = "";
        public int ProviderId { get; set; }
        public DateTime Day { get; set; } = DateTime.Today;
        /// <summary>الميعاد — مطلوب لو بالمواعيد.</summary>
        public string? Time { get; set; }
        /// <summary>نوع الزيارة — لو مش محدد، السيستم يشوف هل ده متابعة.</summary>
        public string? Kind { get; set; }
        /// <summary>الأجر — بياخد سعر الخدمة لو مش محدد.</summary>
        public decimal? Fee { get; set; }
        public string? Service { get; set; }
        public string? Notes { get; set; }
        /// <summary>المريض حاضر — الحجز يتسجل وصوله.</summary>
        public bool Arrived { get; set; }
        /// <summary>اتحصّل حاجة أو كل الكشف. 0 = لسه يدفع.</summary>
        public decimal Paid { get; set; }
        /// <summary>
        /// Decides which payment column of the invoice receives Paid. AccountId is passed only to
        /// that same column.
        /// </summary>
        public PaymentMethod Method { get; set; } = PaymentMethod.Cash;
        public int? AccountId { get; set; }
    }

    /// <summary>
    /// حجز موعد كشف.
    /// حجز اليوم (أو أي يوم) — عميل جديد أو قديم، موعد أو دور.
    /// </summary>
    public static Booking Create(NewBooking n)
    {
        // Works in stages. It resolves the customer, provider, day, kind and fee. It then
        // validates the time and computes the numbers in one context and inserts in a second.
        // Finally it optionally marks arrival and collects payment.
        RequireDesk();

        // العميل — قديم بيتختار، جديد بيتسجل من الموبايل. رقم
        // الموبايل هو اللي يربط العميل بين المرات.
        Customer? cust = null;
        // An id that matches no customer falls through silently to the name and phone path.
        if (n.CustomerId is int cid)
            using (var db = Db.Create()) cust = db.Customers.AsNoTracking().FirstOrDefault(x => x.Id == cid);
        if (cust is null)
        {
            // The phone is the matching key. An existing customer with this phone is reused even
            // if the typed name differs, and a new customer is saved only when none matches.
            var phone = n.CustomerPhone.Trim();
            if (n.CustomerName.Trim() == "" || phone == "")
                throw new InvalidOperationException(L.F("اكتب اسم {0} ورقم موبايله", Word("client")));
            cust = CustomerService.FindByPhone(phone)
                ?? CustomerService.Save(new Customer { Name = n.CustomerName.Trim(), Phone = phone });
        }

        if (n.ProviderId <= 0) throw new InvalidOperationException(L.F("اختار {0}", Word("provider")));
        var p = Provider(n.ProviderId);
        // A provider that is switched off cannot take new bookings, though Update does not check
        // this.
        if (!p.IsActive) throw new InvalidOperationException(L.F("{0} موقوف", p.Name));

        // The time of day is dropped. Today is accepted and earlier days throw.
        var day = n.Day.Date;
        if (day < DateTime.Today) throw new InvalidOperationException(L.T("مينفعش تحجز في يوم فات"));

        // النوع وسعر الكشف
        string kind = n.Kind is New or Followup
            ? n.Kind
            : (FollowupOf(cust.Id, p, day) is not null) ? Followup : New;
        // An explicit Fee, including 0, overrides the provider's price. Otherwise the price
        // follows the kind chosen just above.
        var fee = n.Fee ?? (kind == Followup ? p.FollowupFee : p.Fee);
        if (fee < 0) throw new InvalidOperationException(L.T("السعر غير صحيح"));

        (string time, int duration) tm;
        int count;
        int nextNo;
        using (var db = Db.Create())
        {
            // CheckTime receives the cleaned time. In queue mode a blank time becomes the
            // provider's start time.
            tm = CheckTime(db, p, day, CleanTime(n.Time));
            // The booking number is the count of all bookings, across every provider, plus one,
            // with the current year. With 41 existing bookings it becomes BK-yyyy-00042, padded to
            // five digits.
            count = db.Bookings.Count();
            // The queue number is per provider and day: the highest existing QueueNo plus one, or
            // 1 on an empty day. Cancelled rows are counted too, so their numbers are not handed
            // out again.
            nextNo = 1 + (db.Bookings.Where(x => x.ProviderId == p.Id && x.Day == day).Max(x => (int?)x.QueueNo) ?? 0);
        }

        var b = new Booking
        {
            CustomerId = cust.Id,
            ProviderId = p.Id,
            Number     = $"BK-{DateTime.Now:yyyy}-{count + 1:D5}",
            Day        = day,
            StartTime  = tm.time,
            Duration   = tm.duration,
            QueueNo    = nextNo,
            Kind       = kind,
            Service    = Clean(n.Service, 150),
            Fee        = PricingEngine.Money(fee),
            Status     = Booked,
            Notes      = Clean(n.Notes, 500),
            CreatedAt  = DateTime.Now,
            UpdatedAt  = DateTime.Now,
            UserName   = Session.UserName,
        };
        // The new row and its audit entry are saved in the same SaveChanges.
        using (var db = Db.Create())
        {
            db.Bookings.Add(b);
            AuditService.Add(db, L.T("حجز موعد"), $"{b.Number} — {cust.Name} — {p.Name} {day:yyyy-MM-dd} {tm.time}");
            db.SaveChanges();
        }

        // حضور وتحصيل في نفس الخطوة — الاستقبال بيعمله في غالب الحالات
        if (n.Arrived && day == DateTime.Today) SetStatus(b.Id, Arrived);
        if (n.Paid > 0) Collect(b.Id, n.Paid, n.Method, n.AccountId);

        // The booking is reloaded so the returned entity carries the status, InvoiceId and Paid
        // set by the calls above.
        return Get(b.Id).Booking;
    }

    /// <summary>تعديل حجز مفتوح — الميعاد والدكتور والأجر.</summary>
    public static void Update(int id, int providerId, DateTime day, string? time, string kind, decimal fee, string? service, string? notes)
    {
        // Loads a tracked booking; First throws if the id is gone.
        RequireDesk();
        using var db = Db.Create();
        var b = db.Bookings.First(x => x.Id == id);
        if (IsClosed(b.Status)) throw new InvalidOperationException(L.T("الحجز مقفول"));

        var p = Provider(providerId);
        // moved is true when the day or the provider changes. It decides whether the queue number
        // is reassigned and whether an audit entry is written.
        bool moved = day.Date != b.Day.Date || p.Id != b.ProviderId;
        // A blank time keeps the current StartTime. Passing id as exceptId stops the booking from
        // colliding with its own slot or counting against the cap.
        var tm = CheckTime(db, p, day.Date, CleanTime(time) ?? b.StartTime, id);

        if (fee < 0) throw new InvalidOperationException(L.T("السعر غير صحيح"));
        // Once an invoice exists the fee is frozen, but the other fields can still change.
        if (b.InvoiceId is not null && fee != b.Fee)
            throw new InvalidOperationException(L.T("الكشف اتحصّل بالفعل — مينفعش تغيّر السعر (رجّع الفاتورة الأول)"));

        // Moving to another day or provider appends the booking to the end of that queue. Changing
        // only the time keeps its queue number.
        if (moved)
            b.QueueNo = 1 + (db.Bookings.Where(x => x.ProviderId == p.Id && x.Day == day.Date).Max(x => (int?)x.QueueNo) ?? 0);

        // The audit entry is written before the fields are overwritten, because it quotes the old
        // day and time.
        if (moved || tm.time != b.StartTime)
            AuditService.Add(db, L.T("تغيير ميعاد حجز"), $"{b.Number}: {b.Day:yyyy-MM-dd} {b.StartTime} ← {day:yyyy-MM-dd} {tm.time}");

        b.ProviderId = p.Id;
        b.Day        = day.Date;
        b.StartTime  = tm.time;
        b.Duration   = tm.duration;
        // A kind other than New or Followup leaves the stored kind unchanged.
        b.Kind       = kind is New or Followup ? kind : b.Kind;
        b.Fee        = PricingEngine.Money(fee);
        b.Service    = Clean(service, 150);
        b.Notes      = Clean(notes, 500);
        b.UpdatedAt  = DateTime.Now;
        db.SaveChanges();
    }

    public static void SetStatus(int id, string status)
    {
        // الاستقبال بيسجّل الوصول، والدكتور/المعالج بيقفل من جواه —
        // يكفي أي حد ليه شغل في الحجز.
        if (!Session.Can(Perm.BookingsManage) && !MedicalAllowed)
            throw new InvalidOperationException(L.T("ليس لديك صلاحية هذه العملية"));
        // An unknown status throws ArgumentException rather than the InvalidOperationException
        // used for business rules.
        if (!AllStatuses.Contains(status)) throw new ArgumentException(nameof(status));

        using var db = Db.Create();
        var b = db.Bookings.First(x => x.Id == id);
        // Setting the current status again does nothing and touches no timestamps.
        if (b.Status == status) return;
        // The only way out of a closed status is NoShow to Arrived.
        if (IsClosed(b.Status) && !(b.Status == NoShow && status == Arrived))
            throw new InvalidOperationException(L.T("الحجز مقفول"));

        var now = DateTime.Now;
        // ??= sets each timestamp once. Jumping straight to Done fills ArrivedAt, StartedAt and
        // FinishedAt with the same moment, and going back from In to Arrived keeps StartedAt.
        // FinishedAt is non-null only while the status is Done.
        if (status is Arrived or In or Done) b.ArrivedAt ??= now;
        if (status is In or Done)            b.StartedAt ??= now;
        b.FinishedAt = status == Done ? now : null;
        // Cancellations and no-shows are audited with the customer's name, which is empty if the
        // customer row is missing.
        if (status is Cancelled or NoShow)
        {
            var c = db.Customers.AsNoTracking().FirstOrDefault(x => x.Id == b.CustomerId);
            AuditService.Add(db, status == Cancelled ? L.T("إلغاء حجز") : L.T("حجز ماجاش"),
                $"{b.Number} — {c?.Name ?? ""}");
        }
        b.Status    = status;
        b.UpdatedAt = now;
        db.SaveChanges();
    }

    /// <summary>
    /// تحصيل قيمة الحجز — فاتورة بيع بالفعل، الخزنة والأستاذ.
    /// </summary>
    public static Invoice Collect(int id, decimal? paid = null,
        PaymentMethod method = PaymentMethod.Cash, int? accountId = null)
    {
        // Get is used for the display row, because the invoice line needs the provider name and
        // the kind text.
        RequireDesk();
        var row = Get(id);
        var b = row.Booking;
        // A booking gets at most one invoice. Cancelled, no-show and zero-fee bookings cannot be
        // collected, while Done ones can.
        if (b.InvoiceId is not null) throw new InvalidOperationException(L.T("الكشف اتحصّل قبل كده"));
        if (b.Status is Cancelled or NoShow) throw new InvalidOperationException(L.T("الحجز ملغي"));
        if (b.Fee <= 0) throw new InvalidOperationException(L.T("مفيش مبلغ للتحصيل"));

        // Previews a one-line sale at the fee and the effective tax rate to get the invoice total,
        // so the paid amount can be capped at it.
        decimal total = SalesService.Preview(InvoiceType.Sale, [new LineInput
        {
            Qty = 1, UnitPrice = b.Fee, TaxRate = AppSettings.EffectiveTaxRate, Discountable = true,
        }]).Total;
        // A null paid means the full total. Otherwise the amount is rounded and clamped to between
        // 0 and the total. With a total of 228, paying 300 records 228. Paying 50 records 50 and
        // leaves the rest on credit, which AllowCredit permits.
        decimal amount = Math.Clamp(PricingEngine.Money(paid ?? total), 0, total);

        // The whole amount goes into one payment column chosen by method: Cash, Card, or transfer
        // for anything else.
        var inv = SalesService.CreateInvoice(new InvoiceRequest
        {
            Type = InvoiceType.Sale,
            CustomerId = b.CustomerId,
            PaidCash     = method == PaymentMethod.Cash     ? amount : 0,
            PaidCard     = method == PaymentMethod.Card     ? amount : 0,
            PaidTransfer = method != PaymentMethod.Cash && method != PaymentMethod.Card ? amount : 0,
            AccountCash = method == PaymentMethod.Cash ? accountId : null,
            AccountCard = method == PaymentMethod.Card ? accountId : null,
            AccountTransfer = method != PaymentMethod.Cash && method != PaymentMethod.Card ? accountId : null,
            AllowCredit = true,
            ApprovedBy = Session.UserName,
            Notes = L.F("حجز {0}", b.Number),
            Lines =
            {
                new InvoiceLineRequest
                {
                    Kind = LineKind.Custom, Qty = 1, UnitPrice = b.Fee,
                    Description = L.F("{0} — {1} ({2})", b.Service ?? row.KindText, row.ProviderName, b.Number),
                },
            },
        });

        // The booking is updated in a separate context after the invoice exists. Paid stores the
        // clamped amount, not the requested one.
        using var db = Db.Create();
        var bk = db.Bookings.First(x => x.Id == id);
        bk.InvoiceId = inv.Id;
        bk.Paid      = amount;
        bk.UpdatedAt = DateTime.Now;
        db.SaveChanges();
        return inv;
    }

    // ---- عرض ----

    private static List<BookingRow> Rows(AppDbContext db, List<Booking> list)
    {
        // Loads only the customers in the list but every provider, then joins in memory. A missing
        // customer or provider gives an empty name.
        var cids = list.Select(b => b.CustomerId).Distinct().ToList();
        var custs = db.Customers.AsNoTracking().Where(c => cids.Contains(c.Id)).ToDictionary(c => c.Id);
        var provs = db.BookingProviders.AsNoTracking().ToDictionary(p => p.Id);
        return list.Select(b => new BookingRow(b,
            custs.TryGetValue(b.CustomerId, out var c) ? c.Name : "",
            custs.TryGetValue(b.CustomerId, out var c2) ? c2.Phone : null,
            provs.TryGetValue(b.ProviderId, out var p) ? p.Name : "")).ToList();
    }

    /// <summary>
    /// Wraps a single booking in a row; First throws if the id does not exist.
    /// </summary>
    public static BookingRow Get(int id)
    {
        using var db = Db.Create();
        return Rows(db, new() { db.Bookings.AsNoTracking().First(b => b.Id == id) })[0];
    }

    /// <summary>حجوزات يوم، مرتّبة بالدكتور ثم الدور.</summary>
    public static List<BookingRow> Day(DateTime day, int providerId = 0)
    {
        // Rows are sorted in memory by the provider's place in the SortOrder/Name list, then by
        // the StartTime string, then by queue number.
        using var db = Db.Create();
        var q = db.Bookings.AsNoTracking().Where(b => b.Day == day.Date);
        if (providerId > 0) q = q.Where(b => b.ProviderId == providerId);
        var order = db.BookingProviders.AsNoTracking().OrderBy(p => p.SortOrder).ThenBy(p => p.Name).Select(p => p.Id).ToList();
        return Rows(db, q.ToList()).OrderBy(r => order.IndexOf(r.Booking.ProviderId))
                                   .ThenBy(r => r.Booking.StartTime)
                                   .ThenBy(r => r.Booking.QueueNo).ToList();
    }

    /// <summary>كل حجوزات مريض، الأحدث فوق.</summary>
    public static List<BookingRow> OfCustomer(int customerId)
    {
        // Returns the newest 200 bookings, ordered by day and then by start time.
        using var db = Db.Create();
        return Rows(db, db.Bookings.AsNoTracking()
            .Where(b => b.CustomerId == customerId)
            .OrderByDescending(b => b.Day).ThenByDescending(b => b.StartTime).Take(200).ToList());
    }

    /// <summary>رسالة التأكيد — واتساب/موبايل، حد الموبايل العادي 160 حرف.</summary>
    public static string MessageText(BookingRow r)
    {
        // Slot bookings show the day and time, and queue bookings (Duration 0) show the queue
        // number. The fee sentence appears only when the fee is non-zero and no invoice exists.
        // The address line is added only when set, and the shop name always ends the message.
        var b = r.Booking;
        var when = b.Duration > 0
            ? L.F("{0} {1:yyyy/MM/dd} الساعة {2}", DayName((int)b.Day.DayOfWeek), b.Day, TimeLabel(b.StartTime))
            : L.F("{0} {1:yyyy/MM/dd} — دورك رقم {2}", DayName((int)b.Day.DayOfWeek), b.Day, b.QueueNo);
        var msg = L.F("أهلاً {0}، تأكيد حجزك عند {1} يوم {2}. رقم الحجز {3}.",
            r.CustomerName, r.ProviderName, when, b.Number);
        if (b.Fee > 0 && b.InvoiceId is null) msg += " " + L.F("الكشف {0:N2} {1}.", b.Fee, AppSettings.Currency);
        return msg + (string.IsNullOrWhiteSpace(AppSettings.ShopAddress) ? "" : "\n📍 " + AppSettings.ShopAddress)
                   + "\n" + AppSettings.ShopName;
    }

    // ===================================================================
    // المجال الطبي  (واصف الـ EHR — medical)
    // ===================================================================

    /// <summary>المرضى اللي ليهم حجز أو زيارة، أو نتيجة البحث بالاسم/الموبايل — آخر حجز فوق.</summary>
    public static List<PatientRow> Patients(string? search)
    {
        // Collects the ids of customers who appear in bookings or visits. A search matches any
        // customer by name or phone substring, up to 200, whether or not they have history.
        // Without a search, only customers with history are listed.
        using var db = Db.Create();
        var withData = db.Bookings.AsNoTracking().Select(b => b.CustomerId)
                         .Union(db.Visits.AsNoTracking().Select(v => v.CustomerId)).ToHashSet();
        var q = db.Customers.AsNoTracking().AsQueryable();
        var s = (search ?? "").Trim();
        var found = s != "" ? q.Where(c => c.Name.Contains(s) || (c.Phone ?? "").Contains(s)).Take(200).ToList()
                            : q.Where(c => withData.Contains(c.Id)).ToList();
        var ids = found.Select(c => c.Id).ToList();

        // Groups in the database to get each customer's latest booking day and booking count, then
        // builds a dictionary keyed by customer id.
        var last = db.Bookings.AsNoTracking().Where(b => ids.Contains(b.CustomerId))
            .GroupBy(b => b.CustomerId)
            .Select(g => new { Key = g.Key, Last = g.Max(b => b.Day), N = g.Count() })
            .ToList()
            .ToDictionary(x => x.Key);
        // عدد الزيارات بيتحسب بس للي مسموح له بالمجال الطبي.
        Dictionary<int, int> visits = !MedicalAllowed ? [] :
                        db.Visits.AsNoTracking().Where(v => ids.Contains(v.CustomerId))
                          .GroupBy(v => v.CustomerId)
                          .Select(g => new { Key = g.Key, N = g.Count() })
                          .ToList()
                          .ToDictionary(x => x.Key, x => x.N);

        // Sorts by latest booking, newest first. Customers with only visits get MinValue and fall
        // to the end, ties go to the higher customer id, and at most 200 rows are returned.
        return found.Select(c => new PatientRow(c,
                last.TryGetValue(c.Id, out var x) ? x.Last : null,
                last.TryGetValue(c.Id, out var x2) ? x2.N : 0,
                visits.GetValueOrDefault(c.Id)))
            .OrderByDescending(r => r.LastDay ?? DateTime.MinValue)
            .ThenByDescending(r => r.Customer.Id).Take(200).ToList();
    }

    /// <summary>
    /// Returns an unsaved empty profile when none exists, so callers always get an object tied to
    /// the customer.
    /// </summary>
    public static PatientProfile Profile(int customerId)
    {
        RequireMedical();
        using var db = Db.Create();
        return db.PatientProfiles.AsNoTracking().FirstOrDefault(p => p.CustomerId == customerId)
            ?? new PatientProfile { CustomerId = customerId };
    }

    public static void SaveProfile(PatientProfile input)
    {
        RequireMedical();
        // A future birth date is rejected, and the time part is dropped when saving.
        if (input.BirthDate is DateTime b && b.Date > DateTime.Today)
            throw new InvalidOperationException(L.T("تاريخ الميلاد غير صحيح"));

        using var db = Db.Create();
        if (!db.Customers.Any(c => c.Id == input.CustomerId))
            throw new InvalidOperationException(L.F("{0} غير موجود", Word("client")));

        // Works as an upsert: it loads the tracked profile or adds a new one before the fields are
        // copied.
        var p = db.PatientProfiles.FirstOrDefault(x => x.CustomerId == input.CustomerId);
        if (p is null) db.PatientProfiles.Add(p = new PatientProfile { CustomerId = input.CustomerId });

        p.BirthDate    = input.BirthDate?.Date;
        // Only "m" and "f" are kept for gender, and only exact BloodTypes entries for blood type;
        // anything else is stored as null.
        p.Gender       = input.Gender is "m" or "f" ? input.Gender : null;
        p.BloodType    = BloodTypes.Contains(input.BloodType) ? input.BloodType : null;
        p.Allergies    = Clean(input.Allergies, 500);
        p.Chronic      = Clean(input.Chronic, 500);
        p.Medications  = Clean(input.Medications, 500);
        p.Notes        = Clean(input.Notes, 3000);
        p.UpdatedAt    = DateTime.Now;
        db.SaveChanges();
    }

    /// <summary>السن بالسنين، أو بالشهور لو عُمره أقل من سنتين.</summary>
    public static string Age(DateTime? birth, DateTime? at = null)
    {
        // Returns empty for a null birth date or one after the reference date.
        if (birth is not DateTime b) return "";
        var now = (at ?? DateTime.Today).Date;
        if (now < b.Date) return "";
        // Subtracts one year when this year's birthday has not yet arrived. A child one day short
        // of a second birthday is therefore 1, not 2.
        int years = now.Year - b.Year - (now < b.Date.AddYears(now.Year - b.Year) ? 1 : 0);
        if (years >= 2) return L.F("{0} سنة", years);
        // Counts whole months, minus one if the day of the month is not reached yet; for that
        // child this gives 24 - 1 = 23 months. Under one month the result is in days, at least 1.
        int months = (now.Year - b.Year) * 12 + now.Month - b.Month - (now.Day < b.Day ? 1 : 0);
        return months >= 1 ? L.F("{0} شهر", months) : L.F("{0} يوم", Math.Max(1, (now - b.Date).Days));
    }

    /// <summary>الأرقام الحيوية اللي اتسجلت — نص تحت البعض من غير فاضي.</summary>
    public static Dictionary<string, string> VitalsOf(Visit v)
    {
        // Missing or malformed JSON gives an empty dictionary instead of throwing.
        if (string.IsNullOrWhiteSpace(v.Vitals)) return [];
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(v.Vitals) ?? []; }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// Known keys get their translated label, and the default tuple for an unknown key has a null
    /// Name, so the raw key is shown.
    /// </summary>
    public static string VitalsText(Visit v) => string.Join(" · ",
        VitalsOf(v).Select(kv => L.T(VitalKeys.FirstOrDefault(k => k.Key == kv.Key).Name ?? kv.Key) + ": " + kv.Value));

    /// <summary>
    /// Returns the newest 200 visits, with ties ordered by id.
    /// </summary>
    public static List<Visit> Visits(int customerId)
    {
        RequireMedical();
        using var db = Db.Create();
        return db.Visits.AsNoTracking().Where(v => v.CustomerId == customerId)
                 .OrderByDescending(v => v.VisitAt).ThenByDescending(v => v.Id).Take(200).ToList();
    }

    public static Visit GetVisit(int id)
    {
        RequireMedical();
        using var db = Db.Create();
        return db.Visits.AsNoTracking().FirstOrDefault(v => v.Id == id)
            ?? throw new InvalidOperationException(L.T("الزيارة غير موجودة"));
    }

    /// <summary>
    /// Returns the prescription lines in the order they were saved.
    /// </summary>
    public static List<RxItem> RxOf(int visitId)
    {
        RequireMedical();
        using var db = Db.Create();
        return db.RxItems.AsNoTracking().Where(r => r.VisitId == visitId)
                 .OrderBy(r => r.SortOrder).ThenBy(r => r.Id).ToList();
    }

    /// <summary>زيارة مفتوحة للحجز ده (أحدث واحدة).</summary>
    public static Visit? VisitOfBooking(int bookingId)
    {
        // Returns the latest visit by id for this booking, or null if there is none.
        RequireMedical();
        using var db = Db.Create();
        return db.Visits.AsNoTracking().Where(v => v.BookingId == bookingId)
                 .OrderByDescending(v => v.Id).FirstOrDefault();
    }

    /// <summary>حفظ زيارة — الشكوى والأرقام الحيوية والتشخيص والروشتة،
    /// وبيحدّث حالة الحجز المربوط بيها.</summary>
    public static Visit SaveVisit(Visit input, Dictionary<string, string> vitals, IEnumerable<RxItem> rx, bool finish = false)
    {
        // Cleans the prescription and vitals, requires some content, then creates or loads the
        // visit. It saves the clinical fields, replaces the prescription, and finally moves a
        // linked open booking to In, or to Done when finish is true, through SetStatus.
        RequireMedical();

        // Drops blank drug lines, keeps at most 30 and renumbers them from 0 in input order. New
        // RxItem objects are built, so the caller's instances are never attached.
        var items = rx.Where(r => !string.IsNullOrWhiteSpace(r.Drug)).Take(30)
                      .Select((r, i) => new RxItem
                      {
                          SortOrder = i,
                          Drug      = Clean(r.Drug, 150),
                          Dose      = Clean(r.Dose, 100),
                          Frequency = Clean(r.Frequency, 100),
                          Duration  = Clean(r.Duration, 60),
                          Notes     = Clean(r.Notes, 200),
                      }).ToList();

        // Keeps only known vital keys with non-blank values, each trimmed and cut to 20
        // characters.
        var keptVitals = vitals.Where(kv => VitalKeys.Any(k => k.Key == kv.Key) && !string.IsNullOrWhiteSpace(kv.Value))
                        .ToDictionary(kv => kv.Key, kv => kv.Value.Trim().Length > 20 ? kv.Value.Trim()[..20] : kv.Value.Trim());

        // A visit must carry something: a drug, a vital, any text field or a follow-up date.
        if (items.Count == 0 && keptVitals.Count == 0
            && new[] { input.Complaint, input.Examination, input.Diagnosis, input.Tests, input.Advice }.All(string.IsNullOrWhiteSpace)
            && input.FollowupDate is null)
            throw new InvalidOperationException(L.T("اكتب الشكوى أو التشخيص أو الروشتة"));

        using var db = Db.Create();
        Visit v;
        // For an existing visit, its customer, booking and provider stay as first saved; only the
        // clinical fields below change.
        if (input.Id > 0)
        {
            v = db.Visits.First(x => x.Id == input.Id);
        }
        else
        {
            if (!db.Customers.Any(c => c.Id == input.CustomerId))
                throw new InvalidOperationException(L.F("{0} غير موجود", Word("client")));

            // A linked booking must belong to the same customer.
            var b = input.BookingId is int bid ? db.Bookings.AsNoTracking().FirstOrDefault(x => x.Id == bid) : null;
            if (b is not null && b.CustomerId != input.CustomerId)
                throw new InvalidOperationException(L.T("الحجز مش لنفس المريض"));

            // The provider comes from the booking, otherwise from the input, otherwise from the
            // first active provider by SortOrder and Id. It may end up null, and its name is
            // copied onto the visit.
            int? pid = b?.ProviderId ?? input.ProviderId;
            var pr = pid is int pv ? db.BookingProviders.AsNoTracking().FirstOrDefault(p => p.Id == pv) : null;
            pr ??= db.BookingProviders.AsNoTracking().Where(p => p.IsActive).OrderBy(p => p.SortOrder).ThenBy(p => p.Id).FirstOrDefault();

            v = new Visit
            {
                CustomerId = input.CustomerId,
                BookingId  = b?.Id,
                ProviderId = pr?.Id,
                ProviderName = pr?.Name,
                VisitAt    = DateTime.Now,
                CreatedAt  = DateTime.Now,
                UserName   = Session.UserName,
            };
            db.Visits.Add(v);
        }

        v.Complaint    = Clean(input.Complaint, 3000);
        v.Vitals       = keptVitals.Count > 0 ? JsonSerializer.Serialize(keptVitals, new JsonSerializerOptions
                             { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }) : null;
        v.Examination  = Clean(input.Examination, 5000);
        v.Diagnosis    = Clean(input.Diagnosis, 3000);
        v.Tests        = Clean(input.Tests, 2000);
        v.Advice       = Clean(input.Advice, 3000);
        v.FollowupDate = input.FollowupDate?.Date;
        v.UpdatedAt    = DateTime.Now;
        // This first save gives a new visit its Id, which the prescription rows below need.
        db.SaveChanges();

        // الروشتة بترتسم على الزيارة — تعديل الزيارة بيبدّل الروشتة كلها
        db.RxItems.RemoveRange(db.RxItems.Where(r => r.VisitId == v.Id));
        // The replacement lines are added after the old ones are removed, and both are saved by
        // the next SaveChanges.
        foreach (var r in items) { r.VisitId = v.Id; db.RxItems.Add(r); }
        db.SaveChanges();

        // حفظ الزيارة بيدخّل المريض الكشف، وإنهاؤها بيقفل الحجز «تم».
        if (v.BookingId is int bk && !IsClosed(Get(bk).Booking.Status))
            SetStatus(bk, finish ? Done : In);
        return v;
    }

    /// <summary>أسماء الأدوية اللي اتكتبت قبل كده، من الأكتر للأقل.</summary>
    public static List<string> DrugNames()
    {
        // Groups by the exact drug text, so different spellings count separately. The most
        // frequent 800 are returned.
        using var db = Db.Create();
        return db.RxItems.AsNoTracking().GroupBy(r => r.Drug)
            .Select(g => new { g.Key, N = g.Count() })
            .OrderByDescending(x => x.N).Take(800)
            .Select(x => x.Key!).ToList();
    }

    /// <summary>روشتة آخر زيارة ليها روشتة — عشان تتنسخ للزيارة الجديدة.</summary>
    public static List<RxItem> LastRx(int customerId, int exceptVisit = 0)
    {
        // Walks up to 30 of the customer's most recent other visits and returns the first
        // non-empty prescription, or an empty list. exceptVisit leaves out the visit being edited.
        // The returned items are detached and still carry their old Id and VisitId.
        RequireMedical();
        using var db = Db.Create();
        foreach (var id in db.Visits.AsNoTracking().Where(v => v.CustomerId == customerId && v.Id != exceptVisit)
                             .OrderByDescending(v => v.VisitAt).ThenByDescending(v => v.Id).Select(v => v.Id).Take(30).ToList())
        {
            var rx = db.RxItems.AsNoTracking().Where(r => r.VisitId == id).OrderBy(r => r.SortOrder).ToList();
            if (rx.Count > 0) return rx;
        }
        return [];
    }

    // ---- ثوابت ----

    /// <summary>ترتيب أيام الأسبوع في العرض — من السبت، مش الأحد.</summary>
    public static readonly int[] WeekOrder = [6, 0, 1, 2, 3, 4, 5];

    /// <summary>
    /// SaveProfile compares blood types against this list exactly and stores null for anything
    /// else.
    /// </summary>
    public static readonly string[] BloodTypes = ["A+", "A-", "B+", "B-", "AB+", "AB-", "O+", "O-"];

    /// <summary>
    /// Key is what is stored in the Visit.Vitals JSON, and Name is the label VitalsText passes
    /// through L.T. SaveVisit drops any key not in this list.
    /// </summary>
    public static readonly (string Key, string Name)[] VitalKeys =
    [
        ("bp", "الضغط"), ("pulse", "النبض"), ("temp", "الحرارة"), ("weight", "الوزن (كجم)"),
        ("height", "الطول (سم)"), ("sugar", "السكر"), ("spo2", "الأكسجين %"),
    ];
}
