/*
 * Backs a customer screen: it lists customer summaries filtered by Search, edits one customer's
 * card, records payments and manual balance adjustments, and manages that customer's extra
 * addresses. Selecting a customer is the hub, because OnSelectedChanged copies the record into the
 * Edit fields and loads its addresses, statement and a suggested payment amount. Each command that
 * changes data reloads the list and then reselects by id, so the card is filled again from stored
 * data. Guard.Run returns false on failure, and the commands then stop before reloading.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Seldazo.App.Infrastructure;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Services;

namespace Seldazo.App.ViewModels;

public partial class CustomersViewModel : ObservableObject
{
    /// <summary>
    /// The constructor takes the first entry of this shared list, so it must not be empty.
    /// </summary>
    public List<Option<PaymentMethod>> PaymentMethods => Options.PaymentMethods;
    public List<Option<int?>> AccountChoices { get; } = Options.AccountChoices();

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private List<CustomerSummary> _customers = new();
    /// <summary>
    /// Setting this runs the generated OnSelectedChanged hook, which fills every field below.
    /// </summary>
    [ObservableProperty] private CustomerSummary? _selected;
    [ObservableProperty] private List<StatementRow> _statement = new();
    [ObservableProperty] private string _summary = "";

    // ---- بطاقة العميل (إضافة / تعديل) ----
    [ObservableProperty] private int _editId;
    [ObservableProperty] private string _editName = "";
    [ObservableProperty] private string _editPhone = "";
    [ObservableProperty] private string _editNationalId = "";
    [ObservableProperty] private string _editAddress = "";          // العنوان التفصيلي (مختصر، سطر واحد)
    [NotifyPropertyChangedFor(nameof(HasTaxId))]
    [ObservableProperty] private string _editTaxId = "";
    [ObservableProperty] private string _editBuilding = "";         // بيانات العنوان القانوني في الفاتورة
    [ObservableProperty] private string _editDistrict = "";
    [ObservableProperty] private string _editCity = "";
    [ObservableProperty] private string _editPostal = "";
    [ObservableProperty] private string _editNotes = "";
    [ObservableProperty] private decimal _editCreditLimit;

    // قائمة الأسعار (لائحة) الخاصة بالعميل.
    public List<PriceList> PriceLists { get; } = new[] { new PriceList { Id = 0, Name = L.T("— سعر البيع العادي —") } }
        .Concat(PriceListService.GetAll(activeOnly: false)).ToList();
    /// <summary>
    /// The entry with Id 0 is the placeholder for the normal sale price, and Save stores it as a
    /// null PriceListId.
    /// </summary>
    [ObservableProperty] private PriceList? _editPriceList;

    // مجموعة العناوين المتعددة (سجل مستقل لكل عنوان).
    [NotifyPropertyChangedFor(nameof(HasNoAddresses))]
    [ObservableProperty] private List<AddressItem> _addresses = new();
    [ObservableProperty] private string _newAddress = "";
    [ObservableProperty] private string _newAddressLabel = "";

    // ---- التحصيل ----
    [ObservableProperty] private decimal _paymentAmount;
    [ObservableProperty] private Option<PaymentMethod> _paymentMethod;
    [ObservableProperty] private Option<int?> _paymentAccount;

    /// <summary>
    /// Both defaults are set before Load, and Load leaves Selected null, so the card starts empty.
    /// </summary>
    public CustomersViewModel()
    {
        PaymentMethod = PaymentMethods[0];
        PaymentAccount = AccountChoices[0];
        Load();
    }

    [RelayCommand]
    private void Load()
    {
        Customers = CustomerService.GetSummaries(Search);
        // Count covers every customer, but the total adds only positive balances: balances 100,
        // -30 and 50 give 3 customers and 150.
        Summary = L.F("{0} عميل — إجمالي الآجل المستحق {1:#,0.00}",
            Customers.Count,
            Customers.Where(c => c.Balance > 0).Sum(c => c.Balance));
    }

    [RelayCommand]
    private void ImportExcel()
    {
        // Reloads only when the import reports success.
        if (Guard.Run(() => PartyExcel.Import(customers: true))) Load();
    }

    [RelayCommand]
    private void ExportTemplate() => Guard.Run(() => PartyExcel.ExportTemplate(customers: true));

    // ---- عمليات بطاقة العميل ----

    [RelayCommand]
    private void New()
    {
        // A null selection clears the statement and addresses but returns before touching the Edit
        // fields, so they are reset here. PaymentAmount is left as it was.
        Selected = null;
        EditId = 0;
        EditName = EditPhone = EditNationalId = EditAddress = EditNotes = EditTaxId
            = EditBuilding = EditDistrict = EditCity = EditPostal = "";
        EditCreditLimit = 0;
        EditPriceList = PriceLists[0];
    }

    [RelayCommand]
    private void Save()
    {
        // Captured before saving: for a new customer it is 0, the id lookup after Load finds
        // nothing, and the phone fallback finds the new record instead.
        var id = EditId;
        if (!Guard.Run(() => CustomerService.Save(new Customer
        {
            Id = EditId, Name = EditName, Phone = EditPhone, NationalId = EditNationalId,
            Address = EditAddress, Notes = EditNotes, TaxId = EditTaxId, CreditLimit = EditCreditLimit,
            PriceListId = EditPriceList is { Id: > 0 } p ? p.Id : (int?)null,
            AddrBuilding = EditBuilding, AddrDistrict = EditDistrict,
            AddrCity = EditCity, AddrPostal = EditPostal
        }))) return;

        Load();
        // نرجع على العميل المناسب في القايمة: الـ Id الحالي لو تعديل، أو اللي اتسجّل برقم موبايله لو كان حفظ جديد.
        Selected = Customers.FirstOrDefault(c => c.Customer.Id == id)
                   ?? Customers.FirstOrDefault(c => c.Customer.Phone == EditPhone.Trim());
        Dialogs.Info(L.T("تم حفظ بيانات العميل"));
    }

    [RelayCommand]
    private void Collect()
    {
        if (Selected is null) { Dialogs.Error(L.T("اختر العميل أولاً")); return; }
        if (PaymentAmount <= 0) { Dialogs.Error(L.T("اكتب مبلغ التحصيل")); return; }
        // Paying more than the balance is allowed, but only after a confirmation.
        if (PaymentAmount > Selected.Balance
            && !Dialogs.Confirm(L.F("المبلغ أكبر من الرصيد المستحق ({0:N2}). متابعة؟", Selected.Balance))) return;

        // Kept in a local because Load replaces Customers and the selection has to be found again
        // by id.
        var id = Selected.Customer.Id;
        if (!Guard.Run(() => CustomerService.AddPayment(id, PaymentAmount, PaymentMethod.Value,
            L.T("تحصيل آجل"), PaymentAccount?.Value)))
            return;

        Load();
        Selected = Customers.FirstOrDefault(c => c.Customer.Id == id);
        Dialogs.Info(L.T("تم تسجيل التحصيل"));
    }

    // تسوية/إضافة رصيد يدوية للعميل (دين قديم أو خصم/رصيد في صالحه).
    [RelayCommand]
    private void Adjust()
    {
        if (Selected is null) { Dialogs.Error(L.T("اختر العميل أولاً")); return; }
        // Cancelling or entering zero does nothing. A positive amount adds to what the customer
        // owes and a negative one credits them.
        if (Dialogs.PromptNumber(L.T("إضافة رصيد / تسوية"), L.T("المبلغ (موجب = عليه للمحل، سالب = له عند المحل)"), null) is not decimal amount || amount == 0) return;
        var why = Dialogs.Prompt(L.T("إضافة رصيد / تسوية"), L.T("السبب"), "");
        // The adjustment is not recorded without a non-blank reason.
        if (string.IsNullOrWhiteSpace(why)) return;

        var id = Selected.Customer.Id;
        if (!Guard.Run(() => CustomerService.Adjust(id, amount, why))) return;
        Load();
        Selected = Customers.FirstOrDefault(c => c.Customer.Id == id);
        Dialogs.Info(L.T("تم تعديل رصيد العميل"));
    }

    /// <summary>
    /// Compared with the exact empty string, so a tax id of only spaces still counts as present.
    /// </summary>
    public bool HasTaxId => EditTaxId != "";
    /// <summary>
    /// Greater than one because the placeholder always sits at index 0.
    /// </summary>
    public bool HasPriceLists => PriceLists.Count > 1;
    public bool HasNoAddresses => Addresses.Count == 0;

    private void LoadAddresses() =>
        Addresses = Selected is null ? new List<AddressItem>() : CustomerService.Addresses(Selected.Customer.Id);

    [RelayCommand]
    private void AddAddress()
    {
        if (Selected is null) return;
        if (string.IsNullOrWhiteSpace(NewAddress)) { Dialogs.Error(L.T("اكتب العنوان")); return; }
        var custId = Selected.Customer.Id;
        // A false result means the address is already registered for this customer, and the inputs
        // are kept for editing.
        if (!CustomerService.AddAddress(custId, NewAddress, NewAddressLabel)) { Dialogs.Error(L.T("العنوان ده متسجل للعميل قبل كده")); return; }
        NewAddress = NewAddressLabel = "";
        // Reloads the whole list, not just the addresses, so the reselection fills the card and
        // the address list again.
        RefreshSelected(custId);
    }

    [RelayCommand]
    private void DeleteAddress(AddressItem? a)
    {
        // The main address cannot be deleted, and neither can one when no customer is selected.
        if (Selected is null || a is null || a.IsMain) return;
        if (!Dialogs.Confirm(L.T("مسح العنوان ده؟"))) return;
        CustomerService.DeleteAddress(Selected.Customer.Id, a.Id);
        // Only the address list is reloaded, and the card and summaries stay as they are.
        LoadAddresses();
    }

    [RelayCommand]
    private void MakeMainAddress(AddressItem? a)
    {
        if (Selected is null || a is null || a.IsMain) return;
        var custId = Selected.Customer.Id;
        CustomerService.MakeMainAddress(custId, a.Id);
        RefreshSelected(custId);
    }

    /// <summary>
    /// If the id no longer appears, for example because the Search filter excludes it, Selected
    /// becomes null and the card clears.
    /// </summary>
    private void RefreshSelected(int id)
    {
        Load();
        Selected = Customers.FirstOrDefault(c => c.Customer.Id == id);
    }

    partial void OnSelectedChanged(CustomerSummary? value)
    {
        // Runs first, for both null and non-null values, since it reads the Selected value already
        // set.
        LoadAddresses();
        if (value is null) { Statement = new(); return; }
        var c = value.Customer;
        EditId = c.Id;
        EditName = c.Name;
        EditPhone = c.Phone ?? "";
        EditNationalId = c.NationalId ?? "";
        EditAddress = c.Address ?? "";
        EditNotes = c.Notes ?? "";
        EditTaxId = c.TaxId ?? "";
        EditCreditLimit = c.CreditLimit;
        // A missing or unknown price list id falls back to the placeholder at index 0.
        EditPriceList = PriceLists.FirstOrDefault(l => l.Id == (c.PriceListId ?? 0)) ?? PriceLists[0];
        EditBuilding = c.AddrBuilding ?? "";
        EditDistrict = c.AddrDistrict ?? "";
        EditCity = c.AddrCity ?? "";
        EditPostal = c.AddrPostal ?? "";
        // Suggests collecting the full debt: a balance of 250 gives 250, and a credit of -40 gives
        // 0.
        PaymentAmount = System.Math.Max(0, value.Balance);
        Statement = CustomerService.GetStatement(c.Id);
    }
}
