/*
 * Backs the HR screen, tying an employee edit form, attendance, leaves,
 * advances/bonuses/deductions and monthly payroll to HrService. The constructor picks the first
 * option in each selector and then loads all five lists. Each command checks its input and calls
 * HrService inside Guard.Run. It reloads only the lists that call touches, and only when Guard.Run
 * returns true. Selecting an employee copies its fields into editable string properties, which
 * SaveEmployee parses back. Changing Period reloads the payroll, and changing Payroll refreshes
 * its status text and pay button.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Seldazo.App.Infrastructure;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Security;
using Seldazo.Core.Services;

namespace Seldazo.App.ViewModels;

/// <summary>الموارد البشرية — الموظفين وعقودهم، الحضور/الغياب، الإجازات، السلف والمكافآت، والمرتبات المقسومة بالشهر.</summary>
public partial class HrViewModel : ObservableObject
{
    /// <summary>
    /// Evaluated on every read with no change notification, so bindings see the permission as it
    /// was when they last evaluated.
    /// </summary>
    public bool CanManage => Session.Can(Perm.HrManage);

    // ---------------- الموظفين ----------------
    public ObservableCollection<Employee> Employees { get; } = [];
    /// <summary>
    /// Builds a new list on each read from the current Employees, so LoadEmployees raises its
    /// change notification by hand after refilling.
    /// </summary>
    public List<Employee> ActiveEmployees => [.. Employees.Where(e => e.IsActive)];

    [ObservableProperty] private Employee? _selected;
    [ObservableProperty] private string _name = "", _phone = "", _nationalId = "", _jobTitle = "";
    [ObservableProperty] private DateTime? _hireDate;
    [ObservableProperty] private Option<string>? _contract;
    [ObservableProperty] private DateTime? _contractEnd;
    /// <summary>
    /// Money and count fields are kept as text so the form can show blanks. The defaults 26 and 21
    /// stay until a selection change overwrites them with the entity's values.
    /// </summary>
    [ObservableProperty] private string _basic = "", _allowances = "", _insurance = "", _commission = "", _workDays = "26", _leaveBalance = "21";
    [ObservableProperty] private Option<int?>? _user;
    [ObservableProperty] private bool _isActive = true;
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private string _summary = "";

    public List<Option<string>> ContractTypes { get; } = [.. HrService.ContractTypes.Select(k => new Option<string>(k, HrService.ContractName(k)))];
    /// <summary>
    /// The first entry has a null value and means no linked user. The constructor and
    /// OnSelectedChanged fall back to it.
    /// </summary>
    public List<Option<int?>> Users { get; } = [new(null, L.T("— من غير —")), .. AuthService.GetUsers().Where(u => u.IsActive).Select(u => new Option<int?>(u.Id, u.FullName))];
    public bool HasSelected => Selected != null;

    // ---------------- الحضور والغياب ----------------
    public ObservableCollection<AttendanceRow> AttendanceRows { get; } = [];
    [ObservableProperty] private Employee? _attEmployee;
    /// <summary>
    /// The attendance range defaults to the last seven days including today (Today-6 through
    /// Today).
    /// </summary>
    [ObservableProperty] private DateTime _attFrom = DateTime.Today.AddDays(-6), _attTo = DateTime.Today, _attDay = DateTime.Today;
    [ObservableProperty] private string _attIn = "09:00", _attOut = "17:00", _attNotes = "";
    [ObservableProperty] private AttendanceRow? _selectedAttendance;

    // ---------------- الإجازات ----------------
    public ObservableCollection<LeaveRow> LeaveRows { get; } = [];
    [ObservableProperty] private Employee? _leaveEmployee;
    [ObservableProperty] private Option<string>? _leaveKind;
    [ObservableProperty] private DateTime _leaveFrom = DateTime.Today, _leaveTo = DateTime.Today;
    [ObservableProperty] private string _leaveNotes = "";
    public List<Option<string>> LeaveKinds { get; } = [.. HrService.LeaveKinds.Select(k => new Option<string>(k, HrService.LeaveKindName(k)))];

    // ---------------- السلف والمكافآت والخصومات ----------------
    public ObservableCollection<HrMoveRow> MoveRows { get; } = [];
    [ObservableProperty] private Employee? _moveEmployee;
    [ObservableProperty] private Option<string>? _moveKind;
    [ObservableProperty] private string _moveAmount = "";
    [ObservableProperty] private DateTime _moveDate = DateTime.Today;
    [ObservableProperty] private Option<int?>? _moveAccount;
    [ObservableProperty] private string _moveNotes = "";
    public List<Option<string>> MoveKinds { get; } = [.. HrService.MoveKinds.Select(k => new Option<string>(k, HrService.MoveKindName(k)))];
    /// <summary>
    /// Recomputed from the selected kind's key. OnMoveKindChanged raises its notification.
    /// </summary>
    public bool IsAdvance => MoveKind?.Value == "advance";

    // ---------------- المرتبات ----------------
    public List<Option<int?>> AccountChoices { get; } = Options.AccountChoices();
    public ObservableCollection<PayrollLineRow> PayrollRows { get; } = [];
    /// <summary>
    /// Holds a year-month key. LoadPayroll checks its shape before querying.
    /// </summary>
    [ObservableProperty] private string _period = DateTime.Today.ToString("yyyy-MM");
    [ObservableProperty] private Payroll? _payroll;
    [ObservableProperty] private Option<int?>? _payAccount;
    /// <summary>سياسة الحضور — بتتحفظ في الإعدادات.</summary>
    [ObservableProperty] private bool _absenceFromAttendance = HrService.AbsenceFromAttendance;
    /// <summary>
    /// There are three states: no payroll for the period, paid (shows PaidAt and Total), or draft
    /// (shows Total).
    /// </summary>
    public string PayrollStatus => Payroll == null
        ? L.T("لسه متعملش مسير للشهر ده — اضغط «حساب المسير»")
        : Payroll.Status == "paid"
            ? L.F("اتصرف {0:yyyy/MM/dd HH:mm} — الإجمالي {1:N2} {2}", Payroll.PaidAt!, Payroll.Total, AppSettings.Currency)
            : L.F("مسودة — الإجمالي {0:N2} {1} (اتحسب من جديد قبل الصرف لو فيه تعديل)", Payroll.Total, AppSettings.Currency);
    /// <summary>
    /// True only for a draft payroll when the user has HR manage permission.
    /// </summary>
    public bool CanPay => Payroll is { Status: "draft" } && CanManage;

    public HrViewModel()
    {
        Contract = ContractTypes[0];
        LeaveKind = LeaveKinds[0];
        MoveKind = MoveKinds[0];
        User = Users[0];
        MoveAccount = PayAccount = AccountChoices[0];
        // Period and the selector defaults are already set before these loads run, so LoadPayroll
        // queries the initial month.
        LoadEmployees();
        LoadAttendance();
        LoadLeaves();
        LoadMoves();
        LoadPayroll();
    }

    /// <summary>keep=الموظف اللي لازم يفضل محدد بعد إعادة التحميل (لو لسه موجود).</summary>
    private void LoadEmployees(int? keep = null)
    {
        // An explicit keep wins over the current selection. After reloading, the list holds new
        // instances, so the selection is looked up again by Id.
        var keepId = keep ?? Selected?.Id;
        Employees.Clear();
        foreach (var m in HrService.Employees(false)) Employees.Add(m);
        OnPropertyChanged(nameof(ActiveEmployees));
        // If the kept employee no longer exists, Selected becomes null, which clears the form
        // through OnSelectedChanged.
        Selected = keepId is {} kid ? Employees.FirstOrDefault(e => e.Id == kid) : null;
        var active = Employees.Where(e => e.IsActive).ToList();
        // Counts and sums only active employees, e.g. two active employees with basic+allowances
        // of 3000 and 2000 give 2 and 5000.
        Summary = L.F("{0} موظف شغال — إجمالي المرتبات الأساسية والبدلات {1:N2} {2}", active.Count,
            active.Sum(e => e.BasicSalary + e.Allowances), AppSettings.Currency);
    }

    [RelayCommand]
    private void NewEmployee() => Selected = null;

    [RelayCommand]
    private void SaveEmployee()
    {
        Employee? saved = null;
        // Id is 0 when nothing is selected, and the contract falls back to "full". WorkDays is
        // truncated by the int cast, so "26.7" becomes 26.
        if (!Guard.Run(() => saved = HrService.SaveEmployee(new Employee
        {
            Id = Selected?.Id ?? 0, Name = Name, Phone = Phone, NationalId = NationalId, JobTitle = JobTitle,
            HireDate = HireDate, ContractType = Contract?.Value ?? "full", ContractEnd = ContractEnd,
            BasicSalary = Num.Parse(Basic), Allowances = Num.Parse(Allowances), Insurance = Num.Parse(Insurance),
            CommissionPct = Num.Parse(Commission), WorkDays = (int)Num.Parse(WorkDays), LeaveBalance = Num.Parse(LeaveBalance),
            UserId = User?.Value, IsActive = IsActive, Notes = Notes,
        }))) return;
        // Reselects by the returned Id, so a newly created employee stays loaded in the form.
        LoadEmployees(saved!.Id);
        Dialogs.Info(L.T("تم حفظ الموظف"));
    }

    /// <summary>تسجيل حضور/انصراف يدوي الآن — لو الموظف حاضر: حضور، غير كده: انصراف (آخر بصمة).</summary>
    [RelayCommand]
    private void Punch()
    {
        // Falls back to the employee open in the form when no attendance employee is picked.
        var e = AttEmployee ?? Selected;
        if (e == null) { Dialogs.Error(L.T("اختار الموظف")); return; }
        var clockedIn = false;
        // The service returns true when the punch was a clock-in and false for a clock-out. That
        // value picks the message below.
        if (!Guard.Run(() => clockedIn = HrService.Punch(e.Id, "pos"))) return;
        // The time shown is the local clock when the message is built.
        Dialogs.Info(clockedIn ? L.F("تم تسجيل حضور {0} ({1:HH:mm})", e.Name, DateTime.Now) : L.F("تم تسجيل انصراف {0} ({1:HH:mm})", e.Name, DateTime.Now));
        LoadAttendance();
    }

    private void LoadAttendance()
    {
        AttendanceRows.Clear();
        foreach (var m in HrService.AttendanceOf(AttFrom, AttTo)) AttendanceRows.Add(m);
    }

    /// <summary>
    /// Digits are normalised by Num.Digits before parsing with invariant culture. "9:05" and
    /// "09:05" both give 9h05m, while "9" or "0905" give null.
    /// </summary>
    private static TimeSpan? ParseTime(string text) =>
        TimeSpan.TryParseExact(Num.Digits(text).Trim(), ["h\\:mm", "hh\\:mm"], System.Globalization.CultureInfo.InvariantCulture, out var t) ? t : null;

    [RelayCommand]
    private void SaveAttendance()
    {
        if (AttEmployee == null) { Dialogs.Error(L.T("اختار الموظف")); return; }
        var timeIn = ParseTime(AttIn);
        if (timeIn == null) { Dialogs.Error(L.T("اكتب ساعة الحضور (مثلاً 09:00)")); return; }
        // An empty leave time is allowed and passes null. Only non-empty text that fails to parse
        // is rejected.
        TimeSpan? timeOut = string.IsNullOrWhiteSpace(AttOut) ? null : ParseTime(AttOut);
        if (!string.IsNullOrWhiteSpace(AttOut) && timeOut == null) { Dialogs.Error(L.T("ساعة الانصراف غير صحيحة (مثلاً 17:00)")); return; }
        if (!Guard.Run(() => HrService.SaveAttendance(AttEmployee.Id, AttDay, timeIn.Value, timeOut, AttNotes))) return;
        // Notes are cleared only after a successful save, so input survives a failed one.
        AttNotes = "";
        LoadAttendance();
    }

    [RelayCommand]
    private void DeleteAttendance(AttendanceRow? r)
    {
        // Uses the row passed as the command parameter, else the grid's selected row.
        r ??= SelectedAttendance;
        if (r == null || !Dialogs.Confirm(L.T("حذف سطر الحضور ده؟"))) return;
        if (Guard.Run(() => HrService.DeleteAttendance(r.Row.Id))) LoadAttendance();
    }

    private void LoadLeaves()
    {
        LeaveRows.Clear();
        foreach (var m in HrService.Leaves()) LeaveRows.Add(m);
    }

    [RelayCommand]
    private void SaveLeave()
    {
        if (LeaveEmployee == null) { Dialogs.Error(L.T("اختار الموظف")); return; }
        // A missing kind falls back to "annual".
        if (!Guard.Run(() => HrService.SaveLeave(LeaveEmployee.Id, LeaveKind?.Value ?? "annual", LeaveFrom, LeaveTo, LeaveNotes))) return;
        LeaveNotes = "";
        LoadLeaves();
        LoadEmployees();   // رصيد الإجازات بيتخصم اللي سجلت إجازة اعتيادية منه
    }

    [RelayCommand]
    private void DeleteLeave(LeaveRow? r)
    {
        if (r == null || !Dialogs.Confirm(L.T("حذف الإجازة؟ لو اعتيادية أيامها بترجع لرصيد الموظف."))) return;
        if (!Guard.Run(() => HrService.DeleteLeave(r.Row.Id))) return;
        LoadLeaves();
        // Reloading employees also reloads the form through the kept selection.
        LoadEmployees();
    }

    private void LoadMoves()
    {
        MoveRows.Clear();
        foreach (var m in HrService.Moves()) MoveRows.Add(m);
    }

    [RelayCommand]
    private void SaveMove()
    {
        if (MoveEmployee == null) { Dialogs.Error(L.T("اختار الموظف")); return; }
        // The account is passed for every kind, and a missing kind falls back to "bonus".
        if (!Guard.Run(() => HrService.AddMove(MoveEmployee.Id, MoveKind?.Value ?? "bonus", Num.Parse(MoveAmount), MoveDate, MoveAccount?.Value, MoveNotes))) return;
        // Amount and notes are cleared only after success.
        MoveAmount = MoveNotes = "";
        LoadMoves();
    }

    [RelayCommand]
    private void DeleteMove(HrMoveRow? r)
    {
        if (r == null || !Dialogs.Confirm(L.T("حذف الحركة؟ لو سلفة فلوسها بترجع للخزنة."))) return;
        if (Guard.Run(() => HrService.DeleteMove(r.Row.Id))) LoadMoves();
    }

    private void LoadPayroll()
    {
        PayrollRows.Clear();
        // Only yyyy-MM with month 01–12 is queried. A period ending in -13 or a one-digit month
        // like -5 yields null.
        Payroll = Regex.IsMatch(Period ?? "", @"^\d{4}-(0[1-9]|1[0-2])$") ? HrService.GetPayroll(Period) : null;
        if (Payroll != null) foreach (var m in HrService.Lines(Payroll.Id)) PayrollRows.Add(m);
    }

    [RelayCommand]
    private void BuildPayroll()
    {
        // Build runs even when a payroll exists for the period, and the reload then shows the
        // service's result.
        if (!Guard.Run(() => HrService.Build(Period))) return;
        LoadPayroll();
    }

    [RelayCommand]
    private void PayPayroll()
    {
        if (Payroll == null) return;
        // Sums net pay with negatives clamped to zero, so nets 1000, -200 and 500 give 1500. It is
        // computed from the loaded rows, not Payroll.Total.
        var total = PayrollRows.Sum(r => Math.Max(0, r.Line.Net));
        if (!Dialogs.Confirm(L.F("صرف مرتبات {0} بإجمالي {1:N2} {2} من الحساب المختار؟", Payroll.Period, total, AppSettings.Currency))) return;
        if (!Guard.Run(() => HrService.Pay(Payroll.Id, PayAccount?.Value))) return;
        LoadPayroll();
        // The moves list is reloaded too, so any change the payment made there shows.
        LoadMoves();
        Dialogs.Info(L.T("تم صرف المرتبات ✓"));
    }

    partial void OnSelectedChanged(Employee? value)
    {
        // A null selection uses a fresh Employee, so every field resets to entity defaults.
        var e = value ?? new Employee();
        Name = e.Name; Phone = e.Phone ?? ""; NationalId = e.NationalId ?? ""; JobTitle = e.JobTitle ?? "";
        HireDate = e.HireDate;
        Contract = ContractTypes.FirstOrDefault(c => c.Value == e.ContractType) ?? ContractTypes[0];
        ContractEnd = e.ContractEnd;
        // Zero shows as blank and up to two decimals are kept, e.g. 1500.5 shows as "1500.5".
        Basic = e.BasicSalary == 0 ? "" : e.BasicSalary.ToString("0.##");
        Allowances = e.Allowances == 0 ? "" : e.Allowances.ToString("0.##");
        Insurance = e.Insurance == 0 ? "" : e.Insurance.ToString("0.##");
        Commission = e.CommissionPct == 0 ? "" : e.CommissionPct.ToString("0.##");
        WorkDays = e.WorkDays.ToString();
        // Rounded to one decimal place for display.
        LeaveBalance = e.LeaveBalance.ToString("0.#");
        User = Users.FirstOrDefault(u => u.Value == e.UserId) ?? Users[0];
        // A blank form defaults to active.
        IsActive = value?.IsActive ?? true;
        Notes = e.Notes ?? "";
        // Only on a real selection. An inactive employee is not in ActiveEmployees, so all three
        // pickers become null.
        if (value != null) AttEmployee = LeaveEmployee = MoveEmployee = ActiveEmployees.FirstOrDefault(x => x.Id == value.Id);
        OnPropertyChanged(nameof(HasSelected));
    }

    /// <summary>
    /// Either date edit reloads the attendance grid immediately.
    /// </summary>
    partial void OnAttFromChanged(DateTime value) => LoadAttendance();
    partial void OnAttToChanged(DateTime value) => LoadAttendance();
    partial void OnMoveKindChanged(Option<string>? value) => OnPropertyChanged(nameof(IsAdvance));
    /// <summary>
    /// Every edit of the period text reloads, and incomplete text yields no payroll.
    /// </summary>
    partial void OnPeriodChanged(string value) => LoadPayroll();
    /// <summary>
    /// Both computed properties depend on Payroll, so they are re-announced together.
    /// </summary>
    partial void OnPayrollChanged(Payroll? value)
    {
        OnPropertyChanged(nameof(PayrollStatus));
        OnPropertyChanged(nameof(CanPay));
    }
    partial void OnAbsenceFromAttendanceChanged(bool value)
    {
        // The setting is persisted only with manage permission. Without it the checkbox changes
        // only this view model's value.
        if (CanManage) HrService.AbsenceFromAttendance = value;
    }
}
