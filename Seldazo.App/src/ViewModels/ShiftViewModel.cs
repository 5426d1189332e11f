/*
 * Drives a cash-shift screen. It finds the current user's open shift and lets the user open one
 * with an opening float on a chosen drawer account. It also lets the user count and close a target
 * shift, which is their own shift or, with shift-management permission, another open shift picked
 * from a list. Load rebuilds all screen state; it runs from the constructor and again after
 * opening, closing or saving settings. SetTarget resets the count inputs and recomputes the
 * expected drawer amount, and each denomination input reports edits to SumDenoms. Reports for the
 * target, history and legacy records go to printing or Excel export, and invoice viewing is
 * requested by message.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Seldazo.App.Infrastructure;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Security;
using Seldazo.Core.Services;

namespace Seldazo.App.ViewModels;

/// <summary>الورديات — فتح واحدة للمستخدم الحالي وعد الفلوس وتقفيلها مع التقرير.</summary>
public partial class ShiftViewModel : ObservableObject
{
    /// <summary>
    /// Mine holds whatever Shifts.OpenFor returns on Load; HasMine and NoMine are its two opposite
    /// flags for binding.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMine), nameof(NoMine))] Shift? _mine;
    public bool HasMine => Mine is not null;
    public bool NoMine => Mine is null;
    [ObservableProperty] string _openFloat = "0";
    /// <summary>الدرج اللي بيتفتح/اتفتح عليه الوردية. مربوط بعهدة: الوردية كلها على درج واحد.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ManyDrawers))] List<Account> _drawers = new();
    /// <summary>
    /// True only with two or more drawer accounts.
    /// </summary>
    public bool ManyDrawers => Drawers.Count > 1;
    [ObservableProperty] Account? _drawer;
    [ObservableProperty] string _openNotes = "";

    /// <summary>الوردية الموحّدة للمستخدم أدمن بيختارها عشان يعدّ فلوسها (لابتوب المحل).</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasTarget))] Shift? _target;
    public bool HasTarget => Target is not null;
    [ObservableProperty] string _targetTitle = "";
    [ObservableProperty] List<SummaryItem> _targetSummary = new();
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ExpectedText), nameof(DiffText), nameof(IsShort))]
    decimal _expected;
    public string ExpectedText => Expected.ToString("#,0.00");
    [ObservableProperty] ObservableCollection<DenomInput> _denoms = new();
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DiffText), nameof(IsShort))] string _counted = "";
    [ObservableProperty] bool _countedLocked;
    [ObservableProperty] bool _postDiff = true;
    [ObservableProperty] string _closeNotes = "";

    /// <summary>
    /// Null when Counted does not parse, for example when it is empty; DiffText then shows a dash
    /// and IsShort is false.
    /// </summary>
    public decimal? CountedValue => Num.TryParse(Counted, out var v) ? v : null;
    /// <summary>
    /// With Expected 1000, Counted 1050 gives "+50.00" and Counted 980 gives "-20.00", since
    /// negative values carry their own sign; an exact match shows the matched text instead.
    /// </summary>
    public string DiffText => CountedValue is decimal c
        ? (c - Expected == 0 ? L.T("مطابق ✓") : ((c > Expected ? "+" : "") + (c - Expected).ToString("#,0.00")))
        : "—";
    public bool IsShort => CountedValue is decimal c && c < Expected;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasOpenShifts))] List<ShiftRow> _openShifts = new();
    public bool HasOpenShifts => OpenShifts.Count > 0;
    [ObservableProperty] ShiftRow? _selectedOpen;
    /// <summary>
    /// Picking an open shift makes it the close target, which also clears any count already
    /// entered.
    /// </summary>
    partial void OnSelectedOpenChanged(ShiftRow? value) { if (value is not null) SetTarget(value.Shift); }

    [ObservableProperty] DateTime _from = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] DateTime _to = DateTime.Today;
    [ObservableProperty] Option<int?> _user;
    [ObservableProperty] Option<int?> _status;
    public List<Option<int?>> Users { get; }
    public List<Option<int?>> Statuses { get; } = new()
    {
        new(null, L.T("الكل")), new(0, L.T("مفتوحة")), new(1, L.T("اتقفلت"))
    };
    [ObservableProperty] List<ShiftRow> _history = new();
    [ObservableProperty] ShiftRow? _selectedHistory;
    [ObservableProperty] List<SummaryItem> _selectedSummary = new();
    /// <summary>
    /// A closed shift is passed to SummaryRows with its totals; for an open shift null is passed
    /// instead.
    /// </summary>
    partial void OnSelectedHistoryChanged(ShiftRow? value) => SelectedSummary = value == null ? new() : Shifts.SummaryRows(Shifts.Totals(value.Shift), value.Shift.IsOpen ? null : value.Shift);

    public bool CanManage { get; } = Session.Can(Perm.ShiftManage);
    public bool CanSettings { get; } = Session.Can(Perm.SettingsManage);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLegacy))] List<LegacyRow> _legacy = new();
    /// <summary>
    /// Requires both records and the manage permission, so users without it see no legacy rows.
    /// </summary>
    public bool HasLegacy => Legacy.Count > 0 && CanManage;
    [ObservableProperty] LegacyRow? _selectedLegacy;

    [ObservableProperty] bool _required = Shifts.Required;
    /// <summary>
    /// Written with invariant culture so values use '.' decimals and do not clash with the ','
    /// separator that SaveSettings splits on.
    /// </summary>
    [ObservableProperty] string _denomsText = string.Join(",", Shifts.Denoms.Select(d => d.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)));

    public ShiftViewModel()
    {
        Users = new() { new(null, L.T("كل المستخدمين")) };
        if (CanManage)
            Users.AddRange(AuthService.GetUsers().Select(u => new Option<int?>(u.Id, u.FullName)));
        // Both filters start on their first entry, whose value is null.
        _user = Users[0];
        _status = Statuses[0];
        Load();
    }

    [RelayCommand]
    void Load()
    {
        Mine = Shifts.OpenFor();
        Drawers = Shifts.DrawerAccounts();
        var def = AccountService.Default(PaymentMethod.Cash);
        // Prefers the default cash account if it is among the drawer accounts, otherwise the first
        // one, or null when there are none.
        Drawer = Drawers.FirstOrDefault(a => a.Id == def) ?? Drawers.FirstOrDefault();
        // The user's own open shift is excluded here because it is already the default target.
        OpenShifts = CanManage ? Shifts.OpenList().Where(s => s.Id != Mine?.Id).Select(s => new ShiftRow(s)).ToList() : new();
        // Every reload retargets to the user's own shift, so a manager's selection of another
        // shift is dropped.
        SetTarget(Mine);
        LoadHistory();
        Legacy = ShiftService.LegacyHistory(30).Select(c => new LegacyRow(c)).ToList();
    }

    void SetTarget(Shift? s)
    {
        Target = s; Counted = ""; CloseNotes = ""; CountedLocked = false;
        // Each new DenomInput gets SumDenoms as its Changed callback, linking count edits to the
        // total.
        Denoms = new ObservableCollection<DenomInput>(Shifts.Denoms.Select(d => new DenomInput { Value = d, Changed = SumDenoms }));
        // With no target, Expected becomes zero and the title and summary are cleared.
        if (s is null) { TargetTitle = ""; TargetSummary = new(); Expected = 0; return; }
        var t = Shifts.Totals(s);
        Expected = t.Expected;
        TargetSummary = Shifts.SummaryRows(t);
        TargetTitle = L.F("الوردية #{0}", s.Number) + " — " + s.UserName + L.F(" — من {0:yyyy/MM/dd HH:mm}", s.OpenedAt);
    }

    void SumDenoms()
    {
        // While any denomination has a count, Counted is overwritten and locked; clearing all
        // counts unlocks it but leaves the last total in place.
        var any = Denoms.Any(d => d.CountValue.HasValue);
        CountedLocked = any;
        if (any) Counted = Denoms.Sum(d => d.Total).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    }

    [RelayCommand]
    void LoadHistory() => History = Shifts.History(From, To, User?.Value, Status?.Value, 500)
        .Select(s => new ShiftRow(s)).ToList();

    [RelayCommand]
    void Open()
    {
        if (!Num.TryParse(OpenFloat, out var f))
        { Dialogs.Error(L.T("المبلغ غير صحيح")); return; }
        if (Guard.Run(() => Shifts.Open(f, Drawer?.Id, OpenNotes)))
        { OpenNotes = ""; Load(); }
    }

    [RelayCommand]
    void Close()
    {
        if (Target is null) return;
        // Only denominations with a positive count are kept, keyed by face value; zero or empty
        // counts are dropped.
        var denoms = Denoms.Where(d => d.CountValue is > 0)
            .ToDictionary(d => d.Value, d => d.CountValue!.Value);
        if (denoms.Count == 0 && CountedValue is null)
        { Dialogs.Error(L.T("اكتب المبلغ المعدود في الدرج")); return; }
        // Denomination counts take priority over typed text: 3 × 200 and 4 × 50 give 800 whatever
        // Counted says.
        var counted = denoms.Count > 0 ? denoms.Sum(d => d.Key * d.Value) : CountedValue!.Value;
        var diff = counted - Expected;
        // Any nonzero difference needs confirmation, and the message states whether PostDiff posts
        // it as an account adjustment or only records it in the report.
        if (diff != 0 && !Dialogs.Confirm(
            L.F("فيه فرق في الخزنة {0:N2}{1}\nمتابعة التقفيل؟", diff,
                PostDiff ? L.T(" — هيتسجل كتسوية في الحساب") : L.T(" — هيتسجل في التقرير بس"))))
            return;
        Shift? closed = null;
        // closed is assigned inside the lambda; stop if Guard.Run reports failure or Close
        // returned null.
        if (!Guard.Run(() => closed = Shifts.Close(Target.Id, counted, denoms, PostDiff, CloseNotes)) || closed is null)
            return;
        // Printing is optional, and the reload below runs whether or not it succeeds.
        if (Dialogs.Confirm(L.F("تم تقفيل الوردية #{0}. طباعة التقرير؟", closed.Number)))
            Guard.Run(() => PrintService.PrintReport(Shifts.Report(closed)));
        Load();
    }

    [RelayCommand]
    void PrintSelected()
    {
        if (SelectedHistory != null)
            Guard.Run(() => PrintService.PrintReport(Shifts.Report(
                Shifts.Get(SelectedHistory.Shift.Id) ?? SelectedHistory.Shift)));
    }

    [RelayCommand]
    void ExportSelected()
    {
        if (SelectedHistory != null) ExcelExporter.Export(Shifts.Report(SelectedHistory.Shift));
    }

    [RelayCommand]
    void PrintHistory() => Guard.Run(() => PrintService.PrintReport(Shifts.HistoryReport(
        History.Select(h => h.Shift).ToList(), From, To)));

    [RelayCommand]
    void ExportHistory() => ExcelExporter.Export(Shifts.HistoryReport(
        History.Select(h => h.Shift).ToList(), From, To));

    [RelayCommand]
    void ShowInvoices()
    {
        // The history selection wins over the close target; nothing is sent when both are null.
        int? shiftId = SelectedHistory?.Shift.Id ?? Target?.Id;
        if (shiftId is int id) CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Send(new ShowShiftInvoicesMessage(id));
    }

    [RelayCommand]
    void PrintLegacy()
    {
        if (SelectedLegacy != null) Guard.Run(() => PrintService.PrintReport(ShiftService.Report(SelectedLegacy.Close)));
    }

    [RelayCommand]
    void SaveSettings()
    {
        // Splits on a Latin or Arabic comma; entries that fail to parse become 0 and are dropped
        // with other non-positive values, so "200, x, 50" yields 200 and 50.
        var ds = DenomsText.Split(',', '،').Select(x => Num.TryParse(x.Trim(), out var v) ? v : 0)
            .Where(v => v > 0).ToList();
        if (ds.Count == 0) { Dialogs.Error(L.T("اكتب فئات العملة مفصولة بفاصلة")); return; }
        // Both settings are written in one Guard.Run, and a failure skips the confirmation and
        // reload.
        if (!Guard.Run(() => { Shifts.Required = Required; Shifts.Denoms = ds; })) return;
        Dialogs.Info(L.T("تم الحفظ")); Load();
    }
}
