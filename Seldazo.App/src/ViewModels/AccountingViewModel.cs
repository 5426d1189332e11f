/*
 * View model for the accounting screen: it edits the chart of accounts, writes manual journal
 * entries, generates automatic ones, and shows the ledger and trial balance for the From–To
 * period. Every read and write goes through AccountingService. After any change the screen reloads
 * its lists by calling LoadChart and LoadEntries, and RunTrial where needed. The constructor loads
 * the chart first, so the posting accounts exist before any journal line is edited. Setting
 * LedgerAccount, or running RunTrial, refreshes the ledger through RunLedger, so the ledger and
 * trial balance always use the same period.
 */
using System.Collections.ObjectModel;
using System.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Seldazo.App.Infrastructure;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Security;
using Seldazo.Core.Services;

namespace Seldazo.App.ViewModels;

/// <summary>الدليل والقيود اليومية وميزان المراجعة ودفتر الأستاذ (محاسبة مزدوجة).</summary>
public partial class AccountingViewModel : ObservableObject
{
    /// <summary>
    /// Read once when the view model is built; a change of permission during the session is not
    /// picked up until a new instance is made.
    /// </summary>
    public bool CanManage { get; } = Session.Can(Perm.AccountingManage);
    public List<Option<GlType>> Types { get; } = Enum.GetValues<GlType>()
        .Select(t => new Option<GlType>(t, Display.Of(t))).ToList();

    /// <summary>
    /// The period starts on the first day of the current month and ends today, and every report and
    /// entry list is filtered by it.
    /// </summary>
    [ObservableProperty] private DateTime _from = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime _to = DateTime.Today;
    [ObservableProperty] private List<GlRow> _chart = [];
    [ObservableProperty] private List<GlAccount> _allAccounts = [];
    [ObservableProperty] private List<GlAccount> _postingAccounts = [];
    [ObservableProperty] private string _accCode = "", _accName = "";
    [ObservableProperty] private bool _accActive = true;
    [ObservableProperty] private string _accNotes = "", _search = "";

    [ObservableProperty] private List<JournalRow> _entries = [];
    [ObservableProperty] private JournalRow? _selectedEntry;
    [ObservableProperty] private DateTime _entryDate = DateTime.Today;
    [ObservableProperty] private string _entryDescription = "", _entryTotals = "";
    [ObservableProperty] private bool _entryBalanced = false;
    public ObservableCollection<JournalLineEdit> EntryLines { get; } = [];

    [ObservableProperty] private GlAccount? _ledgerAccount;
    [ObservableProperty] private List<LedgerRow> _ledger = [];
    [ObservableProperty] private decimal _ledgerOpening;

    [ObservableProperty] private List<TrialRow> _trial = [];
    [ObservableProperty] private string _trialTotals = "";

    public AccountingViewModel()
    {
        // LoadChart runs before NewEntry so PostingAccounts is filled for the new lines. RunTrial
        // comes last because it also runs the ledger for the account LoadChart chose.
        LoadChart();
        NewEntry();
        LoadEntries();
        RunTrial();
    }

    private void LoadChart()
    {
        // Taken before the lists are replaced: a new list clears the selection of the combo boxes
        // bound to it, which sets the parent and the ledger account to null.
        var (parentId, ledgerId) = (AccParent?.Id, LedgerAccount?.Id);
        Chart = AccountingService.Chart();
        AllAccounts = Chart.Select(r => r.Account).ToList();
        PostingAccounts = AccountingService.PostingAccounts();
        AccParent = AllAccounts.FirstOrDefault(a => a.Id == parentId);
        // The default ledger account is used only when none was chosen yet, so reloading the chart
        // keeps the user's pick.
        LedgerAccount = AllAccounts.FirstOrDefault(a => a.Id == ledgerId)
            ?? AllAccounts.FirstOrDefault(a => a.Code == "1101");
    }

    [RelayCommand]
    private void NewAccount()
    {
        // The parent is read before SelectedAccount is cleared, so the new account goes under the
        // row that was selected. With no selection, it becomes a top-level Asset account with an
        // empty code.
        var parent = SelectedAccount?.Account;
        SelectedAccount = null;
        _accId = 0;
        AccParent = parent;
        AccType = Types.First(t => t.Value == (parent?.Type ?? GlType.Asset));
        var siblings = AllAccounts.Where(a => a.ParentId == parent?.Id).Select(a => a.Code).ToList();
        AccCode = parent == null ? "" : NextCode(parent.Code, siblings);
        AccName = "";
        AccActive = true;
        AccNotes = "";
    }

    /// <summary>الكود التالي تحت نفس الأب: تكميل أكبر كود شقيق.</summary>
    private static string NextCode(string parent, List<string> siblings)
    {
        // Only codes that start with the parent's code and parse as whole numbers count. For
        // example, parent "11" with siblings "1101" and "1102" gives 1103. Parent "11" with no
        // siblings gives "1101", and parent "1" gives "11".
        var codes = siblings.Where(s => s.StartsWith(parent) && long.TryParse(s, out _))
            .Select(long.Parse).ToList();
        return codes.Count == 0 ? parent + (parent.Length >= 2 ? "01" : "1") : (codes.Max() + 1).ToString();
    }

    [ObservableProperty] private GlRow? _selectedAccount;
    [ObservableProperty] private GlAccount? _accParent;
    [ObservableProperty] private Option<GlType>? _accType;
    int _accId;

    [RelayCommand]
    private void SaveAccount()
    {
        GlAccount? saved = null;
        // Guard.Run's result decides whether to go on; when it reports false, the chart is not
        // reloaded and no message is shown.
        if (!Guard.Run(() => saved = AccountingService.SaveAccount(new GlAccount
        {
            Id = _accId, Code = AccCode, Name = AccName,
            ParentId = AccParent?.Id, Type = AccType?.Value ?? GlType.Asset,
            IsActive = AccActive, Notes = AccNotes
        }))) return;
        if (saved == null) return;
        LoadChart();
        // The chart was just rebuilt, so the saved account is looked up again by Id in the new
        // rows. This reselects it and reloads the form through OnSelectedAccountChanged.
        SelectedAccount = Chart.FirstOrDefault(r => r.Account.Id == saved!.Id);
        Dialogs.Info(L.T("تم حفظ الحساب"));
    }

    [RelayCommand]
    private void DeleteAccount()
    {
        // With _accId 0, no saved account is loaded in the form, so there is nothing to delete.
        if (_accId == 0 || !Dialogs.Confirm(L.F("حذف الحساب «{0}»؟", AccName))) return;
        if (!Guard.Run(() => AccountingService.DeleteAccount(_accId))) return;
        // Reset so a later delete or save does not target the removed account, though the other
        // form fields keep their text.
        _accId = 0;
        LoadChart();
    }

    [RelayCommand]
    private void LoadEntries() => Entries = AccountingService.Entries(From, To, Search)
        .Select(e => new JournalRow(e)).ToList();

    [RelayCommand]
    private void NewEntry()
    {
        SelectedEntry = null;
        _entryId = 0;
        EntryDate = DateTime.Today;
        EntryDescription = "";
        EntryLines.Clear();
        // A new entry starts with two empty lines, the least a debit and a credit need.
        AddLine();
        AddLine();
        UpdateTotals();
    }

    [RelayCommand]
    private void AddLine() => EntryLines.Add(new JournalLineEdit(UpdateTotals));

    [RelayCommand]
    private void RemoveLine(JournalLineEdit? line)
    {
        if (line != null) EntryLines.Remove(line);
        UpdateTotals();
    }

    private void UpdateTotals()
    {
        var debit = EntryLines.Sum(l => l.Debit);
        var credit = EntryLines.Sum(l => l.Credit);
        // An entry counts as balanced only when both sides are equal and above zero. For example,
        // debit 100 and credit 80 is not balanced and shows a difference of 20. All-zero lines are
        // not balanced either, and show no suffix.
        EntryBalanced = debit == credit && debit > 0;
        EntryTotals = L.F("المدين {0:N2} — الدائن {1:N2}", debit, credit)
            + (debit == credit ? (debit > 0 ? L.T("  ✓ متوازن") : "") : L.F("  — الفرق {0:N2}", debit - credit));
    }

    int _entryId;

    [RelayCommand]
    private void SaveEntry()
    {
        JournalEntry? e = null;
        if (!Guard.Run(() => e = AccountingService.SaveEntry(_entryId, EntryDate, EntryDescription,
            EntryLines.Select(l => new JournalLineInput(l.Account?.Id ?? 0, l.Debit, l.Credit, l.Memo)).ToList())))
            return;
        if (e == null) return;
        Dialogs.Info(L.F("تم حفظ القيد رقم {0}", e.Number));
        // The chart is reloaded as well as the entries, since the chart rows come from
        // AccountingService and are fetched again after each posting.
        LoadChart();
        LoadEntries();
        NewEntry();
    }

    [RelayCommand]
    private void DeleteEntry()
    {
        if (SelectedEntry == null || !Dialogs.Confirm(L.F("حذف القيد رقم {0}؟", SelectedEntry.Entry.Number))) return;
        if (!Guard.Run(() => AccountingService.DeleteEntry(SelectedEntry.Entry.Id))) return;
        LoadChart();
        LoadEntries();
        NewEntry();
    }

    [RelayCommand]
    private void GenerateAuto()
    {
        // The confirmation says that automatic entries already made for the same days are
        // replaced, and that manual entries are left as they are.
        if (!Dialogs.Confirm(L.F("توليد قيود يومية آلية من حركة البرنامج من {0:yyyy/MM/dd} إلى {1:yyyy/MM/dd}؟\n\nقيد مجمّع لكل يوم (المبيعات والمشتريات والتحصيلات والمصروفات والخزنة والموردين). القيود الآلية القديمة لنفس الأيام بتتبدل — والقيود اليدوية ما بتتلمسش، وشغل البرنامج نفسه ما بيتغيرش.", From, To)))
            return;
        var n = 0;
        // n is the number of entries the service reports as generated, and the final message shows
        // it.
        if (!Guard.Run(() => n = AccountingService.GenerateAuto(From, To))) return;
        LoadChart();
        LoadEntries();
        RunTrial();
        Dialogs.Info(L.F("تم توليد {0} قيد", n));
    }

    [RelayCommand]
    private void RunLedger()
    {
        if (LedgerAccount == null) return;
        (LedgerOpening, Ledger) = AccountingService.Ledger(LedgerAccount.Id, From, To);
    }

    [RelayCommand]
    private void RunTrial()
    {
        Trial = AccountingService.TrialBalance(From, To);
        TrialTotals = L.F("الإجمالي — الحركة: مدين {0:N2} / دائن {1:N2} — آخر المدة: مدين {2:N2} / دائن {3:N2}",
            Trial.Sum(r => r.Debit), Trial.Sum(r => r.Credit),
            Trial.Sum(r => r.CloseDebit), Trial.Sum(r => r.CloseCredit));
        // Rerunning the ledger here keeps it on the same period as the trial balance.
        RunLedger();
    }

    [RelayCommand]
    private void ExportTrial()
    {
        var t = new DataTable();
        foreach (var c in new[] { L.T("الكود"), L.T("الحساب"), L.T("النوع"), L.T("أول المدة مدين"), L.T("أول المدة دائن"), L.T("حركة مدين"), L.T("حركة دائن"), L.T("آخر المدة مدين"), L.T("آخر المدة دائن") }) t.Columns.Add(c);
        // Rows are copied from the displayed Trial list, so the export shows the last run and not
        // the current From–To values.
        foreach (var r in Trial) t.Rows.Add(r.Code, r.Name, r.TypeName, r.OpenDebit, r.OpenCredit, r.Debit, r.Credit,
            r.CloseDebit, r.CloseCredit);
        ExcelExporter.Export(new ReportResult
        {
            Title = L.T("ميزان المراجعة"), Period = L.F("من {0:yyyy/MM/dd} إلى {1:yyyy/MM/dd}", From, To), Table = t,
            Summary = [new SummaryItem(L.T("الإجمالي"), TrialTotals, true)]
        });
    }

    [RelayCommand]
    private void ExportLedger()
    {
        if (LedgerAccount == null) return;
        var t = new DataTable();
        foreach (var c in new[] { L.T("التاريخ"), L.T("رقم القيد"), L.T("البيان"), L.T("مدين"), L.T("دائن"), L.T("الرصيد") }) t.Columns.Add(c);
        foreach (var r in Ledger) t.Rows.Add(r.Date.ToString("yyyy/MM/dd"), r.EntryNumber, r.Description, r.Debit, r.Credit, r.Balance);
        ExcelExporter.Export(new ReportResult
        {
            Title = L.F("دفتر أستاذ {0}", LedgerAccount.CodeAndName), Period = L.F("من {0:yyyy/MM/dd} إلى {1:yyyy/MM/dd}", From, To), Table = t,
            Summary = [new SummaryItem(L.T("رصيد أول المدة"), LedgerOpening.ToString("N2")), new SummaryItem(L.T("رصيد آخر المدة"),
                (Ledger.LastOrDefault()?.Balance ?? LedgerOpening).ToString("N2"), true)]
        });
    }

    partial void OnSelectedAccountChanged(GlRow? value)
    {
        // A null selection, such as the one NewAccount sets, leaves the form unchanged; NewAccount
        // fills the fields itself.
        if (value == null) return;
        var a = value.Account;
        _accId = a.Id;
        AccCode = a.Code;
        AccName = a.Name;
        AccParent = AllAccounts.FirstOrDefault(x => x.Id == a.ParentId);
        AccType = Types.First(t => t.Value == a.Type);
        AccActive = a.IsActive;
        AccNotes = a.Notes ?? "";
        // Choosing an account in the chart also shows its ledger, through OnLedgerAccountChanged.
        LedgerAccount = a;
    }

    partial void OnSelectedEntryChanged(JournalRow? value)
    {
        if (value == null) return;
        var e = value.Entry;
        _entryId = e.Id;
        EntryDate = e.Date;
        EntryDescription = e.Description;
        EntryLines.Clear();
        foreach (var l in e.Lines)
            EntryLines.Add(new JournalLineEdit(UpdateTotals)
            {
                Account = PostingAccounts.FirstOrDefault(a => a.Id == l.GlAccountId) ?? l.GlAccount,
                Debit = l.Debit, Credit = l.Credit, Memo = l.Memo ?? ""
            });
        // Called once after all lines are added, so the totals match the loaded entry.
        UpdateTotals();
    }

    /// <summary>
    /// Runs on every change of the ledger account, including changes made by LoadChart and by
    /// selecting an account in the chart.
    /// </summary>
    partial void OnLedgerAccountChanged(GlAccount? value) => RunLedger();
}
