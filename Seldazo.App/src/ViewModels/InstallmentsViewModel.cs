using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Seldazo.App.Infrastructure;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Services;

namespace Seldazo.App.ViewModels;

/// <summary>
/// التقسيط: خطة جديدة على رصيد عميل (مقدّم + أقساط بفوايد)، الخطط وتفاصيل أقساطها (تحصيل / إلغاء /
/// طباعة الجدول)، والأقساط المستحقة.
/// </summary>
public partial class InstallmentsViewModel : ObservableObject
{
    public InstallmentsViewModel()
    {
        Method = Methods[0];
        Account = AccountChoices[0];
        Every = EveryOptions[0];
        Refresh();
    }

    public ObservableCollection<PlanRow> Plans { get; } = new();
    public ObservableCollection<DebtorRow> Debtors { get; } = new();
    public ObservableCollection<InstallmentRow> Items { get; } = new();
    public ObservableCollection<InstallmentRow> Due { get; } = new();

    public List<Option<PaymentMethod>> Methods { get; } = Options.PaymentMethods;
    public List<Option<int?>> AccountChoices { get; } = Options.AccountChoices();
    /// <summary>The spacings InstallmentService.Create accepts; any other value falls back to monthly there.</summary>
    public List<Option<int>> EveryOptions { get; } = new()
    {
        new(1, L.T("كل شهر")), new(2, L.T("كل شهرين")), new(3, L.T("كل 3 شهور")),
        new(6, L.T("كل 6 شهور")), new(12, L.T("كل سنة")),
    };

    [ObservableProperty] private int _tabIndex;
    [ObservableProperty] private string _summary = "";

    // ---- خطة جديدة ----
    [ObservableProperty] private DebtorRow? _debtor;
    [ObservableProperty] private string _invoiceNumber = "";
    [ObservableProperty] private string _total = "";
    [ObservableProperty] private string _down = "";
    [ObservableProperty] private string _interest = "0";
    [ObservableProperty] private string _count = "12";
    [ObservableProperty] private Option<int>? _every;
    [ObservableProperty] private DateTime _start = DateTime.Today.AddMonths(1);
    [ObservableProperty] private string _notes = "";
    /// <summary>Used for the down payment at creation and for collecting an installment.</summary>
    [ObservableProperty] private Option<PaymentMethod>? _method;
    [ObservableProperty] private Option<int?>? _account;

    /// <summary>
    /// Picking a customer proposes the whole amount that can still go on a plan; the service caps
    /// the total at that amount anyway.
    /// </summary>
    partial void OnDebtorChanged(DebtorRow? value)
    {
        if (value != null) Total = value.Available.ToString("0.##");
    }

    // ---- الخطط ----
    [ObservableProperty] private PlanRow? _selectedPlan;
    [ObservableProperty] private string _planInfo = "";
    [ObservableProperty] private string _payAmount = "";
    public bool HasPlan => SelectedPlan != null;
    public bool IsActive => SelectedPlan?.Plan.Status == "active";

    partial void OnSelectedPlanChanged(PlanRow? value)
    {
        Items.Clear();
        PlanInfo = PayAmount = "";
        if (value != null)
        {
            var (p, name, phone, items) = InstallmentService.Get(value.Plan.Id);
            foreach (var i in items) Items.Add(new InstallmentRow(i, p, name, phone));
            var each = items.Count > 0 ? items[0].Amount : 0m;
            PlanInfo = string.Join("\n", new[]
            {
                $"{p.Number} — {name} {phone}",
                L.F("المبلغ {0:N2} — المقدّم {1:N2} — فايدة {2:0.##}% — {3} قسط × {4:N2} {5}",
                    p.Total, p.DownPayment, p.InterestPct, p.Count, each, AppSettings.Currency),
                L.F("أول قسط {0:yyyy/MM/dd} — {1} — الباقي {2:N2} — {3}",
                    p.StartDate, EveryOptions.FirstOrDefault(o => o.Value == p.EveryMonths)?.Label ?? "", value.Left, value.StatusText),
                p.Notes ?? "",
            }.Where(x => x != ""));
            // The collect amount starts as the oldest unpaid installment's remainder, so one click
            // pays the next installment.
            PayAmount = (Items.FirstOrDefault(r => r.Left > 0)?.Left ?? 0m).ToString("0.##");
        }
        OnPropertyChanged(nameof(HasPlan));
        OnPropertyChanged(nameof(IsActive));
    }

    // ---- المستحق ----
    [ObservableProperty] private DateTime _dueUntil = DateTime.Today;
    partial void OnDueUntilChanged(DateTime value) => LoadDue();

    private void LoadDue()
    {
        Due.Clear();
        foreach (var r in InstallmentService.Rows(true, DueUntil)) Due.Add(r);
    }

    private void Refresh(int? keep = null)
    {
        // Rows are rebuilt as new objects, so the plan is reselected by id; an explicit id wins so
        // a new plan becomes the selection.
        var id = keep ?? SelectedPlan?.Plan.Id;
        Plans.Clear();
        foreach (var (p, name, left, next) in InstallmentService.Plans()) Plans.Add(new PlanRow(p, name, left, next));
        SelectedPlan = id is int k ? Plans.FirstOrDefault(r => r.Plan.Id == k) : null;

        var keepDebtor = Debtor?.Customer.Id;
        Debtors.Clear();
        foreach (var (c, available) in InstallmentService.Debtors()) Debtors.Add(new DebtorRow(c, available));
        Debtor = Debtors.FirstOrDefault(d => d.Customer.Id == keepDebtor);

        LoadDue();
        var active = Plans.Where(r => r.Plan.Status == "active").ToList();
        Summary = L.F("{0} خطة شغالة — الباقي عليها {1:N2} — مستحق لحد النهارده {2:N2} {3}",
            active.Count, active.Sum(r => r.Left),
            InstallmentService.Rows(true, DateTime.Today).Sum(r => r.Left), AppSettings.Currency);
    }

    [RelayCommand]
    private void Create()
    {
        if (Debtor == null) { Dialogs.Error(L.T("اختار العميل")); return; }
        int? invoiceId = null;
        if (!string.IsNullOrWhiteSpace(InvoiceNumber))
        {
            // The invoice is only a reference for the plan; it must be this customer's.
            var inv = SalesService.FindByNumber(InvoiceNumber);
            if (inv == null || inv.CustomerId != Debtor.Customer.Id) { Dialogs.Error(L.T("الفاتورة مش موجودة على العميل ده")); return; }
            invoiceId = inv.Id;
        }
        InstallmentPlan? plan = null;
        // On failure the form keeps its input for correction.
        if (!Guard.Run(() => plan = InstallmentService.Create(Debtor.Customer.Id, invoiceId, Num.Parse(Total),
                Num.Parse(Down), Num.Parse(Interest), (int)Num.Parse(Count), Every?.Value ?? 1, Start, Notes,
                Method?.Value ?? PaymentMethod.Cash, Account?.Value))) return;
        Debtor = null;
        InvoiceNumber = Total = Down = Notes = "";
        Interest = "0";
        Refresh(plan!.Id);
        TabIndex = 1;
        if (Dialogs.Confirm(L.F("تم عمل خطة التقسيط {0}. طباعة جدول الأقساط؟", plan.Number))) Print();
    }

    [RelayCommand]
    private void Collect()
    {
        if (SelectedPlan == null) return;
        var id = SelectedPlan.Plan.Id;
        if (!Guard.Run(() => InstallmentService.Pay(id, Num.Parse(PayAmount), Method?.Value ?? PaymentMethod.Cash, Account?.Value))) return;
        Refresh(id);
        Dialogs.Info(L.T("تم تسجيل التحصيل"));
    }

    /// <summary>Collects one due row straight from the due list, proposing what is left on it.</summary>
    [RelayCommand]
    private void CollectDue(InstallmentRow? r)
    {
        if (r == null) return;
        if (Dialogs.PromptNumber(L.F("تحصيل قسط {0}", r.Plan.Number), L.F("{0} — المبلغ", r.CustomerName), r.Left) is not { } amount
            || amount <= 0) return;
        if (!Guard.Run(() => InstallmentService.Pay(r.Plan.Id, amount, Method?.Value ?? PaymentMethod.Cash, Account?.Value))) return;
        Refresh();
        Dialogs.Info(L.T("تم تسجيل التحصيل"));
    }

    [RelayCommand]
    private void CancelPlan()
    {
        if (SelectedPlan == null) return;
        if (!Dialogs.Confirm(L.F("إلغاء خطة التقسيط {0}؟ الفوايد اللي لسه متدفعتش بترجع للعميل، والمدفوع بيفضل زي ما هو.", SelectedPlan.Plan.Number))) return;
        var id = SelectedPlan.Plan.Id;
        if (Guard.Run(() => InstallmentService.Cancel(id))) Refresh(id);
    }

    [RelayCommand]
    private void Print()
    {
        if (SelectedPlan == null) return;
        // Printed from the stored plan, not from the rows on screen.
        var (p, name, phone, items) = InstallmentService.Get(SelectedPlan.Plan.Id);
        Guard.Run(() => PrintService.PrintInstallmentPlan(p, name, phone, items));
    }
}
