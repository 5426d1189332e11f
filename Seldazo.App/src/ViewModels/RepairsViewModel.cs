/*
 * Backs the repairs screen: it lists repair orders by filter and search, shows the selected
 * order's parts, events and editable fields, and sends intake, edit, status, part, delivery,
 * printing and settings actions to RepairService and related services. Refresh is the central
 * reload: it rebuilds Rows, re-selects an order by id and recomputes the summary counts.
 * Re-selecting runs OnSelectedChanged, which refills Parts and Events and copies the order into
 * the Edit*, NewStatus and DeliverPaid fields. Each command refreshes only after Guard.Run returns
 * true, so a rejected action leaves the screen as it was.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Seldazo.App.Infrastructure;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Security;
using Seldazo.Core.Services;

namespace Seldazo.App.ViewModels;

public partial class RepairsViewModel : ObservableObject
{
    public RepairsViewModel()
    {
        // Field initializers have already filled Methods and Filters, so index 0 exists here.
        // Assigning Filter runs OnFilterChanged, and that Refresh is the screen's first load.
        Method = Methods[0];
        Filter = Filters[0];
    }

    // ---------------- lists ----------------
    public ObservableCollection<RepairRow> Rows { get; } = new();
    /// <summary>
    /// Parts and Events always hold the details of the current Selected order. They are cleared
    /// whenever the selection changes.
    /// </summary>
    public ObservableCollection<RepairPartRow> Parts { get; } = new();
    public ObservableCollection<RepairEvent> Events { get; } = new();

    /// <summary>
    /// The first value of each Option is the key that Refresh maps to the service query. Position 0
    /// ("open") is the default, which both the constructor and Create rely on.
    /// </summary>
    public List<Option<string>> Filters { get; } = new()
    {
        new("open", L.T("الأجهزة في المحل")),
        new("ready", L.T("جاهز للتسليم")),
        new("approval", L.T("مستني موافقة العميل")),
        new("parts", L.T("مستني قطع غيار")),
        new("delivered", L.T("اتسلّم")),
        new("returned", L.T("اترجع من غير إصلاح")),
        new("all", L.T("كل الأوامر")),
    };
    /// <summary>
    /// Offers only open statuses, so an order in any other status falls back to the first option in
    /// OnSelectedChanged.
    /// </summary>
    public List<Option<string>> StatusOptions { get; } = RepairService.OpenStatuses
        .Select(s => new Option<string>(s, RepairService.StatusName(s))).ToList();
    public List<string> DeviceTypes { get; } = RepairService.DeviceTypes.Select(L.T).ToList();
    public List<string> Technicians { get; } = AuthService.GetUsers()
        .Where(u => u.IsActive).Select(u => u.FullName).ToList();
    public List<Option<PaymentMethod>> Methods { get; } = Options.PaymentMethods;
    /// <summary>
    /// Customers and Products are read once, when the view model is built. Customers or products
    /// added later do not appear until a new instance is created.
    /// </summary>
    public List<Customer> Customers { get; } = CustomerService.GetSummaries(null)
        .Select(s => s.Customer).OrderBy(c => c.Name).ToList();
    public List<Product> Products { get; } = InventoryService.Search(new ProductFilter())
        .OrderBy(p => p.Name).ToList();

    public bool CanSettings => Session.IsAdmin;

    [ObservableProperty] private Option<string> _filter;
    partial void OnFilterChanged(Option<string> value) => Refresh();
    [ObservableProperty] private string _search = "";
    partial void OnSearchChanged(string value) => Refresh();
    [ObservableProperty] private RepairRow? _selected;
    partial void OnSelectedChanged(RepairRow? value)
    {
        Parts.Clear();
        Events.Clear();
        HistoryText = "";
        if (value is not null)
        {
            foreach (var p in RepairService.PartsOf(value.Order.Id)) Parts.Add(p);
            foreach (var e in RepairService.Events(value.Order.Id)) Events.Add(e);
            var o = value.Order;
            // A status outside StatusOptions, such as "delivered", matches nothing and falls back
            // to StatusOptions[0].
            NewStatus = StatusOptions.FirstOrDefault(s => s.Value == o.Status) ?? StatusOptions[0];
            StatusNote = "";
            EditDiagnosis = o.Diagnosis ?? "";
            // The "0.##" format drops trailing zeros: 150.00 shows as "150" and 12.50 as "12.5".
            EditLabor = o.Labor.ToString("0.##");
            EditEstimate = o.Estimate.ToString("0.##");
            EditTechnician = o.Technician ?? "";
            EditDue = o.DueDate;
            EditWarranty = o.WarrantyDays.ToString();
            EditType = o.DeviceType;
            EditBrand = o.Brand ?? "";
            EditModel = o.Model ?? "";
            EditSerial = o.Serial ?? "";
            EditProblem = o.Problem;
            EditAccessories = o.Accessories ?? "";
            EditCondition = o.ConditionNotes ?? "";
            EditNotes = o.Notes ?? "";
            // Pre-fills the amount due at delivery, floored at zero. With a total of 500 and a
            // deposit of 200 it shows "300"; with a deposit of 600 it shows "0".
            DeliverPaid = Math.Max(0m, RepairService.Total(o.Id) - o.Deposit).ToString("0.##");
            Returned = false;

            // Previous orders for the same serial, excluding this order's id. Each entry gets a
            // warranty note only while WarrantyUntil is today or later.
            var history = RepairService.History(o.Serial, o.Id);
            if (history.Count > 0)
                HistoryText = L.T("صيانات سابقة لنفس الجهاز: ")
                              + string.Join(" — ", history.Select(h => $"{h.Number} ({h.ReceivedAt:yyyy/MM/dd})"
                                  + (h.WarrantyUntil is {} w && w >= DateTime.Today
                                      ? " " + L.F("ضمان ساري لحد {0:yyyy/MM/dd}", w) : "")));
        }
        // These are computed properties with no generated change notification, so the view learns
        // of new values only through these explicit calls.
        foreach (var p in new[] { nameof(HasSelected), nameof(IsOpen), nameof(SelectedInfo), nameof(Total) })
            OnPropertyChanged(p);
    }

    public bool HasSelected => Selected != null;
    public bool IsOpen => Selected?.IsOpen == true;
    /// <summary>
    /// Asks the service on every read, so each binding refresh queries the current parts and labour
    /// total.
    /// </summary>
    public decimal Total => Selected is null ? 0 : RepairService.Total(Selected.Order.Id);
    public string SelectedInfo
    {
        get
        {
            if (Selected is null) return "";
            var o = Selected.Order;
            var lines = new List<string>
            {
                $"{o.Number} — {Selected.CustomerName} — {Selected.CustomerPhone}",
                L.F("العطل: {0}", o.Problem),
            };
            if (!string.IsNullOrWhiteSpace(o.Serial)) lines.Add(L.F("السيريال / IMEI: {0}", o.Serial));
            if (!string.IsNullOrWhiteSpace(o.Accessories)) lines.Add(L.F("المشتملات: {0}", o.Accessories));
            if (!string.IsNullOrWhiteSpace(o.ConditionNotes)) lines.Add(L.F("حالة الجهاز: {0}", o.ConditionNotes));
            lines.Add(L.F("الاستلام {0:yyyy/MM/dd HH:mm} — ميعاد التسليم {1}", o.ReceivedAt, Selected.DueText));
            // The amount due uses the same zero floor as DeliverPaid, so the summary line and the
            // pre-filled payment agree.
            lines.Add(L.F("العربون {0:N2} — قطع الغيار + المصنعية {1:N2} — المطلوب عند التسليم {2:N2} {3}",
                o.Deposit, Total, Math.Max(0, Total - o.Deposit), AppSettings.Currency));
            if (o.WarrantyUntil is { } w)
                lines.Add(L.F("الضمان لحد {0:yyyy/MM/dd}", w) + (w >= DateTime.Today ? " ✓" : ""));
            return string.Join("\n", lines);
        }
    }
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private string _historyText = "";

    // ---------------- استقبال جهاز جديد ----------------
    [ObservableProperty] private Customer? _newCustomer;
    /// <summary>
    /// IsNewCustomer drives the free-text name and phone inputs used when no existing customer is
    /// chosen. Its notification is raised here because it depends on NewCustomer.
    /// </summary>
    partial void OnNewCustomerChanged(Customer? value) => OnPropertyChanged(nameof(IsNewCustomer));
    [ObservableProperty] private string _newName = "";
    [ObservableProperty] private string _newPhone = "";
    [ObservableProperty] private string _newType = "";
    [ObservableProperty] private string _newBrand = "";
    [ObservableProperty] private string _newModel = "";
    [ObservableProperty] private string _newSerial = "";
    [ObservableProperty] private string _newProblem = "";
    [ObservableProperty] private string _newAccessories = "";
    [ObservableProperty] private string _newCondition = "";
    [ObservableProperty] private string _newEstimate = "";
    [ObservableProperty] private string _newTechnician = "";
    [ObservableProperty] private DateTime? _newDue;
    [ObservableProperty] private string _newDeposit = "";
    [ObservableProperty] private Option<PaymentMethod>? _method;
    public bool IsNewCustomer => NewCustomer is null;

    [RelayCommand]
    private void Create()
    {
        RepairOrder? order = null;
        // order is assigned inside the lambda. It is only dereferenced after Guard.Run returns
        // true, which is why the null-forgiving use below is acceptable. On failure every input is
        // kept so the user can correct it.
        if (!Guard.Run(() => order = RepairService.Create(new RepairService.NewRepair
        {
            CustomerId = NewCustomer?.Id,
            CustomerName = NewName,
            CustomerPhone = NewPhone,
            DeviceType = NewType,
            Brand = NewBrand,
            Model = NewModel,
            Serial = NewSerial,
            Problem = NewProblem,
            Accessories = NewAccessories,
            ConditionNotes = NewCondition,
            Estimate = Num.Parse(NewEstimate),
            Technician = NewTechnician,
            DueDate = NewDue,
            Deposit = Num.Parse(NewDeposit),
            Method = Method?.Value ?? PaymentMethod.Cash,
        }))) return;
        NewCustomer = null;
        NewName = NewPhone = NewType = NewBrand = NewModel = NewSerial = "";
        NewProblem = NewAccessories = NewCondition = NewEstimate = NewTechnician = NewDeposit = "";
        NewDue = null;
        // Clearing the search and resetting to the first filter makes the new open order visible.
        // Each also triggers a Refresh of its own.
        Search = "";
        Filter = Filters[0];
        // Passing the new id keeps it selected even though nothing was selected before.
        Refresh(order!.Id);
        // PrintReceipt works on Selected, so it prints only if Refresh found the new order among
        // the rows.
        if (Dialogs.Confirm(L.F("تم استلام الجهاز — أمر صيانة {0}. طباعة إيصال الاستلام؟", order.Number)))
            PrintReceipt();
    }

    // ---------------- حفظ بيانات الأمر ----------------
    [ObservableProperty] private string _editDiagnosis = "";
    [ObservableProperty] private string _editLabor = "";
    [ObservableProperty] private string _editEstimate = "";
    [ObservableProperty] private string _editTechnician = "";
    [ObservableProperty] private DateTime? _editDue;
    [ObservableProperty] private string _editWarranty = "";
    [ObservableProperty] private string _editType = "";
    [ObservableProperty] private string _editBrand = "";
    [ObservableProperty] private string _editModel = "";
    [ObservableProperty] private string _editSerial = "";
    [ObservableProperty] private string _editProblem = "";
    [ObservableProperty] private string _editAccessories = "";
    [ObservableProperty] private string _editCondition = "";
    [ObservableProperty] private string _editNotes = "";

    [RelayCommand]
    private void SaveEdit()
    {
        if (Selected is null) return;
        var o = Selected.Order;
        // Carries only the Id and the editable fields. Status, deposit, customer and dates are not
        // set on this object.
        var input = new RepairOrder
        {
            Id = o.Id,
            DeviceType = EditType, Brand = EditBrand, Model = EditModel, Serial = EditSerial,
            Problem = EditProblem, Accessories = EditAccessories, ConditionNotes = EditCondition,
            Diagnosis = EditDiagnosis,
            Estimate = Num.Parse(EditEstimate),
            Labor = Num.Parse(EditLabor),
            Technician = EditTechnician,
            DueDate = EditDue,
            WarrantyDays = (int)Num.Parse(EditWarranty),
            Notes = EditNotes,
        };
        if (!Guard.Run(() => RepairService.Update(input))) return;
        Refresh();
    }

    // ---------------- تغيير الحالة ----------------
    [ObservableProperty] private Option<string>? _newStatus;
    [ObservableProperty] private string _statusNote = "";

    [RelayCommand]
    private void ChangeStatus()
    {
        if (Selected is null || NewStatus is null) return;
        if (!Guard.Run(() => RepairService.SetStatus(Selected.Order.Id, NewStatus.Value, StatusNote))) return;
        // Refresh can drop the order when it no longer matches the current filter, for example
        // moving from "approval" to "ready" while filtering on "approval". WhatsApp needs
        // Selected, hence the null check below.
        Refresh();
        if (NewStatus?.Value == "ready" && Selected is not null
            && Dialogs.Confirm(L.T("الجهاز جاهز — تبعت للعميل على واتساب؟")))
            WhatsApp();
    }

    // ---------------- قطع الغيار ----------------
    [ObservableProperty] private Product? _partProduct;
    [ObservableProperty] private string _partQty = "1";
    [ObservableProperty] private string _partPrice = "";
    /// <summary>
    /// Picking a product pre-fills its sell price. Clearing the product also clears the price.
    /// </summary>
    partial void OnPartProductChanged(Product? value) => PartPrice = value?.SellPrice.ToString("0.##") ?? "";

    [RelayCommand]
    private void AddPart()
    {
        if (Selected is null) return;
        if (PartProduct is null) { Dialogs.Error(L.T("اختار الصنف")); return; }
        // A blank price field sends null rather than zero, so the service decides the price.
        decimal? price = string.IsNullOrWhiteSpace(PartPrice) ? null : Num.Parse(PartPrice);
        if (!Guard.Run(() => RepairService.AddPart(Selected.Order.Id, PartProduct.Id, Num.Parse(PartQty),
                price)))
            return;
        // Clearing PartProduct also empties PartPrice through OnPartProductChanged, which readies
        // the form for the next part.
        PartProduct = null;
        PartQty = "1";
        Refresh();
    }

    [RelayCommand]
    private void RemovePart(RepairPartRow? p)
    {
        if (Selected is null || p is null) return;
        // The row arrives as the command parameter from the parts list. A null row or no selection
        // does nothing.
        if (Guard.Run(() => RepairService.RemovePart(Selected.Order.Id, p.Part.Id))) Refresh();
    }

    // ---------------- التسليم / الاسترجاع ----------------
    [ObservableProperty] private string _deliverPaid = "";
    [ObservableProperty] private bool _returned;

    [RelayCommand]
    private void Deliver()
    {
        if (Selected is null) return;
        // Returned switches the confirmation text and is passed to the service as the returned
        // flag.
        if (!Dialogs.Confirm(Returned
            ? L.T("تسليم الجهاز من غير إصلاح؟ الفاتورة هتبقى بالمصنعية بس كرسوم فحص.")
            : L.T("تسليم الجهاز وإصدار الفاتورة؟")))
            return;
        Invoice? inv = null;
        // The id is captured before the call so it can be used to re-select the order after
        // Refresh.
        var id = Selected.Order.Id;
        if (!Guard.Run(() => inv = RepairService.Deliver(id, Num.Parse(DeliverPaid),
                Method?.Value ?? PaymentMethod.Cash, returned: Returned)))
            return;
        Refresh(id);
        // A null invoice is a normal outcome, not a failure. The user then gets an information
        // message instead of a print prompt.
        if (inv is not null && Dialogs.Confirm(L.F("تم التسليم — فاتورة {0}. طباعة الفاتورة؟", inv.Number)))
            Guard.Run(() => PrintService.PrintInvoice(SalesService.GetInvoice(inv.Id)));
        else if (inv is null)
            Dialogs.Info(L.T("تم التسليم من غير فاتورة — لو العميل دفع عربون فهو رصيد له في حسابه (رجّعه من شاشة العملاء)."));
    }

    // ---------------- الطباعة ----------------
    [RelayCommand]
    private void PrintReceipt()
    {
        if (Selected is null) return;
        // Reloads the row by id instead of using Selected, so the receipt reflects the stored
        // order and its current parts.
        var row = RepairService.Get(Selected.Order.Id);
        Guard.Run(() => PrintService.PrintRepairReceipt(row, RepairService.PartsOf(row.Order.Id)));
    }

    [RelayCommand]
    private void WhatsApp()
    {
        if (Selected is null) return;
        var row = RepairService.Get(Selected.Order.Id);
        var link = string.IsNullOrWhiteSpace(row.CustomerPhone)
            ? null : DailySummary.WhatsAppLink(row.CustomerPhone, RepairService.MessageText(row));
        if (link is null) { Dialogs.Error(L.T("العميل مالوش رقم موبايل")); return; }
        // UseShellExecute makes the operating system open the link with its default handler rather
        // than treating it as an executable.
        Guard.Run(() => Process.Start(new ProcessStartInfo(link) { UseShellExecute = true }));
    }

    // ---------------- إعدادات عامة ----------------
    [ObservableProperty] private string _warrantyDays = AppSettings.RepairWarrantyDays.ToString();
    [ObservableProperty] private string _terms = string.IsNullOrWhiteSpace(AppSettings.RepairTerms)
        ? RepairService.DefaultTerms : AppSettings.RepairTerms;

    [RelayCommand]
    private void SaveSettings()
    {
        if (!Session.IsAdmin) return;
        // Limits the default warranty to 0–3650 days: "5000" is saved as 3650 and "-3" as 0.
        AppSettings.RepairWarrantyDays = Math.Clamp((int)Num.Parse(WarrantyDays), 0, 3650);
        var t = Terms.Trim();
        // Text equal to the built-in default is stored as empty. On a later load the _terms
        // initializer then falls back to DefaultTerms, so stored text is only kept when it
        // differs.
        AppSettings.RepairTerms = t == RepairService.DefaultTerms ? "" : t;
        Dialogs.Info(L.T("تم حفظ الإعدادات"));
    }

    // ---------------- التحميل ----------------
    private void Refresh(int? keep = null)
    {
        // An explicit id wins over the current selection. The current selection, if any, is the
        // fallback.
        var remember = keep ?? Selected?.Order.Id;
        Rows.Clear();
        var f = Filter?.Value ?? "open";
        var openOnly = f == "open";
        // "open" asks for open orders with no status; "all" asks for everything with no status.
        // Any other key is passed through as the status to match.
        var status = f is "open" or "all" ? null : f;
        foreach (var r in RepairService.List(openOnly, status, Search))
            Rows.Add(r);
        // If the remembered order is no longer in the filtered rows, Selected becomes null and the
        // detail panel clears.
        Selected = remember is { } id ? Rows.FirstOrDefault(r => r.Order.Id == id) : null;

        var counts = RepairService.Counts();
        // The late count comes from a separate open-only list with no search, so the summary
        // ignores the current filter and search.
        var late = RepairService.List(true, null, null).Count(r => r.Late);
        Summary = L.F("في المحل: {0} جهاز — جاهز للتسليم: {1} — متأخر: {2} — مستني موافقة أو قطع: {3}",
            RepairService.OpenStatuses.Sum(s => counts[s]), counts["ready"], late,
            counts["approval"] + counts["parts"]);
    }
}
