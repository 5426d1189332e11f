/*
 * Manages treasury accounts for one screen: balances, internal transfers, deposits and
 * withdrawals, account editing, statements, period reports and default accounts per payment
 * method. Each action calls AccountService, then Refresh re-runs Load and RunReport so the
 * balances, pickers, report and statement all show the new data. Load rebuilds Summaries and
 * Active, and the pickers are then matched back to accounts by Id. The statement and the report
 * share the From/To range. Changing StatementAccount, whether by hand, by Load or by picking an
 * account in the edit grid, re-runs the statement.
 */
using System.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Seldazo.App.Infrastructure;
using Seldazo.Core.Entities;
using Seldazo.Core.Services;
using Seldazo.Core.Security;
using Seldazo.Core.Localization;

namespace Seldazo.App.ViewModels;

/// <summary>
/// شاشة «حسابات الخزنة» + «التحويلات الداخلية». تستند إلى
/// <see cref="AccountService"/>.
/// </summary>
public partial class AccountsViewModel : ObservableObject
{
    /// <summary>
    /// Evaluated once when the view model is built, so a permission change during the session is
    /// not picked up until the screen is recreated. Every changing action checks it first.
    /// </summary>
    public bool CanManage { get; } = Session.Can(Perm.AccountsManage);

    /// <summary>
    /// Holds inactive accounts too. Active holds only the Account objects of active summaries, and
    /// the pickers list from it.
    /// </summary>
    [ObservableProperty] private List<AccountSummary> _summaries = [];
    [ObservableProperty] private List<Account> _active = [];
    /// <summary>
    /// Filled by Load by summing Balance over active accounts only. The cash, bank and wallet
    /// totals split it by AccountType.
    /// </summary>
    [ObservableProperty] private decimal _totalBalance;
    [ObservableProperty] private decimal _cashBalance;
    [ObservableProperty] private decimal _bankBalance;
    [ObservableProperty] private decimal _walletBalance;

    // تبويب «تحويل داخلي»
    [ObservableProperty] private Account? _transferFrom;
    [ObservableProperty] private Account? _transferTo;
    [ObservableProperty] private decimal _transferAmount;
    [ObservableProperty] private string _transferNotes = "";

    // تبويب «إيداع / سحب»
    [ObservableProperty] private Account? _cashAccount;
    [ObservableProperty] private bool _isWithdraw;
    [ObservableProperty] private decimal _cashAmount;
    [ObservableProperty] private string _cashNotes = "";

    // تبويب «حسابات الخزنة» (تعديل)
    [ObservableProperty] private AccountSummary? _selected;
    [ObservableProperty] private string _formName = "";
    [ObservableProperty] private Option<AccountType>? _formType;
    [ObservableProperty] private string _formNumber = "";
    [ObservableProperty] private decimal _formOpening;
    [ObservableProperty] private bool _formActive = true;
    [ObservableProperty] private int _formSort;
    [ObservableProperty] private string _formNotes = "";

    /// <summary>
    /// Built from every AccountType value in Enum.GetValues order, so Types[0] is the lowest value
    /// and acts as the form's default type.
    /// </summary>
    public List<Option<AccountType>> Types { get; } = Enum.GetValues<AccountType>()
        .Select(v => new Option<AccountType>(v, Display.Of(v))).ToList();

    // تبويب «كشف الحساب»
    [ObservableProperty] private Account? _statementAccount;
    /// <summary>
    /// The report and statement start at the first day of the current month. For example, opened on
    /// the 17th, they cover the 1st to the 17th.
    /// </summary>
    [ObservableProperty] private DateTime _from = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime _to = DateTime.Today;
    [ObservableProperty] private decimal _statementOpening;
    [ObservableProperty] private decimal _statementClosing;
    [ObservableProperty] private List<AccountStatementRow> _statement = [];

    // تبويب «تقارير الخزنة»
    [ObservableProperty] private List<AccountPeriodRow> _report = [];
    [ObservableProperty] private List<AccountKindTotal> _kinds = [];

    // تبويب «الإعدادات الافتراضية»
    [ObservableProperty] private Account? _defaultCash;
    [ObservableProperty] private Account? _defaultCard;
    [ObservableProperty] private Account? _defaultTransfer;
    [ObservableProperty] private bool _allowNegative;

    public AccountsViewModel()
    {
        // Load must run before LoadDefaults, because Lookup searches Active. RunReport comes last
        // and also fills the statement for the account Load picked.
        FormType = Types[0];
        Load();
        LoadDefaults();
        RunReport();
    }

    /// <summary>
    /// إعادة القراءة من قاعدة البيانات. القائمة تشمل الحسابات الموقوفة،
    /// والأرصدة تُجمع للحسابات النشطة فقط.
    /// </summary>
    [RelayCommand]
    private void Load()
    {
        // Taken before the lists are replaced: a new list clears the selection of every combo box
        // bound to it, which sets these properties to null.
        var (from, to, cash, statement) = (TransferFrom, TransferTo, CashAccount, StatementAccount);
        var (defCash, defCard, defTransfer) = (DefaultCash, DefaultCard, DefaultTransfer);
        Summaries = AccountService.GetSummaries(true);
        Active = Summaries.Where(s => s.IsActive).Select(s => s.Account).ToList();
        TotalBalance = Summaries.Where(s => s.IsActive).Sum(s => s.Balance);
        CashBalance = Summaries.Where(s => s.IsActive && s.Account.Type == AccountType.Cash).Sum(s => s.Balance);
        BankBalance = Summaries.Where(s => s.IsActive && s.Account.Type == AccountType.Bank).Sum(s => s.Balance);
        WalletBalance = Summaries.Where(s => s.IsActive && s.Account.Type == AccountType.Wallet).Sum(s => s.Balance);

        // Earlier picks are matched by Id to objects in the new lists. A pick that is gone or now
        // inactive falls back to the first active account, and TransferTo falls back to the
        // second. With a single active account TransferTo stays null, so Transfer does nothing.
        TransferFrom = Resolve(from) ?? Active.FirstOrDefault();
        TransferTo = Resolve(to) ?? Active.Skip(1).FirstOrDefault();
        CashAccount = Resolve(cash) ?? Active.FirstOrDefault();
        // Matched against Summaries rather than Active, so a statement can still be shown for an
        // inactive account. A null previous pick matches no Id and falls back.
        StatementAccount = Summaries.Select(s => s.Account).FirstOrDefault(a => a.Id == statement?.Id)
            ?? Active.FirstOrDefault();
        // The default pickers keep their (unsaved) picks the same way.
        (DefaultCash, DefaultCard, DefaultTransfer) = (Resolve(defCash), Resolve(defCard), Resolve(defTransfer));
    }

    private void LoadDefaults()
    {
        // Lookup returns null when the stored default is missing or points to an account that is
        // not active.
        DefaultCash = Lookup(PaymentMethod.Cash);
        DefaultCard = Lookup(PaymentMethod.Card);
        DefaultTransfer = Lookup(PaymentMethod.Transfer);
        // SaveDefaults writes this key back as the text of the bool.
        AllowNegative = AppSettings.GetBool("AccAllowNegative", false);
    }

    // ------------------------------------------------------------------
    // إجراءات
    // ------------------------------------------------------------------

    [RelayCommand]
    private void Transfer()
    {
        if (!CanManage || TransferFrom is null || TransferTo is null)
            return;
        if (!Dialogs.Confirm(L.F("تحويل {0:N2} من «{1}» إلى «{2}»؟",
                TransferAmount, TransferFrom.Name, TransferTo.Name)))
            return;
        // Guard.Run returns false when the service call fails. The amount and notes then stay
        // filled so the user can correct them.
        if (!Guard.Run(() => AccountService.Transfer(
            TransferFrom.Id, TransferTo.Id, TransferAmount, TransferNotes)))
            return;
        TransferAmount = 0;
        TransferNotes = "";
        Refresh();
        Dialogs.Info(L.T("تم التحويل"));
    }

    [RelayCommand]
    private void CashMove()
    {
        // Unlike Transfer, this runs without a confirmation prompt. IsWithdraw chooses both the
        // direction passed to the service and the message shown.
        if (!CanManage || CashAccount is null) return;
        if (!Guard.Run(() => AccountService.CashMove(
            CashAccount.Id, IsWithdraw, CashAmount, CashNotes)))
            return;
        CashAmount = 0;
        CashNotes = "";
        Refresh();
        Dialogs.Info(IsWithdraw ? L.T("تم تسجيل السحب") : L.T("تم تسجيل الإيداع"));
    }

    [RelayCommand]
    private void NewAccount()
    {
        // OnSelectedChanged ignores null, so the form fields are reset here by hand.
        Selected = null;
        FormName = "";
        FormType = Types[0];
        FormNumber = "";
        FormOpening = 0;
        FormActive = true;
        // Places a new account after the existing ones. For example, with 4 accounts the sort
        // order is 40.
        FormSort = Summaries.Count * 10;
        FormNotes = "";
    }

    [RelayCommand]
    private void SaveAccount()
    {
        if (!CanManage) return;
        // An Id of 0 marks a new account. It is captured before Refresh so the check after saving
        // uses the value from save time.
        var id = Selected?.Account.Id ?? 0;
        var ok = Guard.Run(() => AccountService.Save(new Account
        {
            Id = id,
            Name = FormName,
            Type = FormType?.Value ?? AccountType.Cash,
            Number = FormNumber,
            OpeningBalance = FormOpening,
            IsActive = FormActive,
            SortOrder = FormSort,
            Notes = FormNotes,
        }));
        if (!ok) return;
        Refresh();
        // After a new account is added the form is emptied for the next entry. An edited account
        // stays in the form.
        if (id == 0) NewAccount();
        Dialogs.Info(L.T("تم حفظ الحساب"));
    }

    [RelayCommand]
    private void DeleteAccount()
    {
        if (!CanManage || Selected is null) return;
        if (!Dialogs.Confirm(L.F("حذف الحساب «{0}»؟", Selected.Name))) return;
        if (Guard.Run(() => AccountService.Delete(Selected.Account.Id)))
        {
            // The form is cleared before Refresh so it does not keep showing the deleted account.
            NewAccount();
            Refresh();
        }
    }

    [RelayCommand]
    private void SaveDefaults()
    {
        if (!CanManage) return;
        // A picker left empty passes a null Id for that payment method.
        AccountService.SetDefault(PaymentMethod.Cash, DefaultCash?.Id);
        AccountService.SetDefault(PaymentMethod.Card, DefaultCard?.Id);
        AccountService.SetDefault(PaymentMethod.Transfer, DefaultTransfer?.Id);
        AppSettings.Set("AccAllowNegative", AllowNegative.ToString());
        // The audit entry lists the three names joined by " / ". An empty picker leaves a blank
        // part.
        AuditService.Log(L.T("إعدادات الخزنة"),
            $"{DefaultCash?.Name} / {DefaultCard?.Name} / {DefaultTransfer?.Name}");
        Dialogs.Info(L.T("تم حفظ الحسابات الافتراضية"));
    }

    [RelayCommand]
    private void RunStatement()
    {
        if (StatementAccount is null)
        {
            Statement = [];
            return;
        }
        (StatementOpening, Statement) = AccountService.Statement(StatementAccount.Id, From, To);
        // With no movements the closing balance equals the opening balance. For example, an
        // opening of 500 and no rows gives a closing of 500.
        StatementClosing = Statement.Count > 0 ? Statement[^1].Balance : StatementOpening;
    }

    [RelayCommand]
    private void RunReport()
    {
        var (rows, kinds) = AccountService.Report(From, To);
        Report = rows;
        // The service returns kind totals as tuples, which are wrapped here for binding.
        Kinds = kinds.Select(k => new AccountKindTotal(k.Item1, k.Item2, k.Item3)).ToList();
        // Re-run so the statement tab follows the same date range as the report.
        RunStatement();
    }

    [RelayCommand]
    private void Range(string key)
    {
        var today = DateTime.Today;
        var first = new DateTime(today.Year, today.Month, 1);
        (From, To) = key switch
        {
            "today" => (today, today),
            "month" => (first, today),
            "lastmonth" => (first.AddMonths(-1), first.AddDays(-1)),
            "year" => (new DateTime(today.Year, 1, 1), today),
            _ => (From, To),
        };
        RunReport();
    }

    [RelayCommand]
    private void ExportStatement()
    {
        if (StatementAccount is null) return;
        var table = new DataTable();
        foreach (var h in new[] { L.T("التاريخ"), L.T("النوع"), L.T("البيان"),
            L.T("داخل"), L.T("خارج"), L.T("الرصيد"), L.T("بواسطة") })
            table.Columns.Add(h);
        // Exports the rows already on screen without a new query. A zero In or Out is written as
        // an empty cell.
        foreach (var r in Statement)
            table.Rows.Add(r.Date.ToString("yyyy/MM/dd HH:mm"), r.KindName, r.Notes,
                r.In == 0 ? "" : r.In.ToString("N2"),
                r.Out == 0 ? "" : r.Out.ToString("N2"),
                r.Balance.ToString("N2"), r.UserName);

        ExcelExporter.Export(new ReportResult
        {
            Title = L.F("كشف حساب {0}", StatementAccount.Name),
            Period = L.F("من {0:yyyy/MM/dd} إلى {1:yyyy/MM/dd}", From, To),
            Table = table,
            Summary =
            [
                new SummaryItem(L.T("رصيد أول المدة"), StatementOpening.ToString("N2")),
                new SummaryItem(L.T("الداخل"), Statement.Sum(r => r.In).ToString("N2")),
                new SummaryItem(L.T("الخارج"), Statement.Sum(r => r.Out).ToString("N2")),
                new SummaryItem(L.T("رصيد آخر المدة"), StatementClosing.ToString("N2"), true),
            ],
        });
    }

    private void Refresh()
    {
        // Load runs first so RunReport and RunStatement see the rebuilt lists and resolved
        // pickers.
        Load();
        RunReport();
    }

    // ------------------------------------------------------------------
    // تحميل الحساب في النموذج
    // ------------------------------------------------------------------
    partial void OnSelectedChanged(AccountSummary? value)
    {
        // Clearing the selection leaves the form as it is.
        if (value is null) return;
        var a = value.Account;
        FormName = a.Name;
        FormType = Types.First(t => t.Value == a.Type);
        FormNumber = a.Number ?? "";
        FormOpening = a.OpeningBalance;
        FormActive = a.IsActive;
        FormSort = a.SortOrder;
        FormNotes = a.Notes ?? "";
        // Also points the statement at the selected account, which triggers
        // OnStatementAccountChanged.
        StatementAccount = a;
    }

    /// <summary>
    /// Runs on every change of StatementAccount, so Load and Selected changes re-run the statement
    /// as well.
    /// </summary>
    partial void OnStatementAccountChanged(Account? value) => RunStatement();

    /// <summary>
    /// Returns the instance from the current Active list, or null if that account is no longer
    /// active.
    /// </summary>
    private Account? Resolve(Account? a)
        => a is null ? null : Active.FirstOrDefault(x => x.Id == a.Id);

    private Account? Lookup(PaymentMethod m)
    {
        var id = AccountService.Default(m);
        return id is null ? null : Active.FirstOrDefault(a => a.Id == id);
    }
}
