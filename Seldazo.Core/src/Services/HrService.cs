/*
 * Keeps employee records, attendance punches, leaves and open bonus, deduction and advance moves,
 * then turns them into monthly payroll drafts and pays them from an account. Calc prices one
 * employee's month from salary, leaves, optional attendance-based absence, sales commission and
 * the moves not yet tied to a payroll. Build runs Calc for each active employee into a draft, and
 * Pay checks those lines against the current moves before locking the moves and posting one
 * negative account movement. Advances leave an account when they are created, so payroll only
 * subtracts them from net. Punch and the absence setting skip the permission check that the other
 * writes make.
 */
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Pricing;
using Seldazo.Core.Security;

namespace Seldazo.Core.Services;

/// <summary>
/// إدارة الموظفين والموارد البشرية: الموظفين، الحضور/الانصراف، الإجازات،
/// والمرتبات وصرفها من الخزنة. الحافز/الخصم/السلفة بتتسجل كحركات مفتوحة
/// (HrMove) وصرف المرتب بيقفلهم، والحضور ممكن يتحسب منه الغياب.
/// </summary>
public static class HrService
{
    /// <summary>
    /// These are the allowed codes: SaveEmployee falls back to "full" for unknown contract types,
    /// SaveLeave stores "other" for unknown leave kinds, and AddMove rejects unknown move kinds.
    /// </summary>
    public static readonly string[] ContractTypes = { "full", "part", "temp", "daily" };
    public static readonly string[] LeaveKinds = { "annual", "sick", "unpaid", "other" };
    public static readonly string[] MoveKinds = { "bonus", "deduction", "advance" };

    /// <summary>
    /// Unknown codes are shown as the raw code, whereas LeaveKindName maps them to its fallback
    /// label.
    /// </summary>
    public static string ContractName(string k) => k switch
    {
        "full" => Localization.L.T("دوام كامل"),
        "part" => Localization.L.T("دوام جزئي"),
        "temp" => Localization.L.T("مؤقت"),
        "daily" => Localization.L.T("يومية"),
        _ => k,
    };

    public static string LeaveKindName(string k) => k switch
    {
        "annual" => Localization.L.T("اعتيادية"),
        "sick" => Localization.L.T("مرضية"),
        "unpaid" => Localization.L.T("بدون مرتب"),
        _ => Localization.L.T("أخرى"),
    };

    public static string MoveKindName(string k) => k switch
    {
        "bonus" => Localization.L.T("حافز / مكافأة"),
        "deduction" => Localization.L.T("خصم / جزاء"),
        "advance" => Localization.L.T("سلفة"),
        _ => k,
    };

    /// <summary>
    /// احتساب الغياب من سجل الحضور تلقائي (يوم من أيام الدوام من غير بصمة)
    /// بدل الاعتماد على الإجازات المسجلة.
    /// </summary>
    public static bool AbsenceFromAttendance
    {
        // Calc reads this on every call, so a change takes effect at the next Build. It is stored
        // under a fixed settings key and defaults to false.
        get => AppSettings.GetBool("HrAbsenceFromAttendance", false);
        set => AppSettings.Set("HrAbsenceFromAttendance", value.ToString());
    }

    private static void RequireManage()
    {
        if (!Session.Can(Perm.HrManage))
            throw new InvalidOperationException(Localization.L.T("ليس لديك صلاحية هذه العملية"));
    }

    /// <summary>
    /// Trims the value, turns null or blank into null, and cuts it to max characters; for example,
    /// "  abcdef " with max 3 gives "abc".
    /// </summary>
    private static string? Clean(string? v, int max)
    {
        v = (v ?? "").Trim();
        if (v == "") return null;
        return v.Length <= max ? v : v[..max];
    }

    // ---------------------------------------------------------------- الموظفون
    public static List<Employee> Employees(bool activeOnly = true)
    {
        using var db = Db.Create();
        return db.Employees.AsNoTracking()
            .Where(e => !activeOnly || e.IsActive)
            .OrderByDescending(e => e.IsActive).ThenBy(e => e.Name).ToList();
    }

    public static Employee SaveEmployee(Employee input)
    {
        RequireManage();
        var name = Clean(input.Name, 150) ?? throw new InvalidOperationException(Localization.L.T("اكتب اسم الموظف"));

        using var db = Db.Create();
        // A login user can be linked to at most one employee; the employee's own Id is excluded,
        // so re-saving keeps its link.
        if (input.UserId is { } uid && db.Employees.Any(e => e.UserId == uid && e.Id != input.Id))
            throw new InvalidOperationException(Localization.L.T("المستخدم ده مربوط بموظف تاني"));

        // An Id of 0 creates a new employee; any other Id must exist, or First throws.
        var e = input.Id != 0 ? db.Employees.First(x => x.Id == input.Id)
                              : new Employee { CreatedAt = DateTime.Now };
        e.Name = name;
        e.UserId = input.UserId;
        e.Phone = Clean(input.Phone, 40);
        e.NationalId = Clean(input.NationalId, 40);
        e.JobTitle = Clean(input.JobTitle, 100);
        e.HireDate = input.HireDate?.Date;
        e.ContractType = ContractTypes.Contains(input.ContractType) ? input.ContractType : "full";
        e.ContractEnd = input.ContractEnd?.Date;
        // Money values are floored at zero and rounded by the pricing engine. Commission is
        // clamped to 0–100 and work days to 1–31, because Calc divides the basic salary by the
        // work days.
        e.BasicSalary = PricingEngine.Money(Math.Max(0m, input.BasicSalary));
        e.Allowances = PricingEngine.Money(Math.Max(0m, input.Allowances));
        e.Insurance = PricingEngine.Money(Math.Max(0m, input.Insurance));
        e.CommissionPct = Math.Clamp(input.CommissionPct, 0, 100);
        e.WorkDays = Math.Clamp(input.WorkDays, 1, 31);
        e.LeaveBalance = Math.Max(0m, Math.Round(input.LeaveBalance, 1));
        e.Notes = Clean(input.Notes, 500);
        // New employees always start active; edits take the input's flag.
        e.IsActive = input.Id == 0 || input.IsActive;
        if (input.Id == 0) db.Employees.Add(e);

        AuditService.Add(db, input.Id == 0 ? Localization.L.T("إضافة موظف") : Localization.L.T("تعديل موظف"), name);
        db.SaveChanges();
        return e;
    }

    /// <summary>الموظف اللي شغال بالمستخدم الحالي (للبصمة من الشاشة).</summary>
    public static Employee? Me()
    {
        // Returns null when nobody is logged in or when the user has no active employee.
        var u = Session.User;
        if (u == null) return null;
        using var db = Db.Create();
        return db.Employees.AsNoTracking().FirstOrDefault(e => e.UserId == u.Id && e.IsActive);
    }

    // ----------------------------------------------------------------- الحضور
    /// <summary>
    /// بصمة الموظف: أول بصمة في اليوم = حضور، التانية = انصراف.
    /// بترجع true لما تسجل حضور، false لما تسجل انصراف.
    /// </summary>
    public static bool Punch(int employeeId, string source = "pos")
    {
        using var db = Db.Create();
        if (!db.Employees.Any(e => e.Id == employeeId))
            throw new InvalidOperationException(Localization.L.T("الموظف غير موجود"));

        // Only today's records are checked, and the newest one decides. If there is none, or it is
        // already closed, a new record opens, so a day can hold several in/out pairs; an open
        // record gets its check-out now.
        var day = DateTime.Today;
        var last = db.Attendances.Where(a => a.EmployeeId == employeeId && a.Day == day)
            .OrderByDescending(a => a.Id).FirstOrDefault();
        if (last == null || last.CheckOut != null)
        {
            db.Attendances.Add(new Attendance
            {
                EmployeeId = employeeId, Day = day, CheckIn = DateTime.Now, Source = source
            });
            db.SaveChanges();
            return true;
        }
        last.CheckOut = DateTime.Now;
        db.SaveChanges();
        return false;
    }

    public static void SaveAttendance(int employeeId, DateTime day, TimeSpan checkIn, TimeSpan? checkOut, string? notes)
    {
        RequireManage();
        // Equal times are accepted. A missing check-out leaves the record open, and Punch can
        // close it later only on that same day.
        if (checkOut != null && checkOut < checkIn)
            throw new InvalidOperationException(Localization.L.T("ساعة الانصراف قبل الحضور"));
        using var db = Db.Create();
        if (!db.Employees.Any(e => e.Id == employeeId))
            throw new InvalidOperationException(Localization.L.T("الموظف غير موجود"));
        // Always adds a new record rather than editing an existing one for that day, and places
        // both times on the given date.
        db.Attendances.Add(new Attendance
        {
            EmployeeId = employeeId,
            Day = day.Date,
            CheckIn = day.Date + checkIn,
            CheckOut = checkOut == null ? null : day.Date + checkOut,
            Source = "manual",
            Notes = Clean(notes, 200)
        });
        db.SaveChanges();
    }

    public static List<AttendanceRow> AttendanceOf(DateTime from, DateTime to, int? employeeId = null)
    {
        using var db = Db.Create();
        // Names are loaded for all employees, inactive ones included; an id with no employee shows
        // an empty name.
        var names = db.Employees.AsNoTracking().ToDictionary(e => e.Id, e => e.Name);
        var rows = db.Attendances.AsNoTracking()
            .Where(a => a.Day >= from.Date && a.Day <= to.Date
                     && (employeeId == null || a.EmployeeId == employeeId))
            .OrderByDescending(a => a.Day).ThenByDescending(a => a.CheckIn).ToList();
        return rows.Select(a => new AttendanceRow(a, names.GetValueOrDefault(a.EmployeeId, ""))).ToList();
    }

    public static void DeleteAttendance(int id)
    {
        RequireManage();
        using var db = Db.Create();
        var a = db.Attendances.FirstOrDefault(x => x.Id == id);
        // An unknown id is ignored without error.
        if (a != null) { db.Attendances.Remove(a); db.SaveChanges(); }
    }

    // ----------------------------------------------------------------- الإجازات
    public static void SaveLeave(int employeeId, string kind, DateTime from, DateTime to, string? notes)
    {
        RequireManage();
        if (to.Date < from.Date)
            throw new InvalidOperationException(Localization.L.T("التاريخ غير صحيح"));
        // Unknown leave kinds are stored as "other" rather than rejected.
        if (!LeaveKinds.Contains(kind)) kind = "other";

        using var db = Db.Create();
        var emp = db.Employees.First(x => x.Id == employeeId);
        // The day count is inclusive, so a leave that starts and ends on the same date counts 1.
        decimal days = (decimal)(to.Date - from.Date).TotalDays + 1;
        // Only annual leave draws on the balance. The 0.001 tolerance lets a request equal to the
        // balance pass, for example 2 days against a balance of 2.0.
        if (kind == "annual" && days > emp.LeaveBalance + 0.001m)
            throw new InvalidOperationException(
                Localization.L.F("رصيد الإجازات {0:0.#} يوم بس", emp.LeaveBalance));

        db.EmployeeLeaves.Add(new EmployeeLeave
        {
            EmployeeId = employeeId, Kind = kind,
            FromDate = from.Date, ToDate = to.Date, Days = days,
            Notes = Clean(notes, 200), CreatedAt = DateTime.Now
        });
        // The balance is lowered here and raised back by DeleteLeave, so both must keep using the
        // stored Days.
        if (kind == "annual") emp.LeaveBalance -= days;
        AuditService.Add(db, Localization.L.T("إجازة موظف"),
            Localization.L.F("{0} — {1} — {2:0.#} يوم", emp.Name, LeaveKindName(kind), days));
        db.SaveChanges();
    }

    public static void DeleteLeave(int id)
    {
        RequireManage();
        using var db = Db.Create();
        var l = db.EmployeeLeaves.FirstOrDefault(x => x.Id == id);
        if (l == null) return;
        if (l.Kind == "annual")
        {
            var emp = db.Employees.FirstOrDefault(e => e.Id == l.EmployeeId);
            // Gives back the days that SaveLeave took; if the employee no longer exists, the leave
            // is still deleted.
            if (emp != null) emp.LeaveBalance += l.Days;
        }
        db.EmployeeLeaves.Remove(l);
        db.SaveChanges();
    }

    public static List<LeaveRow> Leaves(int? employeeId = null)
    {
        using var db = Db.Create();
        var names = db.Employees.AsNoTracking().ToDictionary(e => e.Id, e => e.Name);
        var rows = db.EmployeeLeaves.AsNoTracking()
            .Where(l => employeeId == null || l.EmployeeId == employeeId)
            .OrderByDescending(l => l.FromDate).Take(500).ToList();
        return rows.Select(l => new LeaveRow(l, names.GetValueOrDefault(l.EmployeeId, ""))).ToList();
    }

    public static HrMove AddMove(int employeeId, string kind, decimal amount, DateTime date, int? accountId = null, string? notes = null)
    {
        RequireManage();
        if (!MoveKinds.Contains(kind)) throw new ArgumentException("kind");
        // The amount is rounded first, so a value that rounds to zero is rejected.
        amount = PricingEngine.Money(amount);
        if (amount <= 0) throw new InvalidOperationException(Localization.L.T("المبلغ يجب أن يكون أكبر من صفر"));

        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();
        var emp = db.Employees.First(x => x.Id == employeeId);

        int? acc = null;
        if (kind == "advance")   // السلفة بتطلع فلوس من الخزنة فورًا
        {
            // When no account is given, Pick resolves one for cash; a null result aborts the
            // advance.
            acc = AccountService.Pick(db, accountId, PaymentMethod.Cash)
                ?? throw new InvalidOperationException(Localization.L.T("اختار الخزنة اللي هتطلع منها السلفة"));
        }

        var m = new HrMove
        {
            EmployeeId = employeeId, Kind = kind, Amount = amount, Date = date.Date,
            AccountId = acc, Notes = Clean(notes, 200), CreatedAt = DateTime.Now,
            UserName = Session.UserName
        };
        db.HrMoves.Add(m);
        // The move is saved first to get m.Id. The account movement records that id under the
        // "advance" key, which lets DeleteMove reverse it.
        db.SaveChanges();

        if (acc != null)
            AccountService.Move(db, acc.Value, -amount, "advance", "advance", m.Id,
                Localization.L.F("سلفة {0}", emp.Name));

        AuditService.Add(db, MoveKindName(kind), Localization.L.F("{0} — {1:N2}", emp.Name, amount));
        db.SaveChanges();
        tx.Commit();
        return m;
    }

    public static void DeleteMove(int id)
    {
        RequireManage();
        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();
        var m = db.HrMoves.FirstOrDefault(x => x.Id == id);
        if (m == null) return;
        // Moves claimed by a paid payroll can no longer be deleted. For an open advance, the
        // account movement is reversed in the same transaction as the removal.
        if (m.PayrollId != null)
            throw new InvalidOperationException(Localization.L.T("الحركة اتقفلت على مرتب اتصرف"));
        if (m.AccountId != null)
            AccountService.Reverse(db, "advance", id, Localization.L.T("إلغاء سلفة"));
        db.HrMoves.Remove(m);
        db.SaveChanges();
        tx.Commit();
    }

    public static List<HrMoveRow> Moves(int? employeeId = null)
    {
        using var db = Db.Create();
        var names = db.Employees.AsNoTracking().ToDictionary(e => e.Id, e => e.Name);
        var rows = db.HrMoves.AsNoTracking()
            .Where(m => employeeId == null || m.EmployeeId == employeeId)
            .OrderByDescending(m => m.Date).ThenByDescending(m => m.Id).Take(500).ToList();
        return rows.Select(m => new HrMoveRow(m, names.GetValueOrDefault(m.EmployeeId, ""))).ToList();
    }

    // ---------------------------------------------------------------- المرتبات
    private static (DateTime start, DateTime end) Month(string period)
    {
        // The period must be "yyyy-MM". The range runs from the first day of that month up to, but
        // not including, the first day of the next month.
        if (!DateTime.TryParseExact(period + "-01", "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var start))
            throw new InvalidOperationException(Localization.L.T("الشهر غير صحيح"));
        return (start, start.AddMonths(1));
    }

    /// <summary>حساب مرتب واحد — بيحسب الغياب والعمولة والحركات المفتوحة للشهر.</summary>
    public static PayrollLine Calc(AppDbContext db, Employee e, string period)
    {
        var (start, end) = Month(period);
        // The daily rate divides the basic salary by the work days; for example, 3000 over 30 days
        // gives 100 per absent day.
        decimal dayRate = e.BasicSalary / Math.Max(1, e.WorkDays);

        // With openOnly false, only moves dated inside the month count. With it true, every open
        // move dated before the month's end counts, so unpaid advances from earlier months carry
        // into this one. Moves already tied to a payroll never count.
        decimal openMovesTotal(string kind, bool openOnly) => db.HrMoves
            .Where(m => m.EmployeeId == e.Id && m.Kind == kind && m.PayrollId == null
                     && (openOnly ? m.Date < end : m.Date >= start && m.Date < end))
            .ToList().Sum(m => m.Amount);

        // الغياب من الإجازات بدون مرتب، مع حساب كل أيام الإجازات في الشهر
        decimal unpaidDays = 0, takenDays = 0;
        foreach (var l in db.EmployeeLeaves.Where(l => l.EmployeeId == e.Id && l.FromDate < end && l.ToDate >= start).ToList())
        {
            // Each leave is clipped to the month; for example, a leave from the 28th of the
            // previous month to the 3rd counts 3 days here.
            var from = l.FromDate < start ? start : l.FromDate;
            var to = l.ToDate >= end ? end.AddDays(-1) : l.ToDate;
            var d = (decimal)(to - from).TotalDays + 1;
            takenDays += d;
            if (l.Kind == "unpaid") unpaidDays += d;
        }

        decimal absence = unpaidDays;
        if (AbsenceFromAttendance)
        {
            // يوم غياب = يوم من أيام الدوام من غير بصمة ومن غير إجازة مدفوعة
            int worked = db.Attendances.Where(a => a.EmployeeId == e.Id && a.Day >= start && a.Day < end)
                .Select(a => a.Day).Distinct().Count();
            // Leave days cover work days without a punch, and unpaid days are added back because
            // takenDays already includes them. For example, 26 work days, 20 days with a punch and
            // 3 leave days, 1 of them unpaid, give 26 − 20 − 3 + 1 = 4. Absence never falls below
            // the unpaid days.
            absence = Math.Max(unpaidDays, e.WorkDays - worked - takenDays + unpaidDays);
        }

        // العمولة: نسبة من صافي قيمة فواتير المبيعات الفعلي للموظف ده في الشهر
        decimal commission = 0;
        if (e.CommissionPct > 0 && e.UserId is int uid)
        {
            // Only active sale and sale-return invoices created by the employee's linked user
            // within the month count. Returns count negative and tax is excluded: 10,000 in sales
            // and 1,000 in returns at 2% gives 180, and a negative result becomes zero.
            var sales = db.Invoices.Where(i => i.UserId == uid && i.Status == InvoiceStatus.Active
                    && (i.Type == InvoiceType.Sale || i.Type == InvoiceType.SaleReturn)
                    && i.CreatedAt >= start && i.CreatedAt < end)
                .ToList().Sum(i => (i.Type == InvoiceType.Sale ? 1 : -1) * (i.NetTotal - i.TaxTotal));
            commission = Math.Max(0, PricingEngine.Money(sales * e.CommissionPct / 100m));
        }

        var line = new PayrollLine
        {
            EmployeeId = e.Id,
            Basic = PricingEngine.Money(e.BasicSalary),
            Allowances = PricingEngine.Money(e.Allowances),
            Bonus = PricingEngine.Money(openMovesTotal("bonus", false)),
            Commission = commission,
            Deductions = PricingEngine.Money(openMovesTotal("deduction", false)),
            Absence = PricingEngine.Money(absence * dayRate),
            DaysAbsent = absence,
            Advances = PricingEngine.Money(openMovesTotal("advance", true)),
            Insurance = PricingEngine.Money(e.Insurance),
        };
        // Net may be negative; Build adds it as it is, while Pay floors each line at zero before
        // paying.
        line.Net = PricingEngine.Money(
            line.Basic + line.Allowances + line.Bonus + line.Commission
            - line.Deductions - line.Absence - line.Advances - line.Insurance);
        return line;
    }

    /// <summary>فتح (أو إعادة حساب) مسير الشهر للموظفين النشطين.</summary>
    public static Payroll Build(string period)
    {
        RequireManage();
        // Only the month's end is needed here, to skip employees hired on or after it.
        var (_, end) = Month(period);
        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();

        var p = db.Payrolls.FirstOrDefault(x => x.Period == period);
        // A paid payroll cannot be rebuilt; an existing draft is reused and its old lines are
        // replaced.
        if (p?.Status == "paid")
            throw new InvalidOperationException(Localization.L.T("مرتبات الشهر ده اتصرفت بالفعل"));
        if (p == null)
        {
            p = new Payroll { Period = period, Status = "draft", CreatedAt = DateTime.Now,
                UserName = Session.UserName };
            db.Payrolls.Add(p);
            // Saving here gives p.Id a value before the new lines reference it.
            db.SaveChanges();
        }
        else
        {
            db.PayrollLines.RemoveRange(db.PayrollLines.Where(l => l.PayrollId == p.Id));
        }

        decimal total = 0;
        // Inactive employees get no line, even if they worked part of the month.
        foreach (var emp in db.Employees.Where(e => e.IsActive).ToList())
        {
            if (emp.HireDate is DateTime hired && hired >= end) continue;   // ما لحقش الشهر
            var line = Calc(db, emp, period);
            line.PayrollId = p.Id;
            db.PayrollLines.Add(line);
            total += line.Net;
        }
        p.Total = PricingEngine.Money(total);
        db.SaveChanges();
        tx.Commit();
        return p;
    }

    public static Payroll? GetPayroll(string period)
    {
        using var db = Db.Create();
        return db.Payrolls.AsNoTracking().FirstOrDefault(p => p.Period == period);
    }

    public static List<Payroll> Payrolls()
    {
        using var db = Db.Create();
        // Returns the 60 highest periods, sorted as text, which matches month order for the
        // "yyyy-MM" periods that Build accepts.
        return db.Payrolls.AsNoTracking().OrderByDescending(p => p.Period).Take(60).ToList();
    }

    public static List<PayrollLineRow> Lines(int payrollId)
    {
        using var db = Db.Create();
        // Lines whose employee no longer exists show an empty name and a null job title; sorting
        // by name happens after loading.
        var emps = db.Employees.AsNoTracking().ToDictionary(e => e.Id);
        return db.PayrollLines.AsNoTracking().Where(l => l.PayrollId == payrollId)
            .ToList().Select(l => new PayrollLineRow(
                l,
                emps.TryGetValue(l.EmployeeId, out var e) ? e.Name : "",
                emps.TryGetValue(l.EmployeeId, out var e2) ? e2.JobTitle : null))
            .OrderBy(r => r.EmployeeName).ToList();
    }

    /// <summary>صرف المرتبات: طلع الصافي كله من الخزنة وقفل الحركات المفتوحة.</summary>
    public static void Pay(int payrollId, int? accountId)
    {
        RequireManage();
        using var db = Db.Create();
        using var tx = db.Database.BeginTransaction();
        var p = db.Payrolls.First(x => x.Id == payrollId);
        if (p.Status == "paid") throw new InvalidOperationException(Localization.L.T("مرتبات الشهر ده اتصرفت بالفعل"));
        var lines = db.PayrollLines.Where(l => l.PayrollId == p.Id).ToList();
        // An empty draft cannot be paid.
        if (lines.Count == 0) throw new InvalidOperationException(Localization.L.T("المسير فاضي"));

        int acc = AccountService.Pick(db, accountId, PaymentMethod.Cash)
            ?? throw new InvalidOperationException(Localization.L.T("اختار الخزنة أو الحساب اللي هيتصرف منه"));

        var (start, end) = Month(p.Period);
        // Only employees who have a line are considered, so moves of employees added after Build
        // stay open.
        var ids = lines.Select(l => l.EmployeeId).ToList();
        // Moves are closed with the same date windows Calc used for the lines being paid. If the
        // moves no longer match the lines' totals, the draft must be rebuilt before paying.
        var moves = db.HrMoves.Where(m => ids.Contains(m.EmployeeId) && m.PayrollId == null
                 && (m.Kind == "advance" ? m.Date < end : m.Date >= start && m.Date < end)).ToList();
        foreach (var l in lines)
        {
            var mine = moves.Where(m => m.EmployeeId == l.EmployeeId).ToList();
            decimal sum(string k) => PricingEngine.Money(mine.Where(m => m.Kind == k).Sum(m => m.Amount));
            if (sum("bonus") != l.Bonus || sum("deduction") != l.Deductions || sum("advance") != l.Advances)
                throw new InvalidOperationException(Localization.L.T("الحركات اتغيرت بعد حساب المسير، أعد حساب المسير قبل الصرف"));
        }
        // Tying the moves to this payroll closes them, so later Calc calls skip them and
        // DeleteMove refuses them.
        foreach (var m in moves)
            m.PayrollId = p.Id;

        // A negative net contributes zero, and Total is overwritten with the amount actually paid;
        // for example, nets of 2000 and −150 pay 2000.
        decimal total = PricingEngine.Money(lines.Sum(l => Math.Max(0, l.Net)));
        var when = DateTime.Now;
        // One movement covers the whole payroll, keyed "payroll" with p.Id and stamped with the
        // same time as PaidAt.
        AccountService.Move(db, acc, -total, "salary", "payroll", p.Id,
            Localization.L.F("مرتبات {0}", p.Period), when);
        p.Status = "paid";
        p.Total = total;
        p.AccountId = acc;
        p.PaidAt = when;
        AuditService.Add(db, Localization.L.T("صرف مرتبات"),
            Localization.L.F("{0} — {1} موظف — {2:N2}", p.Period, lines.Count, total));
        db.SaveChanges();
        tx.Commit();
    }
}
