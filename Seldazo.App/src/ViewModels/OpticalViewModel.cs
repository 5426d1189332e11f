/*
 * Runs an optical-order screen. The top half lists orders from OpticalService and lets the user
 * advance, cancel, print or message an order. The bottom half is a form: look up a customer by
 * phone, save a prescription, then create an order for the selected prescription with frame, lens,
 * lab and payment details. Service calls go through Guard.Run, and a false result stops the
 * command before anything is reloaded or cleared. The form steps depend on order: LookupCustomer
 * fills _customerId and RxList, SaveRx uses them, and CreateOrder needs SelectedRx.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Seldazo.App.Infrastructure;
using Seldazo.Core.Entities;
using Seldazo.Core.Services;
using L = Seldazo.Core.Localization.L;

namespace Seldazo.App.ViewModels;

public partial class OpticalViewModel : ObservableObject
{
    /// <summary>
    /// Loads the list at construction, so orders show before any command runs.
    /// </summary>
    public OpticalViewModel() => LoadOrders();

    // ---------- الأوردرات ----------
    public ObservableCollection<OpticalOrderRow> Orders { get; } = new();
    /// <summary>
    /// Toggling this reloads at once through OnOpenOnlyChanged.
    /// </summary>
    [ObservableProperty] private bool _openOnly = true;
    /// <summary>
    /// Search has no change hook, so a new search term only applies when LoadOrdersCommand runs.
    /// </summary>
    [ObservableProperty] private string _search = "";

    partial void OnOpenOnlyChanged(bool value) => LoadOrders();

    [RelayCommand]
    private void LoadOrders()
    {
        // Rebuilds the list from fresh service rows. Row objects held from before are stale, which
        // is why Advance looks its row up again after reloading.
        Orders.Clear();
        foreach (var r in OpticalService.Orders(OpenOnly, Search)) Orders.Add(r);
    }

    [RelayCommand]
    private void Advance(OpticalOrderRow? row)
    {
        // A row with no next status does nothing. The pattern binds the non-null status to next.
        if (row?.NextStatus is not { } next) return;
        decimal paid = 0;
        // Payment at delivery is always recorded as cash; no method choice is offered here.
        var method = PaymentMethod.Cash;
        if (next == "delivered")
        {
            // If a balance is left, the user is prompted for the amount, starting at row.Left.
            // With Left = 150, typing 100 sends paid = 100. A null or negative answer aborts the
            // whole step.
            if (row.Left > 0)
            {
                var p = Seldazo.App.Infrastructure.Dialogs.PromptNumber(
                    L.F("تسليم {0}", row.Number),
                    L.F("الباقي المدفوع (كاش) — الباقي {0:N2}", row.Left),
                    row.Left);
                if (p is null or < 0) return;
                paid = p.Value;
            }
            else if (!Seldazo.App.Infrastructure.Dialogs.Confirm(L.F("تسليم النظارة {0}؟", row.Number))) return;
        }
        // On failure it returns before reloading, so the list still shows the old status.
        if (!Guard.Run(() => OpticalService.SetStatus(row.Order.Id, next, paid, method))) return;
        LoadOrders();
        // For "ready", the WhatsApp offer appears only when the customer has a phone. It uses the
        // reloaded row, or falls back to the old one if the current filter no longer lists the
        // order.
        if (next == "ready" && !string.IsNullOrWhiteSpace(row.Phone)
            && Seldazo.App.Infrastructure.Dialogs.Confirm(L.T("تبعت للعميل على واتساب إن النظارة جاهزة؟")))
            WhatsApp(Orders.FirstOrDefault(o => o.Order.Id == row.Order.Id) ?? row);
    }

    [RelayCommand]
    private void Cancel(OpticalOrderRow? row)
    {
        if (row is null) return;
        if (!Seldazo.App.Infrastructure.Dialogs.Confirm(
            L.F("إلغاء أمر النظارة {0}؟ (الفاتورة بتتلغي من شاشة الفواتير لو محتاج)", row.Number))) return;
        // No payment amount is passed when cancelling. The list reloads only if the status change
        // succeeded.
        if (Guard.Run(() => OpticalService.SetStatus(row.Order.Id, "cancelled")))
            LoadOrders();
    }

    [RelayCommand]
    private void PrintCard(OpticalOrderRow? row)
    {
        // An order with no prescription id is skipped silently, because the card is printed from
        // the prescription.
        if (row?.Order.RxId is not { } rid) return;
        Guard.Run(() => PrintService.PrintOpticalCard(row, OpticalService.GetRx(rid)));
    }

    [RelayCommand]
    private void WhatsApp(OpticalOrderRow? row)
    {
        if (row is null) return;
        // link is null for a blank phone, and also when WhatsAppLink returns null. Either case
        // shows the same error.
        var link = string.IsNullOrWhiteSpace(row.Phone)
            ? null
            : DailySummary.WhatsAppLink(row.Phone,
                OpticalService.ReadyMessage(row));
        if (link is null) { Seldazo.App.Infrastructure.Dialogs.Error(L.T("العميل مالوش رقم موبايل")); return; }
        // UseShellExecute is needed so the URL opens with the system's default handler instead of
        // being run as an executable.
        Guard.Run(() => System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(link) { UseShellExecute = true }));
    }

    // ---------- فورم جديد ----------
    [ObservableProperty] private string _phone = "";
    [ObservableProperty] private string _customerName = "";
    [ObservableProperty] private string _customerInfo = "";
    [ObservableProperty] private DateTime? _rxDate = DateTime.Today;
    [ObservableProperty] private string _doctor = "";
    [ObservableProperty] private string _odSph = "", _odCyl = "", _odAxis = "", _odAdd = "";
    [ObservableProperty] private string _osSph = "", _osCyl = "", _osAxis = "", _osAdd = "";
    [ObservableProperty] private string _pd = "";
    [ObservableProperty] private string _rxNotes = "";

    public ObservableCollection<RxRow> RxList { get; } = new();
    [ObservableProperty] private RxRow? _selectedRx;
    public bool HasRx => SelectedRx is not null;

    /// <summary>
    /// Holds the id from the last successful lookup. Null means SaveRx sends only the name and
    /// phone, as for a new customer.
    /// </summary>
    private int? _customerId;

    /// <summary>
    /// Editing the phone discards the previous lookup, so a prescription can't be saved under the
    /// old customer's id.
    /// </summary>
    partial void OnPhoneChanged(string value) { _customerId = null; CustomerInfo = ""; }
    /// <summary>
    /// HasRx is computed, so its change must be raised by hand.
    /// </summary>
    partial void OnSelectedRxChanged(RxRow? value) => OnPropertyChanged(nameof(HasRx));

    [RelayCommand]
    private void LookupCustomer()
    {
        var c = CustomerService.FindByPhone(Phone);
        // Clears the old prescriptions first, so nothing from the previous customer remains
        // whatever the result.
        RxList.Clear();
        SelectedRx = null;
        if (c is null)
        {
            _customerId = null;
            // A blank phone shows no message at all.
            CustomerInfo = string.IsNullOrWhiteSpace(Phone) ? "" : L.T("عميل جديد — اكتب اسمه وسجّل المقاس");
            return;
        }
        _customerId = c.Id;
        CustomerName = c.Name;
        foreach (var r in OpticalService.CustomerRx(c.Id)) RxList.Add(new RxRow(r));
        SelectedRx = RxList.FirstOrDefault();
        CustomerInfo = RxList.Count == 0 ? L.T("عميل مسجل — مالوش مقاسات") : L.F("عميل مسجل — {0} مقاس", RxList.Count);
    }

    [RelayCommand]
    private void SaveRx()
    {
        // rx is assigned inside the lambda. It is set only when Guard.Run succeeds, which makes
        // rx! safe after the check.
        OpticalRx? rx = null;
        if (!Guard.Run(() => rx = OpticalService.SaveRx(new OpticalService.RxInput
        {
            CustomerId = _customerId, CustomerName = CustomerName, CustomerPhone = Phone,
            Date = RxDate, Doctor = Doctor,
            OdSph = OdSph, OdCyl = OdCyl, OdAxis = OdAxis, OdAdd = OdAdd,
            OsSph = OsSph, OsCyl = OsCyl, OsAxis = OsAxis, OsAdd = OsAdd,
            Pd = Pd, Notes = RxNotes
        }))) return;
        // Clears only the measurements. Customer, date and doctor stay for the next prescription
        // or order.
        OdSph = OdCyl = OdAxis = OdAdd = OsSph = OsCyl = OsAxis = OsAdd = Pd = RxNotes = "";
        LookupCustomer();
        // Selects the prescription just saved. If the reloaded list doesn't contain it, SelectedRx
        // ends up null.
        SelectedRx = RxList.FirstOrDefault(r => r.Rx.Id == rx!.Id);
        Status = L.T("✔ اتسجل المقاس — كمّل أمر النظارة");
    }

    // ---------- الفريمة ----------
    [ObservableProperty] private string _frameSearch = "";
    public ObservableCollection<Product> Frames { get; } = new();
    [ObservableProperty] private Product? _frame;
    [ObservableProperty] private decimal _framePrice;
    [ObservableProperty] private string _frameDesc = "";

    partial void OnFrameSearchChanged(string value)
    {
        Frames.Clear();
        // Fewer than two non-space characters leaves the list empty. Matches are capped at 20.
        if (value.Trim().Length < 2) return;
        foreach (var p in InventoryService.Search(new ProductFilter { Search = value, Take = 20 }))
            Frames.Add(p);
    }

    partial void OnFrameChanged(Product? value)
    {
        if (value is null) return;
        FramePrice = value.SellPrice;
        // Copies the price but keeps any description the user already typed.
        if (FrameDesc == "") FrameDesc = value.Name;
    }

    // ---------- العدسات والمعمل ----------
    public List<KeyValuePair<string, string>> LensTypes { get; } = OpticalService.LensTypes.ToList();
    [ObservableProperty] private string _lensType = "single";
    [ObservableProperty] private string _lensDesc = "";
    [ObservableProperty] private decimal _lensPrice;
    [ObservableProperty] private string _labName = "";
    /// <summary>
    /// The due date defaults to three days from today.
    /// </summary>
    [ObservableProperty] private DateTime? _dueDate = DateTime.Today.AddDays(3);
    [ObservableProperty] private string _orderNotes = "";

    // ---------- الدفع + الحفظ ----------
    [ObservableProperty] private decimal _paid;
    [ObservableProperty] private PaymentMethod _method = PaymentMethod.Cash;
    public List<KeyValuePair<PaymentMethod, string>> Methods { get; } = new()
    {
        new(PaymentMethod.Cash, L.T("كاش")),
        new(PaymentMethod.Card, L.T("شبكة / فيزا")),
        new(PaymentMethod.Transfer, L.T("تحويل"))
    };

    [ObservableProperty] private string _status = "";

    [RelayCommand]
    private void CreateOrder()
    {
        if (SelectedRx is null) { Seldazo.App.Infrastructure.Dialogs.Error(L.T("اختار المقاس الأول")); return; }
        OpticalOrder? o = null;
        // FramePrice is sent only when a frame product is picked; a typed price without a frame
        // becomes null.
        if (!Guard.Run(() => o = OpticalService.CreateOrder(new OpticalService.OrderInput
        {
            RxId = SelectedRx.Rx.Id,
            FrameProductId = Frame?.Id,
            FramePrice = Frame is null ? null : FramePrice,
            FrameDesc = FrameDesc,
            LensType = LensType, LensDesc = LensDesc, LensPrice = LensPrice,
            LabName = LabName, DueDate = DueDate, Notes = OrderNotes,
            Paid = Paid, Method = Method
        }))) return;
        Status = L.F("✔ اتسجل أمر النظارة {0}", o!.Number);
        // Resets the order fields but keeps the customer, prescription, lab, lens type and due
        // date. Clearing FrameSearch also empties Frames through its hook.
        Frame = null; FrameDesc = LensDesc = OrderNotes = ""; FrameSearch = "";
        LensPrice = FramePrice = 0; Paid = 0;
        LoadOrders();
        // The new order may be hidden by the current filters. In that case there is no print
        // prompt.
        var row = Orders.FirstOrDefault(r => r.Order.Id == o.Id);
        if (row is not null && Seldazo.App.Infrastructure.Dialogs.Confirm(L.T("تطبع كارت المعمل؟")))
            PrintCard(row);
    }
}
