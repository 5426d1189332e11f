/*
 * Backs the suppliers screen: it loads supplier summaries filtered by the search text, fills an
 * edit form from the selected supplier, and loads that supplier's statement and invoices. Save,
 * delete, pay, receive and adjust calls go through SupplierService inside Guard.Run. When they
 * succeed, the view model reloads the list and reselects the supplier, and OnSelectedChanged then
 * refills the form and statement. EditId is the shared key: zero means an unsaved new supplier,
 * and the delete, pay, adjust and statement actions stop when it is zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Seldazo.App.Infrastructure;
using Seldazo.Core.Security;
using Seldazo.Core.Entities;
using Seldazo.Core.Services;
using Seldazo.Core.Localization;

namespace Seldazo.App.ViewModels;

/// <summary>
/// الموردون: بطاقة كل مورد، فواتيره، دفعاته، كشف حسابه.
/// </summary>
public partial class SuppliersViewModel : ObservableObject
{
    public List<Option<PaymentMethod>> Methods { get; } = Options.PaymentMethods;
    public List<Option<int?>> AccountChoices { get; } = Options.AccountChoices();

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private List<SupplierSummary> _suppliers = [];
    [ObservableProperty] private SupplierSummary? _selected;
    [ObservableProperty] private string _summary = "";

    // النموذج
    [ObservableProperty] private int _editId;
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _phone = "";
    [ObservableProperty] private string _address = "";
    [ObservableProperty] private string _taxId = "";
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private bool _isActive = true;
    [ObservableProperty] private decimal _openingBalance;

    // الدفع
    [ObservableProperty] private decimal _payAmount;
    [ObservableProperty] private Option<PaymentMethod> _payMethod;
    [ObservableProperty] private Option<int?> _payAccount;
    [ObservableProperty] private string _payNotes = "";

    // الكشف
    [ObservableProperty] private DateTime _from = DateTime.Today.AddMonths(-3);
    [ObservableProperty] private DateTime _to = DateTime.Today;
    [ObservableProperty] private List<SupplierStatementRow> _statement = [];
    [ObservableProperty] private string _statementInfo = "";
    [ObservableProperty] private List<Invoice> _invoices = [];

    /// <summary>الجديد يُدخل الرصيد الافتتاحي؛ الموجود المبلغ لم يعد معروضاً.</summary>
    public bool IsNew => EditId == 0;
    public bool CanManage { get; } = Session.Can(Perm.SuppliersManage);

    public SuppliersViewModel()
    {
        // Both payment pickers start on their first option. Load runs last, so the list is filled
        // as soon as the view model is created.
        PayMethod = Methods[0];
        PayAccount = AccountChoices[0];
        Load();
    }

    /// <summary>
    /// Each change to the search text reruns the summary query.
    /// </summary>
    partial void OnSearchChanged(string value) => Load();

    [RelayCommand]
    private void Load()
    {
        Suppliers = SupplierService.GetSummaries(Search, true);
        // A positive balance is owed to the supplier and a negative one is owed to us. The
        // negative sum is negated so it shows as positive. For example, balances 100, -30 and 50
        // show 150 owed to suppliers and 30 owed to us.
        Summary = L.F("{0} مورد — المستحق لهم {1:N2} — مستحق لنا {2:N2}",
            Suppliers.Count,
            Suppliers.Where(s => s.Balance > 0).Sum(s => s.Balance),
            -Suppliers.Where(s => s.Balance < 0).Sum(s => s.Balance));
    }

    [RelayCommand]
    private void ImportExcel()
    {
        // Guard.Run reports success as a bool, so the list is reloaded only when the import
        // succeeded.
        if (Guard.Run(() => PartyExcel.Import(customers: false)))
            Load();
    }

    [RelayCommand]
    private void ExportTemplate() => Guard.Run(() => PartyExcel.ExportTemplate(customers: false));

    partial void OnSelectedChanged(SupplierSummary? value)
    {
        if (value == null) return;
        var s = value.Supplier;
        EditId = s.Id;
        Name = s.Name;
        Phone = s.Phone ?? "";
        Address = s.Address ?? "";
        TaxId = s.TaxId ?? "";
        Notes = s.Notes ?? "";
        IsActive = s.IsActive;
        // The opening balance is cleared because Save sends it only for new suppliers.
        OpeningBalance = 0;
        LoadStatement();
        Invoices = SupplierService.Invoices(s.Id);
    }

    /// <summary>
    /// IsNew is computed from EditId, so its change must be raised by hand.
    /// </summary>
    partial void OnEditIdChanged(int value) => OnPropertyChanged(nameof(IsNew));

    [RelayCommand]
    private void New()
    {
        // Clearing Selected makes OnSelectedChanged return early, so every form field is reset
        // explicitly below.
        Selected = null;
        EditId = 0;
        Name = Phone = Address = TaxId = Notes = "";
        IsActive = true;
        OpeningBalance = 0;
        Statement = [];
        Invoices = [];
        StatementInfo = "";
    }

    [RelayCommand]
    private void Save()
    {
        // The id is kept before saving. For a new supplier it is 0, so reselection falls back to
        // the first summary whose name equals the trimmed form name.
        int keep = EditId;
        if (!Guard.Run(() => SupplierService.Save(new Supplier
        {
            Id = EditId, Name = Name, Phone = Phone, Address = Address,
            TaxId = TaxId, Notes = Notes, IsActive = IsActive
        }, EditId == 0 ? OpeningBalance : 0))) return;
        Load();
        Selected = Suppliers.FirstOrDefault(s => keep > 0 ? s.Supplier.Id == keep : s.Name == Name.Trim());
    }

    [RelayCommand]
    private void Delete()
    {
        // Deleting needs an existing supplier and a confirmed prompt.
        if (EditId == 0 || !Dialogs.Confirm(L.F("حذف المورد «{0}»؟", Name))) return;
        if (Guard.Run(() => SupplierService.Delete(EditId)))
        {
            // The form is cleared before the list is reloaded without the deleted supplier.
            New();
            Load();
        }
    }

    private void Pay(bool receive)
    {
        if (EditId == 0)
        {
            Dialogs.Error(L.T("اختار المورد الأول"));
            return;
        }

        if (!Dialogs.Confirm(receive
                ? L.F("استلام {0:N2} من {1}؟", PayAmount, Name)
                : L.F("دفع {0:N2} لـ {1}؟", PayAmount, Name)))
            return;

        int id = EditId;
        if (!Guard.Run(
                () => SupplierService.Pay(id, PayAmount, receive, PayMethod?.Value ?? PaymentMethod.Cash,
                    PayAccount?.Value, PayNotes)))
            return;
        // The inputs are cleared only after a successful payment; on failure the amount and notes
        // stay for another try.
        PayAmount = 0;
        PayNotes = "";
        Load();
        Selected = Suppliers.FirstOrDefault(s => s.Supplier.Id == id);
    }

    [RelayCommand]
    private void PayTo() => Pay(false);

    [RelayCommand]
    private void ReceiveFrom() => Pay(true);

    [RelayCommand]
    private void Adjust()
    {
        if (EditId == 0) return;
        // A positive amount is owed by us to the supplier; a negative one is a discount in our
        // favour.
        var amount = Dialogs.PromptNumber(L.T("تسوية حساب المورد"), L.T("المبلغ (موجب = علينا له، سالب = خصم لينا)"), null);
        // A cancelled prompt (null) or zero amount stops here.
        if (amount is not { } m || m == 0) return;
        string why = Dialogs.Prompt(L.T("تسوية حساب المورد"), L.T("السبب"), "");
        // An adjustment without a reason is not saved.
        if (string.IsNullOrWhiteSpace(why)) return;
        int id = EditId;
        if (!Guard.Run(() => SupplierService.Adjust(id, m, why))) return;
        Load();
        Selected = Suppliers.FirstOrDefault(s => s.Supplier.Id == id);
    }

    [RelayCommand]
    private void LoadStatement()
    {
        if (EditId == 0) return;
        // The service returns the balance before From plus the dated rows. The closing balance is
        // the last row's running balance, or the opening balance when the period has no rows.
        var (opening, rows) = SupplierService.Statement(EditId, From, To);
        Statement = rows;
        StatementInfo = L.F("رصيد أول المدة: {0} — آخر المدة: {1}", SupplierService.BalanceText(opening),
            SupplierService.BalanceText(rows.LastOrDefault()?.Balance ?? opening));
    }

    [RelayCommand]
    private void ExportStatement()
    {
        if (EditId == 0) return;
        var t = new System.Data.DataTable();
        foreach (var c in new[] { L.T("التاريخ"), L.T("الحركة"), L.T("البيان"), L.T("مدين (دفعنا)"), L.T("دائن (علينا)"), L.T("الرصيد") }) t.Columns.Add(c);
        foreach (var r in Statement)
            t.Rows.Add(r.Date.ToString("yyyy/MM/dd HH:mm"), r.Kind, r.Notes, r.Debit.ToString("N2"), r.Credit.ToString("N2"), r.Balance.ToString("N2"));
        Guard.Run(() => Seldazo.App.Infrastructure.ExcelExporter.Export(new ReportResult
        {
            Title = L.F("كشف حساب {0}", Name),
            Period = L.F("من {0:yyyy/MM/dd} إلى {1:yyyy/MM/dd}", From, To),
            Table = t,
            Summary = [new SummaryItem(L.T("الرصيد"), StatementInfo, true)]
        }));
    }

    [RelayCommand]
    private void PrintInvoice(Invoice? inv)
    {
        // The full invoice is fetched again by id through SalesService before printing.
        if (inv != null)
            Guard.Run(() => PrintService.PrintInvoice(SalesService.GetInvoice(inv.Id)));
    }
}
