/*
 * Backs the subscriptions screen. It lists subscriptions by due window and search text, shows the
 * selected subscription's bills and edit fields, and runs create, renew, bulk renew, edit, status,
 * reminder and invoice-print actions through the service classes. Each mutating action runs inside
 * Guard.Run and calls Refresh only when the action succeeds; Refresh reloads Rows, reselects by id
 * and rebuilds Summary. The generated change hooks tie things together: Filter and Search trigger
 * Refresh, Selected reloads Bills and the edit fields, and NewService prefills NewPrice, which in
 * turn is copied into NewPaid.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Seldazo.App.Infrastructure;
using Seldazo.App.Views;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Services;

namespace Seldazo.App.ViewModels;

public partial class SubscriptionsViewModel : ObservableObject
{
    public ObservableCollection<SubscriptionRow> Rows { get; } = new();
    public ObservableCollection<SubscriptionBillRow> Bills { get; } = new();
    /// <summary>
    /// Value 0 makes Refresh pass a cutoff of today plus 30 days, and value 1 passes null so that
    /// every subscription is listed.
    /// </summary>
    public List<Option<int>> Filters { get; } = new()
    {
        new Option<int>(0, L.T("المستحق خلال 30 يوم")),
        new Option<int>(1, L.T("كل الاشتراكات")),
    };
    public List<Option<int>> PeriodOptions { get; } = SubscriptionService.Periods.Select(m => new Option<int>(m, SubscriptionService.PeriodName(m))).ToList();
    public List<Option<PaymentMethod>> Methods { get; } = Options.PaymentMethods;
    public List<Customer> Customers { get; } = CustomerService.GetSummaries().Select(s => s.Customer).OrderBy(c => c.Name).ToList();
    /// <summary>
    /// OrderBy on a bool puts false first, so products with TrackStock off come before stocked
    /// ones, and each group is then sorted by name.
    /// </summary>
    public List<Product> Services { get; } = InventoryService.Search(new ProductFilter()).OrderBy(p => p.TrackStock).ThenBy(p => p.Name).ToList();

    [ObservableProperty] private Option<int> _filter;
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private SubscriptionRow? _selected;
    [ObservableProperty] private string _summary = "";

    [ObservableProperty] private Customer? _newCustomer;
    [ObservableProperty] private Product? _newService;
    [ObservableProperty] private string _newTitle = "";
    [ObservableProperty] private string _newPrice = "";
    [ObservableProperty] private Option<int>? _newPeriod;
    [ObservableProperty] private DateTime _newStart = DateTime.Today;
    [ObservableProperty] private DateTime? _newEnd;
    [ObservableProperty] private string _newNotes = "";
    [ObservableProperty] private bool _billNow = true;
    [ObservableProperty] private string _newPaid = "";
    [ObservableProperty] private Option<PaymentMethod>? _method;
    [ObservableProperty] private string _renewPaid = "";
    [ObservableProperty] private string _editTitle = "";
    [ObservableProperty] private string _editPrice = "";
    [ObservableProperty] private DateTime? _editEnd;
    [ObservableProperty] private string _editNotes = "";

    public bool HasSelected => Selected != null;
    public bool CanRenew => Selected?.IsActive == true;
    public bool CanPause => Selected?.IsActive == true;
    public bool CanResume => Selected != null && !Selected.IsActive;
    /// <summary>
    /// Cancelling is allowed only from "active" or "paused", so a subscription in any other status
    /// cannot be cancelled.
    /// </summary>
    public bool CanCancel => Selected is { Sub.Status: "active" or "paused" };
    public string SelectedInfo => Selected == null ? "" : L.F("{0} — {1}\n{2:N2} {3} / {4} — التجديد الجاي {5:yyyy/MM/dd} ({6})\n{7}",
        Selected.Sub.Number, Selected.CustomerName, Selected.Sub.Price, AppSettings.Currency, Selected.PeriodText, Selected.Sub.NextDue, Selected.DueText, Selected.Sub.EndDate is { } e ? L.F("ينتهي في {0:yyyy/MM/dd}", e) : L.T("بيتجدد لحد ما يتلغي"));

    /// <summary>
    /// Assigning Filter fires OnFilterChanged, which runs the first Refresh. First throws if
    /// PeriodOptions has no entry with value 12.
    /// </summary>
    public SubscriptionsViewModel()
    {
        Method = Methods[0];
        NewPeriod = PeriodOptions.First(p => p.Value == 12); // افتراضي سنوي
        Filter = Filters[0];
    }

    /// <summary>
    /// The keep argument lets a caller choose which id to reselect, and otherwise the current
    /// selection's id is kept. If that id is missing from the new rows, Selected becomes null.
    /// Summary comes from a separate List call with today as cutoff and without the search text, so
    /// it ignores the screen's filters.
    /// </summary>
    private void Refresh(int? keep = null)
    {
        var selectedId = keep ?? Selected?.Sub.Id;
        Rows.Clear();
        foreach (var r in SubscriptionService.List(Filter?.Value == 1 ? null : DateTime.Today.AddDays(30), Search)) Rows.Add(r);
        Selected = selectedId != null ? Rows.FirstOrDefault(r => r.Sub.Id == selectedId) : null;
        var due = SubscriptionService.List(DateTime.Today);
        Summary = L.F("مستحق النهارده والمتأخر: {0} اشتراك بـ {1:N2} — الإيراد السنوي المتوقع {2:N2} {3}", due.Count, due.Sum(d => d.Sub.Price), SubscriptionService.YearlyRevenue(), AppSettings.Currency);
    }

    [RelayCommand]
    private void Create()
    {
        if (NewCustomer == null) { Dialogs.Error(L.T("اختار العميل")); return; }
        Subscription? s = null;
        // When Guard.Run reports failure the form stays filled for correction. A missing period
        // defaults to 1 and a missing method to cash.
        if (!Guard.Run(() => s = SubscriptionService.Create(NewCustomer.Id, NewService?.Id, NewTitle, Num.Parse(NewPrice), NewPeriod?.Value ?? 1, NewStart, NewEnd, NewNotes, BillNow, Num.Parse(NewPaid), Method?.Value ?? PaymentMethod.Cash))) return;
        Dialogs.Info(BillNow ? L.T("تم إضافة الاشتراك وطلعت فاتورة أول فترة") : L.T("تم إضافة الاشتراك"));
        // Clearing NewService does not reset the price because its hook returns on null. Switching
        // to the all-subscriptions filter keeps the new subscription visible even when it is not
        // due within 30 days. Refresh(s.Id) then selects it.
        NewCustomer = null; NewService = null; NewTitle = NewPrice = NewNotes = NewPaid = ""; NewEnd = null; Filter = Filters[1];
        Refresh(s!.Id);
    }

    [RelayCommand]
    private void Renew()
    {
        if (Selected == null) return;
        Invoice? inv = null;
        if (!Guard.Run(() => inv = SubscriptionService.Renew(Selected.Sub.Id, Num.Parse(RenewPaid), Method?.Value ?? PaymentMethod.Cash))) return;
        // Printing happens only after the user confirms, and a print failure is caught by its own
        // Guard.Run, so Refresh still runs.
        if (Dialogs.Confirm(L.F("تم التجديد — فاتورة {0}. طباعة الفاتورة؟", inv!.Number))) Guard.Run(() => PrintService.PrintInvoice(SalesService.GetInvoice(inv.Id)));
        Refresh();
    }

    [RelayCommand]
    private void RenewAll()
    {
        var due = SubscriptionService.List(DateTime.Today);
        if (due.Count == 0) { Dialogs.Info(L.T("مفيش اشتراكات مستحقة النهارده")); return; }
        // The bulk path takes no paid amount, so the confirmation says the invoices go on customer
        // accounts to be collected later.
        if (!Dialogs.Confirm(L.F("تجديد {0} اشتراك مستحق؟ الفواتير هتتسجل على حساب العملاء، وتحصّل منهم بعد كده من شاشة العملاء.", due.Count))) return;
        (int, List<string>) result = (0, new List<string>());
        if (!Guard.Run(() => result = SubscriptionService.RenewDue())) return;
        // The tuple holds the renewed count and the failure messages, and only the first five
        // messages are shown.
        var (n, failed) = result;
        Dialogs.Info(L.F("تم تجديد {0} اشتراك", n) + (failed.Count > 0 ? "\n" + string.Join("\n", failed.Take(5)) : ""));
        Refresh();
    }

    [RelayCommand]
    private void SaveEdit()
    {
        if (Selected == null) return;
        if (!Guard.Run(() => SubscriptionService.Update(Selected.Sub.Id, EditTitle, Num.Parse(EditPrice), EditEnd, EditNotes))) return;
        Dialogs.Info(L.T("تم حفظ التعديل"));
        Refresh();
    }

    /// <summary>
    /// Pause, Resume and CancelSub all go through here, and the list refreshes only when SetStatus
    /// succeeds.
    /// </summary>
    private void Status(string status)
    {
        if (Selected == null) return;
        if (Guard.Run(() => SubscriptionService.SetStatus(Selected.Sub.Id, status))) Refresh();
    }

    [RelayCommand] private void Pause() => Status("paused");
    [RelayCommand] private void Resume() => Status("active");
    [RelayCommand] private void CancelSub() { if (Selected != null && Dialogs.Confirm(L.T("إلغاء الاشتراك؟ الفواتير اللي طلعت بتفضل زي ما هي."))) Status("cancelled"); }

    [RelayCommand]
    private void Remind(SubscriptionRow? r)
    {
        // A row button passes its own row, and without a parameter the command falls back to the
        // selected subscription.
        r ??= Selected;
        if (r == null) return;
        // The link is built only when the phone is non-blank. UseShellExecute hands it to the
        // operating system's default handler.
        var link = string.IsNullOrWhiteSpace(r.CustomerPhone) ? null : DailySummary.WhatsAppLink(r.CustomerPhone, SubscriptionService.ReminderText(r));
        if (link == null) { Dialogs.Error(L.T("العميل مالوش رقم موبايل")); return; }
        Guard.Run(() => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(link) { UseShellExecute = true }));
    }

    [RelayCommand]
    private void OpenInvoice(SubscriptionBillRow? b)
    {
        if (b == null) return;
        Guard.Run(() => PrintService.PrintInvoice(SalesService.GetInvoice(b.Bill.InvoiceId)));
    }

    partial void OnFilterChanged(Option<int> value) => Refresh();
    partial void OnSearchChanged(string value) => Refresh();
    /// <summary>
    /// HasSelected, the Can* flags and SelectedInfo are computed properties, so they need the
    /// manual OnPropertyChanged calls at the end. Prices use "0.##", so 150.50 becomes "150.5" and
    /// 200 becomes "200". When the selection is cleared, the edit fields keep their previous
    /// values.
    /// </summary>
    partial void OnSelectedChanged(SubscriptionRow? value)
    {
        Bills.Clear();
        if (value != null)
        {
            foreach (var b in SubscriptionService.Bills(value.Sub.Id)) Bills.Add(b);
            RenewPaid = value.Sub.Price.ToString("0.##");
            EditTitle = value.Sub.Title;
            EditPrice = value.Sub.Price.ToString("0.##");
            EditEnd = value.Sub.EndDate;
            EditNotes = value.Sub.Notes ?? "";
        }
        foreach (var p in new[] { nameof(HasSelected), nameof(CanRenew), nameof(CanPause), nameof(CanResume), nameof(CanCancel), nameof(SelectedInfo) }) OnPropertyChanged(p);
    }

    /// <summary>
    /// Picking a service overwrites the price with its sell price, for example 99.90 becomes
    /// "99.9", but a title the user already typed is kept.
    /// </summary>
    partial void OnNewServiceChanged(Product? value)
    {
        if (value == null) return;
        NewPrice = value.SellPrice.ToString("0.##");
        if (string.IsNullOrWhiteSpace(NewTitle)) NewTitle = value.Name;
    }

    /// <summary>
    /// The paid amount follows the price, so a full payment is assumed unless NewPaid is edited
    /// after the price.
    /// </summary>
    partial void OnNewPriceChanged(string value) => NewPaid = value;
}
