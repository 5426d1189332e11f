/*
 * Backs an invoice list screen in which the date range, search text, voided flag, invoice type and
 * shift filters feed Load, which queries SalesService and rebuilds both the list and a summary of
 * active totals. Type and shift changes reload at once, while the other filters take effect
 * through the Load or Range commands. Selecting an invoice fetches its tax documents and account
 * moves and decides whether a tax invoice may be issued. The static PendingShift is read once by
 * the constructor to preselect a shift.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Seldazo.App.Infrastructure;
using Seldazo.Core.EInvoice;
using Seldazo.Core.Entities;
using Seldazo.Core.Security;
using Seldazo.Core.Services;
using Seldazo.Core.Localization;

namespace Seldazo.App.ViewModels;

public partial class InvoicesViewModel : ObservableObject
{
    /// <summary>
    /// Evaluated once when the view model is built, so a later permission change in Session is not
    /// reflected; either permission is enough.
    /// </summary>
    public bool CanReturn { get; } = Session.Can(Perm.PosReturn) || Session.Can(Perm.PurchasesManage);

    public InvoicesViewModel()
    {
        // Backing fields are set directly, so no generated change handlers run here. _type and
        // _shift stay null, which makes Load pass null for both filters.
        _from = DateTime.Today;
        _to = DateTime.Today;
        _search = "";
        _includeVoided = true;
        _invoices = new();
        _summary = "";
        _taxDocs = new();
        _accountsLine = "";

        // A null value in the first entry stands for no type filter; one entry per enum value
        // follows.
        Types = new List<Option<InvoiceType?>> { new((InvoiceType?)null, L.T("كل الأنواع")) }
            .Concat(Enum.GetValues<InvoiceType>().Select(t => new Option<InvoiceType?>(t, Display.Of(t))))
            .ToList();
        ShiftOptions = (new List<Option<int?>> { new(null, L.T("كل الورديات")) }).Concat(
            Shifts.Recent(100).Select(s => new Option<int?>(s.Id,
                $"#{s.Number} — {s.UserName} — {s.OpenedAt:MM/dd HH:mm}" + (s.IsOpen ? " (" + L.T("مفتوحة") + ")" : ""))))
            .ToList();
        // PendingShift is cleared once consumed so later instances open unfiltered. A shift
        // missing from the recent list is fetched by id and inserted at index 1, right after the
        // all-shifts entry; an unknown id leaves the filter empty.
        if (PendingShift is int ps)
        {
            PendingShift = null;
            _shift = ShiftOptions.FirstOrDefault(o => o.Value == ps);
            if (_shift is null)
            {
                var s = Shifts.Get(ps);
                if (s is not null)
                {
                    _shift = new Option<int?>(s.Id, $"#{s.Number} — {s.UserName}");
                    ShiftOptions.Insert(1, _shift);
                }
            }
        }

        Load();
    }

    partial void OnSelectedChanged(Invoice? value)
    {
        // TaxDocs is assigned first because CanIssueTax reads it. A previous invoice document only
        // blocks a new one while its status is not "rejected", so a rejected one can be reissued.
        TaxDocs = value is null ? new List<TaxDoc>() : EInvoiceService.DocsFor(value.Id);
        CanIssueTax = value is not null && value.Type == InvoiceType.Sale
                      && value.Status == InvoiceStatus.Active
                      && EInvoiceService.On && Session.Can(Perm.EInvoiceManage)
                      && !TaxDocs.Any(d => d.Kind == "invoice" && d.Status != "rejected");

        var moves = value is null ? new List<(string Account, decimal Amount)>()
            : SalesService.AccountMovesFor(value.Id);
        // Each move renders as account plus amount, e.g. 1234.5 becomes "1,234.50"; no moves gives
        // an empty line.
        AccountsLine = moves.Count == 0 ? ""
            : L.T("الحسابات: ") + string.Join(L.T("، "), moves.Select(m => $"{m.Account} {m.Amount:#,0.00}"));
    }

    partial void OnTypeChanged(Option<InvoiceType?> value) => Load();

    partial void OnShiftChanged(Option<int?> value) => Load();

    [ObservableProperty] private DateTime _from;
    [ObservableProperty] private DateTime _to;
    [ObservableProperty] private string _search;
    [ObservableProperty] private bool _includeVoided;
    [ObservableProperty] private List<Invoice> _invoices;
    [ObservableProperty] private Invoice? _selected;
    [ObservableProperty] private string _summary;
    [ObservableProperty] private List<TaxDoc> _taxDocs;
    /// <summary>TaxDocs with their kind and status named, for the grid.</summary>
    public List<TaxDocRow> TaxRows => TaxDocs.Select(d => new TaxDocRow(d)).ToList();
    /// <summary>
    /// TaxRows is computed, so the grid has to be told whenever TaxDocs is replaced.
    /// </summary>
    partial void OnTaxDocsChanged(List<TaxDoc> value) => OnPropertyChanged(nameof(TaxRows));
    [ObservableProperty] private bool _canIssueTax;
    [ObservableProperty] private string _accountsLine;
    [ObservableProperty] private Option<InvoiceType?> _type = null!;
    public List<Option<InvoiceType?>> Types { get; }

    public static int? PendingShift { get; set; }
    [ObservableProperty] private Option<int?> _shift = null!;
    public List<Option<int?>> ShiftOptions { get; }
    /// <summary>
    /// True only when there is at least one real shift besides the all-shifts entry.
    /// </summary>
    public bool ShowShiftFilter => ShiftOptions.Count > 1;

    [RelayCommand]
    private void IssueTax()
    {
        if (Selected is null) return;
        if (!Dialogs.Confirm(L.T("إصدار فاتورة ضريبية وإرسالها؟ الرقم الضريبي اللي هيطلع مايتلغيش بعد كده."))) return;
        // The id is captured because Load replaces Invoices; the selection is then restored by id
        // so the new tax document shows, or becomes null if the invoice falls outside the filters.
        var id = Selected.Id;
        TaxDoc? doc = null;
        // Stops when Guard.Run reports failure or the service returned no document.
        if (!Guard.Run(() => doc = EInvoiceService.IssueLater(id)) || doc is null) return;
        EInvoiceService.ProcessInBackground();
        Dialogs.Info(L.F("تم إصدار الفاتورة الضريبية {0}", doc.Number));
        Load();
        Selected = Invoices.FirstOrDefault(i => i.Id == id);
    }

    [RelayCommand]
    private void Return()
    {
        if (Selected is null) return;
        if (Selected.Status != InvoiceStatus.Active) { Dialogs.Error(L.T("الفاتورة ملغاة")); return; }
        if (Selected.Type != InvoiceType.Sale && Selected.Type != InvoiceType.Purchase)
        { Dialogs.Error(L.T("المرتجع بيتعمل من فاتورة بيع أو شراء")); return; }
        // Only the invoice number and a purchase flag are sent; the receiver of the message starts
        // the return.
        WeakReferenceMessenger.Default.Send(new StartReturnMessage(Selected.Number, Selected.Type == InvoiceType.Purchase));
    }

    [RelayCommand]
    private void Load()
    {
        Invoices = SalesService.GetInvoices(From, To, Search, IncludeVoided, Type?.Value, Shift?.Value);
        // Voided invoices are excluded from the count and totals. For example, active sales of 100
        // and 50 plus a voided sale of 30 give a count of 2 and sales of 150.
        var active = Invoices.Where(i => i.Status == InvoiceStatus.Active).ToList();
        decimal S(InvoiceType t) => active.Where(i => i.Type == t).Sum(i => i.NetTotal);
        Summary = L.F("{0} فاتورة سارية — مبيعات {1:#,0.00} — مرتجع {2:#,0.00} — مشتريات {3:#,0.00}",
            active.Count, S(InvoiceType.Sale), S(InvoiceType.SaleReturn), S(InvoiceType.Purchase));
    }

    [RelayCommand]
    private void Range(string key)
    {
        var today = DateTime.Today;
        (From, To) = key switch
        {
            "today" => (today, today),
            "yesterday" => (today.AddDays(-1), today.AddDays(-1)),
            "week" => (today.AddDays(-6), today),
            "month" => (new DateTime(today.Year, today.Month, 1), today),
            _ => (From, To),
        };
        Load();
    }

    [RelayCommand]
    private void Reprint()
    {
        if (Selected is null) return;
        // The invoice is fetched again by id instead of printing the list item.
        Guard.Run(() => PrintService.PrintInvoice(SalesService.GetInvoice(Selected.Id)));
    }

    [RelayCommand]
    private void Void()
    {
        if (Selected is null) return;
        if (Selected.Status == InvoiceStatus.Voided) { Dialogs.Error(L.T("الفاتورة ملغاة بالفعل")); return; }
        // Authorize returns who approved, or null on cancel, which aborts.
        var by = Dialogs.Authorize(Perm.InvoicesVoid,
            L.F("إلغاء الفاتورة {0} بقيمة {1:N2}", Selected.Number, Selected.NetTotal));
        if (by is null) return;
        var reason = Dialogs.Prompt(L.T("إلغاء فاتورة"), L.F("سبب إلغاء الفاتورة {0}", Selected.Number), "");
        if (string.IsNullOrWhiteSpace(reason)) return;
        if (!Dialogs.Confirm(L.T("سيتم إرجاع البضاعة للمخزون وعكس كل قيود الفاتورة. متابعة؟"))) return;
        // Computed with the same rule as CanIssueTax, before voiding, only to extend the success
        // message.
        var taxed = TaxDocs.Any(d => d.Kind == "invoice" && d.Status != "rejected");
        if (Guard.Run(() =>
        {
            SalesService.VoidInvoice(Selected.Id, reason, by);
        }))
        {
            Dialogs.Info(L.T("تم إلغاء الفاتورة وعكس قيودها")
                         + (taxed ? "\n" + L.T("ولأنها متبعتة للضرايب هيطلع لها إشعار دائن (مرتجع) تلقائياً.") : ""));
            // Reload happens only when the void succeeded.
            Load();
        }
    }
}
