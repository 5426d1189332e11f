/*
 * Backs the rentals screen by holding the lists, filters and form fields it binds to, and by
 * passing each user action to RentalService and related services. Each command checks that what it
 * needs is selected, runs the service call inside Guard.Run, and on success reloads the affected
 * lists. The Refresh methods rebuild a collection from the service and then reselect the previous
 * item by id. Setting a selection fires a generated change handler that fills the matching form
 * and raises the computed properties that depend on it. The constructor sets the picker defaults,
 * calls RentalService.SyncAll and only then loads every list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Seldazo.App.Infrastructure;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Security;
using Seldazo.Core.Services;
using static Seldazo.App.Infrastructure.Dialogs;

namespace Seldazo.App.ViewModels;

/// <summary>The rentals module: dashboard of due bills and expiring contracts, units with their
/// costs, leases with extra charges billed on the tenant, invoicing of due bills on the customer
/// account, deposits, end/renew/cancel settlement, printed contract and WhatsApp messages,
/// maintenance log and a per-unit profit report.</summary>
public partial class RentalsViewModel : ObservableObject
{
    /// <summary>
    /// Computed once per read and never raised, so it reflects Session.IsAdmin as it was when the
    /// view bound to it.
    /// </summary>
    public bool CanSettings => Session.IsAdmin;

    /// <summary>
    /// Dashboard rows rebuilt by RefreshDash from RentalService.DueList and the stats' Expiring
    /// list.
    /// </summary>
    public ObservableCollection<RentBillRow> DueRows { get; } = new();
    public ObservableCollection<RentContractRow> Expiring { get; } = new();

    // Units
    public ObservableCollection<RentUnitRow> Units { get; } = new();
    public ObservableCollection<RentContractRow> Contracts { get; } = new();
    /// <summary>
    /// Bills of the selected contract only, reloaded in OnSelectedContractChanged; ContractInfo
    /// sums these rows.
    /// </summary>
    public ObservableCollection<RentBillRow> Bills { get; } = new();
    public ObservableCollection<RentMaintRow> Maints { get; } = new();
    /// <summary>
    /// Cost records of the selected unit, reloaded in OnSelectedUnitChanged; UnitInfo totals them.
    /// </summary>
    public ObservableCollection<RentCost> UnitCosts { get; } = new();
    public ObservableCollection<RentProfitRow> Profit { get; } = new();

    /// <summary>
    /// These picker lists are built once at construction from RentalService's fixed lists and never
    /// rebuilt.
    /// </summary>
    public List<Option<string>> KindOptions { get; } = RentalService.Kinds.Select(k => new Option<string>(k, RentalService.KindName(k))).ToList();
    public List<Option<string>> PeriodOptions { get; } = RentalService.Periods.Select(p => new Option<string>(p, RentalService.PeriodName(p))).ToList();
    public List<Option<string>> BillingOptions { get; } = new()
    {
        new Option<string>("periodic", L.T("كل فترة")), new Option<string>("upfront", L.T("مقدّم مرة واحدة"))
    };
    /// <summary>
    /// An empty-value option is placed ahead of the service's statuses; the constructor selects it,
    /// and its value is passed to RentalService.Units as the status filter.
    /// </summary>
    public List<Option<string>> UnitStatusFilter { get; } = new[] { new Option<string>("", L.T("كل الحالات")) }
        .Concat(RentalService.UnitStatuses.Select(s => new Option<string>(s, RentalService.UnitStatusName(s)))).ToList();
    /// <summary>
    /// The order matters: the constructor and CreateContract select index 0, and OpenExpiring
    /// selects the last entry.
    /// </summary>
    public List<Option<string>> ContractFilter { get; } = new()
    {
        new Option<string>("active", L.T("السارية")), new Option<string>("ended", L.T("المنتهية")),
        new Option<string>("cancelled", L.T("الملغية")), new Option<string>("", L.T("الكل"))
    };
    /// <summary>
    /// Rent bills are left out because extra charges are added by kind; the constructor takes index
    /// 0, so BillKinds must hold at least one kind besides rent.
    /// </summary>
    public List<Option<string>> ChargeKinds { get; } = RentalService.BillKinds.Where(k => k != "rent")
        .Select(k => new Option<string>(k, RentalService.BillKindName(k))).ToList();
    public List<Option<string>> PriorityOptions { get; } = RentalService.Priorities.Select(p => new Option<string>(p, RentalService.PriorityName(p))).ToList();
    public List<Option<string>> MaintFilter { get; } = new()
    {
        new Option<string>("open", L.T("المفتوحة")), new Option<string>("done", L.T("اتعملت")),
        new Option<string>("cancelled", L.T("اتلغت")), new Option<string>("", L.T("الكل"))
    };
    public List<Option<string>> MaintStatusOptions { get; } = RentalService.MaintStatuses.Select(s => new Option<string>(s, RentalService.MaintStatusName(s))).ToList();
    public List<Option<PaymentMethod>> Methods { get; } = Options.PaymentMethods;
    /// <summary>
    /// This is not an observable property, so CreateContract reassigns the list and raises the
    /// change itself; PrintContract looks up the national id here.
    /// </summary>
    public List<Customer> Customers { get; private set; } = CustomerService.GetSummaries().Select(s => s.Customer).OrderBy(c => c.Name).ToList();
    /// <summary>
    /// Non-inactive units for the new-contract and maintenance pickers, filled from the unfiltered
    /// unit list in RefreshUnits.
    /// </summary>
    public ObservableCollection<RentUnit> UnitChoices { get; } = new();

    [ObservableProperty] private int _tabIndex;
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private string _kpis = "";
    [ObservableProperty] private RentBillRow? _selectedDue;
    [ObservableProperty] private Option<PaymentMethod>? _method;
    [ObservableProperty] private Option<string>? _unitStatus;

    // Unit form
    [ObservableProperty] private string _unitSearch = "";
    [ObservableProperty] private RentUnitRow? _selectedUnit;
    [ObservableProperty] private string _uName = "";
    [ObservableProperty] private string _uCode = "";
    [ObservableProperty] private Option<string>? _uKind;
    [ObservableProperty] private string _uLocation = "";
    [ObservableProperty] private string _uDescription = "";
    [ObservableProperty] private string _uRate = "";
    [ObservableProperty] private Option<string>? _uPeriod;
    [ObservableProperty] private string _uDeposit = "";
    [ObservableProperty] private string _uNotes = "";
    [ObservableProperty] private bool _uInactive;
    [ObservableProperty] private string _costAmount = "";
    [ObservableProperty] private string _costDesc = "";
    [ObservableProperty] private bool _costCharge;

    // Contracts
    [ObservableProperty] private Option<string>? _contractStatus;
    [ObservableProperty] private string _contractSearch = "";
    [ObservableProperty] private RentContractRow? _selectedContract;
    [ObservableProperty] private RentBillRow? _selectedBill;
    [ObservableProperty] private string _billPaid = "";
    [ObservableProperty] private string _depositAmount = "";
    [ObservableProperty] private Option<string>? _chargeKind;
    [ObservableProperty] private string _chargeAmount = "";
    [ObservableProperty] private string _chargeDesc = "";

    /// <summary>
    /// Default renewal count, replaced by a value based on the period whenever a contract is
    /// selected.
    /// </summary>
    [ObservableProperty] private string _renewCount = "12";
    [ObservableProperty] private string _renewRent = "";
    [ObservableProperty] private DateTime? _endDate;
    [ObservableProperty] private string _endRefund = "";
    [ObservableProperty] private string _endApplied = "0";
    [ObservableProperty] private string _endKept = "0";
    [ObservableProperty] private string _checkoutNotes = "";

    // New contract
    [ObservableProperty] private RentUnit? _nUnit;
    [ObservableProperty] private Customer? _nCustomer;
    [ObservableProperty] private string _nName = "";
    [ObservableProperty] private string _nPhone = "";
    [ObservableProperty] private string _nNationalId = "";
    [ObservableProperty] private DateTime? _nStart = DateTime.Today;
    [ObservableProperty] private DateTime? _nEnd;
    [ObservableProperty] private string _nCount = "12";
    [ObservableProperty] private Option<string>? _nPeriod;
    [ObservableProperty] private string _nRent = "";
    [ObservableProperty] private Option<string>? _nBilling;
    [ObservableProperty] private string _nDeposit = "";
    [ObservableProperty] private string _nDepositPaid = "";
    [ObservableProperty] private string _nFirstPaid = "";
    [ObservableProperty] private string _nCheckin = "";
    [ObservableProperty] private string _nNotes = "";

    /// <summary>
    /// Raised from OnNCustomerChanged because it is computed, not generated.
    /// </summary>
    public bool IsNewCustomer => NCustomer == null;

    // Maintenance
    [ObservableProperty] private Option<string>? _maintStatus;
    [ObservableProperty] private RentMaintRow? _selectedMaint;
    [ObservableProperty] private RentUnit? _mUnit;
    [ObservableProperty] private string _mTitle = "";
    [ObservableProperty] private string _mDetails = "";
    [ObservableProperty] private Option<string>? _mPriority;
    [ObservableProperty] private string _mReportedBy = "";
    [ObservableProperty] private string _mAssignee = "";
    [ObservableProperty] private bool _mBlocks;
    [ObservableProperty] private Option<string>? _mNewStatus;

    // Profitability
    [ObservableProperty] private DateTime? _profitFrom = new DateTime(DateTime.Today.Year, 1, 1);
    [ObservableProperty] private DateTime? _profitTo = DateTime.Today;
    [ObservableProperty] private string _profitSummary = "";

    // Settings
    [ObservableProperty] private string _terms = RentalService.Terms;

    /// <summary>
    /// These flags are computed, so the selection change handlers raise them by name.
    /// </summary>
    public bool HasUnit => SelectedUnit != null;
    public bool HasContract => SelectedContract != null;
    public bool ContractActive => SelectedContract?.Contract.Status == "active";
    public bool HasMaint => SelectedMaint != null;

    public string UnitFormTitle => SelectedUnit == null ? L.T("إضافة وحدة") : L.F("تعديل {0}", SelectedUnit.Unit.Name);
    public string ContractInfo
    {
        get
        {
            if (SelectedContract == null) return "";
            var c = SelectedContract.Contract;
            decimal bal = CustomerService.GetBalance(c.CustomerId);
            // Only bills still marked due whose due date is today or earlier count; for example,
            // due bills of 1000 yesterday and 1000 next week give 1000. Bills must already hold
            // this contract's rows, which OnSelectedContractChanged loads before raising
            // ContractInfo.
            decimal due = Bills.Where(b => b.Bill.Status == "due" && b.Bill.DueDate <= DateTime.Today).Sum(b => b.Bill.Amount);
            var lines = new List<string>
            {
                $"{c.Number} — {SelectedContract.UnitName} — {SelectedContract.CustomerName} {SelectedContract.CustomerPhone}",
                L.F("المدة {0} — الإيجار {1} — {2}",
                    SelectedContract.PeriodText, SelectedContract.RentText,
                    c.Billing == "upfront" ? L.T("مقدّم مرة واحدة") : RentalService.PeriodName(c.Period)),
                L.F("المستحق ولسه متفوترش {0:N2} — رصيد المستأجر (عليه) {1:N2} {2}", due, bal, AppSettings.Currency),
                L.F("التأمين: متفق {0:N2} — اتدفع {1:N2} — مع المحل {2:N2}", c.Deposit, c.DepositPaid, c.DepositHeld),
            };
            // The settlement line is shown only after some part of the deposit has been refunded,
            // applied or kept.
            if (c.DepositRefunded + c.DepositApplied + c.DepositKept > 0)
                lines.Add(L.F("تسوية التأمين: اترد {0:N2} — من المديونية {1:N2} — للتلفيات {2:N2}",
                    c.DepositRefunded, c.DepositApplied, c.DepositKept));
            if (!string.IsNullOrWhiteSpace(c.CheckinNotes)) lines.Add(L.T("عند التسليم:") + " " + c.CheckinNotes);
            if (!string.IsNullOrWhiteSpace(c.CheckoutNotes)) lines.Add(L.T("عند الاستلام:") + " " + c.CheckoutNotes);
            return string.Join("\n", lines);
        }
    }
    /// <summary>
    /// Entries that come out empty, such as the tenant line when the unit has no tenant, are
    /// filtered out before joining. A non-null Tenant is taken to mean that Contract is set.
    /// </summary>
    public string UnitInfo => SelectedUnit == null ? "" : string.Join("\n", new[]
    {
        $"{SelectedUnit.Unit.Name} — {SelectedUnit.KindText} — {SelectedUnit.StatusText}",
        SelectedUnit.Unit.Location + " — " + SelectedUnit.RateText + " — " + L.F("التأمين {0:N2}", SelectedUnit.Unit.Deposit),
        SelectedUnit.Tenant != null ? L.F("المستأجر: {0} (لحد {1:yyyy/MM/dd})", SelectedUnit.Tenant, SelectedUnit.Contract!.EndDate) : "",
        L.F("مصاريف الوحدة: {0:N2}", UnitCosts.Sum(k => k.Amount)),
    }.Where(x => x != ""));

    /// <summary>
    /// Setting UnitStatus, ContractStatus and MaintStatus here already fires their change handlers,
    /// which load lists before SyncAll runs. RefreshAll then reloads everything after the sync.
    /// </summary>
    public RentalsViewModel()
    {
        Method = Methods[0];
        UnitStatus = UnitStatusFilter[0];
        ContractStatus = ContractFilter[0];
        MaintStatus = MaintFilter[0];
        ChargeKind = ChargeKinds[0];
        // Index 1 is the default priority, here and in NewMaint and OnSelectedMaintChanged, so
        // Priorities needs at least two entries.
        MPriority = PriorityOptions[1];
        // First throws if no period has the value month.
        NPeriod = PeriodOptions.First(p => p.Value == "month");
        NBilling = BillingOptions[0];
        ClearUnit();
        RentalService.SyncAll();
        RefreshAll();
    }

    private void RefreshAll()
    {
        RefreshDash();
        RefreshUnits();
        RefreshContracts();
        RefreshMaints();
        RefreshProfit();
    }

    private void RefreshDash()
    {
        DueRows.Clear();
        foreach (var b in RentalService.DueList(7)) DueRows.Add(b);
        var s = RentalService.GetStats();
        Expiring.Clear();
        foreach (var c in s.Expiring) Expiring.Add(c);
        Summary = L.F("{0} وحدة — الإشغال {1}% — فاضية {2} — متأخرات متفوترتش {3:N2} — صيانة مفتوحة {4}",
            s.Total, s.Occupancy, s.Units["available"], s.Overdue, s.MaintOpen);
        Kpis = L.F("مؤجرة {0} · محجوزة {1} · تحت الصيانة {2} · موقوفة {3} — مستحق باقي الشهر {4:N2} — تأمينات مع المحل {5:N2} {6}",
            s.Units["rented"], s.Units["reserved"], s.Units["maintenance"], s.Units["inactive"],
            s.DueMonth, s.Deposits, AppSettings.Currency);
    }

    private void RefreshUnits()
    {
        int? keep = SelectedUnit?.Unit.Id;
        Units.Clear();
        foreach (var u in RentalService.Units(UnitStatus?.Value, UnitSearch))
            Units.Add(u);
        // The rows are new objects, so the old selection is found again by id. Assigning it reruns
        // OnSelectedUnitChanged, which refills the unit form and its costs from fresh data. If the
        // unit no longer passes the filter, the selection becomes null.
        SelectedUnit = keep == null ? null : Units.FirstOrDefault(u => u.Unit.Id == keep);

        int? keepN = NUnit?.Id, keepM = MUnit?.Id;
        UnitChoices.Clear();
        foreach (var u in RentalService.Units().Where(u => u.Unit.Status != "inactive"))
            UnitChoices.Add(u.Unit);
        // Assigning a fresh instance reruns OnNUnitChanged, which reloads rent, deposit and period
        // from the unit and replaces typed values. A unit that has turned inactive drops out, so
        // these fields become null.
        NUnit = UnitChoices.FirstOrDefault(u => u.Id == keepN);
        MUnit = UnitChoices.FirstOrDefault(u => u.Id == keepM);
    }

    private void RefreshContracts(int? keep = null)
    {
        // An explicit id wins over the current selection, so callers can move the selection to a
        // contract such as a newly created one.
        int? k = keep ?? SelectedContract?.Contract.Id;
        Contracts.Clear();
        foreach (var c in RentalService.Contracts(ContractStatus?.Value, ContractSearch))
            Contracts.Add(c);
        SelectedContract = k == null ? null : Contracts.FirstOrDefault(c => c.Contract.Id == k);
        // When the filter hides the wanted contract, for example one just ended while the active
        // filter is on, it is fetched by id and inserted at the top so it stays selected.
        if (k != null && SelectedContract == null)
        {
            var fresh = RentalService.Contracts("", null, 0, k.Value).FirstOrDefault();
            if (fresh != null) { Contracts.Insert(0, fresh); SelectedContract = fresh; }
        }
    }

    private void RefreshMaints()
    {
        int? k = SelectedMaint?.Maint.Id;
        Maints.Clear();
        // A null filter falls back to open records.
        foreach (var m in RentalService.MaintList(MaintStatus?.Value ?? "open"))
            Maints.Add(m);
        SelectedMaint = k == null ? null : Maints.FirstOrDefault(m => m.Maint.Id == k);
    }

    [RelayCommand]
    private void ClearUnit()
    {
        // Clearing the selection first runs OnSelectedUnitChanged with null, which empties
        // UnitCosts and raises HasUnit and UnitFormTitle before the fields are blanked.
        SelectedUnit = null;
        UName = UCode = ULocation = UDescription = URate = UDeposit = UNotes = "";
        UKind = KindOptions.First(k => k.Value == "apartment");
        UPeriod = PeriodOptions.First(p => p.Value == "month");
        UInactive = false;
    }

    [RelayCommand]
    private void SaveUnit()
    {
        // Id 0 marks a new unit. Blank or unparsable numbers go through Num.Parse, and missing
        // picks fall back to the other kind and the month period.
        var input = new RentUnit
        {
            Id = SelectedUnit?.Unit.Id ?? 0,
            Name = UName, Code = UCode, Kind = UKind?.Value ?? "other",
            Location = ULocation, Description = UDescription,
            Rate = Num.Parse(URate), RatePeriod = UPeriod?.Value ?? "month",
            Deposit = Num.Parse(UDeposit), Notes = UNotes,
        };
        RentUnit? saved = null;
        // The inactive flag is passed only for an existing unit; a new unit gets null. saved is
        // set inside the lambda and is only read after Guard.Run reports success.
        if (!Guard.Run(() => saved = RentalService.SaveUnit(input, input.Id > 0 ? UInactive : null))) return;
        RefreshUnits();
        SelectedUnit = Units.FirstOrDefault(u => u.Unit.Id == saved!.Id);
        RefreshDash();
        Info(L.T("تم حفظ الوحدة"));
    }

    [RelayCommand]
    private void RentSelectedUnit()
    {
        if (SelectedUnit == null) return;
        // A unit that is inactive is not among UnitChoices, so the new-contract unit stays empty.
        NUnit = UnitChoices.FirstOrDefault(u => u.Id == SelectedUnit.Unit.Id);
        TabIndex = 3;
    }

    [RelayCommand]
    private void AddCost()
    {
        if (SelectedUnit == null && SelectedMaint == null) return;
        // The unit comes from SelectedUnit when one is selected; otherwise it comes from the
        // selected maintenance record.
        int unitId = SelectedUnit?.Unit.Id ?? SelectedMaint!.Maint.UnitId;
        // The cost is linked to the maintenance record only while TabIndex is 4; on any other tab
        // it is recorded against the unit alone.
        int? maintId = TabIndex == 4 ? SelectedMaint?.Maint.Id : null;
        if (!Guard.Run(() => RentalService.AddCost(unitId, maintId, Num.Parse(CostAmount), DateTime.Today,
            CostDesc, Method?.Value ?? PaymentMethod.Cash, null, CostCharge))) return;
        CostAmount = CostDesc = "";
        CostCharge = false;
        // All lists are reloaded because the cost feeds unit costs, maintenance and the profit
        // report.
        RefreshAll();
        Info(L.T("تم تسجيل المصروف"));
    }

    private void AfterContractChange(int id)
    {
        // The contract goes first so the same contract stays selected and its bills reload through
        // the selection handler; units and dashboard follow because a contract change can alter
        // unit status and due amounts.
        RefreshContracts(id);
        RefreshUnits();
        RefreshDash();
    }

    [RelayCommand]
    private void InvoiceBill()
    {
        if (SelectedContract == null || SelectedBill == null) return;
        // The id is captured before the call because the refresh replaces SelectedContract with a
        // new row object.
        int cid = SelectedContract.Contract.Id;
        Invoice? inv = null;
        // BillPaid starts as the full bill amount from OnSelectedBillChanged; the user can lower
        // it before invoicing.
        if (!Guard.Run(() => inv = RentalService.InvoiceBill(SelectedBill.Bill.Id, Num.Parse(BillPaid),
            Method?.Value ?? PaymentMethod.Cash))) return;
        AfterContractChange(cid);
        // The invoice is read again through SalesService before printing; declining the prompt
        // only skips printing.
        if (inv != null && Confirm(L.F("تم إصدار الفاتورة {0}. طباعتها؟", inv.Number)))
            Guard.Run(() => PrintService.PrintInvoice(SalesService.GetInvoice(inv.Id)));
    }

    [RelayCommand]
    private void CollectDue()
    {
        if (SelectedDue == null) return;
        // Unlike InvoiceBill, no paid amount is passed; the service receives null.
        if (!Guard.Run(() => RentalService.InvoiceBill(SelectedDue.Bill.Id, null, Method?.Value ?? PaymentMethod.Cash))) return;
        RefreshAll();
    }

    [RelayCommand]
    private void IssueDue()
    {
        if (!Confirm(L.T("فوترة كل المستحق لحد النهارده على حساب المستأجرين؟"))) return;
        int n = 0;
        // n is the number of bills the service invoiced, shown in the confirmation message.
        if (!Guard.Run(() => n = RentalService.IssueDue())) return;
        RefreshAll();
        Info(L.F("اتفوتر {0} مستحق على حساب المستأجرين", n));
    }

    [RelayCommand]
    private void CollectDeposit()
    {
        if (SelectedContract == null) return;
        int cid = SelectedContract.Contract.Id;
        // DepositAmount is prefilled with the unpaid part of the agreed deposit; the user can edit
        // it.
        if (Guard.Run(() => RentalService.CollectDeposit(cid, Num.Parse(DepositAmount),
            Method?.Value ?? PaymentMethod.Cash))) AfterContractChange(cid);
    }

    [RelayCommand]
    private void AddCharge()
    {
        if (SelectedContract == null) return;
        int cid = SelectedContract.Contract.Id;
        if (!Guard.Run(() => RentalService.AddCharge(cid, ChargeKind?.Value ?? "extra",
            Num.Parse(ChargeAmount), ChargeDesc))) return;
        ChargeAmount = ChargeDesc = "";
        AfterContractChange(cid);
    }

    [RelayCommand]
    private void Renew()
    {
        if (SelectedContract == null) return;
        int cid = SelectedContract.Contract.Id;
        // A blank rent is passed as null rather than zero.
        decimal? rent = string.IsNullOrWhiteSpace(RenewRent) ? null : Num.Parse(RenewRent);
        // The count is cast to int, which truncates toward zero, so 2.9 becomes 2.
        if (Guard.Run(() => RentalService.Renew(cid, (int)Num.Parse(RenewCount), rent)))
            AfterContractChange(cid);
    }

    [RelayCommand]
    private void EndContract()
    {
        // Both the contract and an end date are required; OnSelectedContractChanged always sets
        // the date when a contract is selected.
        if (SelectedContract == null || EndDate == null) return;
        if (!Confirm(L.T("إنهاء العقد؟"))) return;
        int cid = SelectedContract.Contract.Id;
        // Refund, applied and kept amounts come from fields prefilled as the full held deposit, 0
        // and 0.
        if (Guard.Run(() => RentalService.End(cid, EndDate.Value, Num.Parse(EndRefund), Num.Parse(EndApplied),
            Num.Parse(EndKept), CheckoutNotes, Method?.Value ?? PaymentMethod.Cash)))
            AfterContractChange(cid);
    }

    [RelayCommand]
    private void CancelContract()
    {
        // The confirmation is shown only when a contract is selected, because the null check comes
        // first.
        if (SelectedContract == null || !Confirm(L.T("إلغاء العقد؟ المستحقات بتتلغي والتأمين بيترد كله."))) return;
        int cid = SelectedContract.Contract.Id;
        if (Guard.Run(() => RentalService.Cancel(cid, Method?.Value ?? PaymentMethod.Cash)))
            AfterContractChange(cid);
    }

    [RelayCommand]
    private void PrintContract()
    {
        if (SelectedContract == null) return;
        // The row is read again by id so the printout uses stored data, not the cached list row.
        var row = RentalService.ContractRow(SelectedContract.Contract.Id);
        var unit = RentalService.Unit(row.Contract.UnitId);
        // The national id comes from the cached Customers list and is null when the customer is
        // not in it. CreateContract reloads that list before calling this method.
        var cust = Customers.FirstOrDefault(c => c.Id == row.Contract.CustomerId);
        Guard.Run(() => PrintService.PrintRentContract(row, unit, cust?.NationalId,
            RentalService.Bills(row.Contract.Id)));
    }

    [RelayCommand]
    private void WhatsApp(string kind)
    {
        if (SelectedContract == null) return;
        var row = RentalService.ContractRow(SelectedContract.Contract.Id);
        // Only the kind expiry chooses the expiry message; any other argument gets the regular
        // one.
        var link = string.IsNullOrWhiteSpace(row.CustomerPhone) ? null
            : DailySummary.WhatsAppLink(row.CustomerPhone, RentalService.Message(row, kind == "expiry"));
        if (link == null) { Error(L.T("العميل مالوش رقم موبايل")); return; }
        // UseShellExecute makes the operating system open the link with its default handler.
        Guard.Run(() => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(link) { UseShellExecute = true }));
    }

    [RelayCommand]
    private void OpenExpiring(RentContractRow? row)
    {
        if (row == null) return;
        // The last filter entry is selected, which fires RefreshContracts; the explicit call after
        // it then selects the clicked contract by id.
        ContractStatus = ContractFilter[^1];
        RefreshContracts(row.Contract.Id);
        TabIndex = 2;
    }

    [RelayCommand]
    private void CreateContract()
    {
        if (NUnit == null) { Error(L.T("اختار الوحدة")); return; }
        RentContract? c = null;
        // Blank optional amounts, such as first payment, rent and deposit, become null instead of
        // zero; a blank deposit-paid field goes through Num.Parse.
        decimal? first = string.IsNullOrWhiteSpace(NFirstPaid) ? null : Num.Parse(NFirstPaid);
        if (!Guard.Run(() => c = RentalService.Create(new RentalService.NewContract
        {
            UnitId = NUnit.Id, CustomerId = NCustomer?.Id, CustomerName = NName, CustomerPhone = NPhone,
            NationalId = NNationalId, StartDate = NStart ?? DateTime.Today, EndDate = NEnd,
            Count = (int)Num.Parse(NCount), Period = NPeriod?.Value,
            Rent = string.IsNullOrWhiteSpace(NRent) ? null : Num.Parse(NRent),
            Billing = NBilling?.Value ?? "periodic",
            Deposit = string.IsNullOrWhiteSpace(NDeposit) ? null : Num.Parse(NDeposit),
            CheckinNotes = NCheckin, Notes = NNotes,
            DepositPaid = Num.Parse(NDepositPaid), FirstPaid = first,
            Method = Method?.Value ?? PaymentMethod.Cash,
        }))) return;
        // NUnit is cleared first; its handler returns early on null, so the rent and deposit
        // fields it would fill stay blank.
        NUnit = null; NCustomer = null; NName = NPhone = NNationalId = NRent = NDeposit = NDepositPaid = NFirstPaid = NCheckin = NNotes = "";
        NEnd = null; NCount = "12";
        // The customer list is rebuilt and raised by hand because Customers is a plain property.
        Customers = CustomerService.GetSummaries().Select(s => s.Customer).OrderBy(x => x.Name).ToList();
        OnPropertyChanged(nameof(Customers));
        // Resetting the filter fires RefreshContracts. AfterContractChange then selects the new
        // contract, so PrintContract below prints it.
        ContractStatus = ContractFilter[0];
        AfterContractChange(c!.Id);
        TabIndex = 2;
        if (Confirm(L.F("تم حفظ العقد {0}. طباعة العقد؟", c.Number))) PrintContract();
    }

    partial void OnSelectedContractChanged(RentContractRow? value)
    {
        Bills.Clear();
        if (value != null)
        {
            foreach (var b in RentalService.Bills(value.Contract.Id)) Bills.Add(b);
            var c = value.Contract;
            // Only the unpaid part is suggested: a deposit of 5000 with 2000 paid gives 3000, and
            // an overpaid deposit gives 0.
            decimal depositOwed = Math.Max(0, c.Deposit - c.DepositPaid);
            DepositAmount = depositOwed.ToString("0.##");
            RenewRent = "";
            // The renewal count depends on the period, for example 12 for a monthly contract or 2
            // for half-yearly; unlisted periods get 1.
            RenewCount = c.Period switch { "day" => "7", "week" => "4", "month" => "12", "quarter" => "4", "half" => "2", _ => "1" };
            // Today is used only while the contract is running. A contract that has not started
            // yet, or one already past its end, defaults to its end date. For a contract running
            // from day 1 to day 365, viewing it on day 100 gives day 100, and on day 400 gives day
            // 365.
            EndDate = DateTime.Today < c.EndDate ? (DateTime.Today >= c.StartDate ? DateTime.Today : c.EndDate) : c.EndDate;
            // The settlement form defaults to refunding the whole held deposit, with nothing
            // applied to debt or kept.
            EndRefund = c.DepositHeld.ToString("0.##");
            EndApplied = EndKept = "0"; CheckoutNotes = "";
        }
        // These are raised after Bills reload, so ContractInfo sums the new contract's bills.
        foreach (var p in new[] { nameof(HasContract), nameof(ContractActive), nameof(ContractInfo) }) OnPropertyChanged(p);
    }

    /// <summary>
    /// The paid field is prefilled with the full bill amount, or cleared when no bill is selected.
    /// </summary>
    partial void OnSelectedBillChanged(RentBillRow? value) => BillPaid = value?.Bill.Amount.ToString("0.##") ?? "";

    partial void OnNUnitChanged(RentUnit? value)
    {
        if (value == null) return;
        NRent = value.Rate.ToString("0.##");
        NDeposit = value.Deposit.ToString("0.##");
        // If the unit's rate period is not an option, the previously chosen period stays.
        NPeriod = PeriodOptions.FirstOrDefault(p => p.Value == value.RatePeriod) ?? NPeriod;
    }

    partial void OnNCustomerChanged(Customer? value) => OnPropertyChanged(nameof(IsNewCustomer));

    partial void OnMaintStatusChanged(Option<string>? value) => RefreshMaints();
    partial void OnSelectedUnitChanged(RentUnitRow? value)
    {
        UnitCosts.Clear();
        if (value != null)
        {
            var u = value.Unit;
            UName = u.Name; UCode = u.Code ?? "";
            // Unknown kinds fall back to the last kind option, and unknown rate periods to the
            // third period option.
            UKind = KindOptions.FirstOrDefault(k => k.Value == u.Kind) ?? KindOptions[^1];
            ULocation = u.Location ?? ""; UDescription = u.Description ?? "";
            URate = u.Rate.ToString("0.##");
            UPeriod = PeriodOptions.FirstOrDefault(p => p.Value == u.RatePeriod) ?? PeriodOptions[2];
            UDeposit = u.Deposit.ToString("0.##");
            UNotes = u.Notes ?? "";
            UInactive = u.Status == "inactive";
            // Costs are loaded before UnitInfo is raised, because UnitInfo totals them.
            foreach (var k in RentalService.Costs(u.Id)) UnitCosts.Add(k);
        }
        foreach (var p in new[] { nameof(HasUnit), nameof(UnitInfo), nameof(UnitFormTitle) }) OnPropertyChanged(p);
    }

    partial void OnUnitStatusChanged(Option<string>? value) => RefreshUnits();
    /// <summary>
    /// Each change to the search text reloads the unit list from the service.
    /// </summary>
    partial void OnUnitSearchChanged(string value) => RefreshUnits();
    partial void OnContractStatusChanged(Option<string>? value) => RefreshContracts();
    partial void OnContractSearchChanged(string value) => RefreshContracts();
    partial void OnSelectedMaintChanged(RentMaintRow? value)
    {
        if (value != null)
        {
            var m = value.Maint;
            // MUnit is null when the record's unit is inactive, since UnitChoices holds only
            // non-inactive units.
            MUnit = UnitChoices.FirstOrDefault(u => u.Id == m.UnitId);
            MTitle = m.Title; MDetails = m.Details ?? "";
            MPriority = PriorityOptions.FirstOrDefault(p => p.Value == m.Priority) ?? PriorityOptions[1];
            MReportedBy = m.ReportedBy ?? ""; MAssignee = m.Assignee ?? "";
            MBlocks = m.BlocksUnit;
            // An unrecognized stored status leaves MNewStatus null, and ChangeMaintStatus then
            // does nothing.
            MNewStatus = MaintStatusOptions.FirstOrDefault(s => s.Value == m.Status);
        }
        OnPropertyChanged(nameof(HasMaint));
    }

    [RelayCommand]
    private void NewMaint()
    {
        // MUnit is not reset, so a new record defaults to the last chosen unit.
        SelectedMaint = null;
        MTitle = MDetails = MReportedBy = MAssignee = "";
        MBlocks = false;
        MPriority = PriorityOptions[1];
    }

    [RelayCommand]
    private void SaveMaint()
    {
        if (MUnit == null && SelectedMaint == null) { Error(L.T("اختار الوحدة")); return; }
        // Status is not set here; it only changes through ChangeMaintStatus. The unit comes from
        // the picker first and then from the existing record.
        var m = new RentMaint
        {
            Id = SelectedMaint?.Maint.Id ?? 0,
            UnitId = MUnit?.Id ?? SelectedMaint!.Maint.UnitId,
            Title = MTitle, Details = MDetails, Priority = MPriority?.Value ?? "normal",
            ReportedBy = MReportedBy, Assignee = MAssignee, BlocksUnit = MBlocks,
        };
        RentMaint? saved = null;
        if (!Guard.Run(() => saved = RentalService.SaveMaint(m))) return;
        RefreshMaints();
        SelectedMaint = Maints.FirstOrDefault(x => x.Maint.Id == saved!.Id);
        // Units and dashboard reload too because they show unit statuses and the open-maintenance
        // count.
        RefreshUnits();
        RefreshDash();
    }

    [RelayCommand]
    private void ChangeMaintStatus()
    {
        if (SelectedMaint == null || MNewStatus == null) return;
        if (!Guard.Run(() => RentalService.SetMaintStatus(SelectedMaint.Maint.Id, MNewStatus.Value))) return;
        RefreshMaints();
        RefreshUnits();
        RefreshDash();
    }

    [RelayCommand]
    private void RefreshProfit()
    {
        Profit.Clear();
        // Missing dates fall back to the year up to today. The summary is summed from the returned
        // rows; for example, income 12000 and cost 3000 show a net of 9000.
        foreach (var r in RentalService.Profit(ProfitFrom ?? DateTime.Today.AddYears(-1), ProfitTo ?? DateTime.Today))
            Profit.Add(r);
        decimal income = Profit.Sum(r => r.Income), cost = Profit.Sum(r => r.Cost);
        ProfitSummary = L.F("الإيراد {0:N2} — المصاريف {1:N2} — الصافي {2:N2} {3}",
            income, cost, income - cost, AppSettings.Currency);
    }

    [RelayCommand]
    private void SaveSettings()
    {
        if (!Session.IsAdmin) return;
        // When the trimmed text equals RentalService.DefaultTerms, an empty string is stored
        // instead of a copy; any other text is stored trimmed.
        AppSettings.RentTerms = Terms.Trim() == RentalService.DefaultTerms ? "" : Terms.Trim();
        Info(L.T("تم حفظ الإعدادات"));
    }
}
