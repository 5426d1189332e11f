using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Seldazo.App.Infrastructure;
using Seldazo.Core;
using Seldazo.Core.Localization;
using Seldazo.Core.Entities;
using Seldazo.Core.Security;
using Seldazo.Core.Services;

namespace Seldazo.App.ViewModels;

/// <summary>One row in the left navigation.</summary>
public class NavItem
{
    public string Key { get; set; } = "";
    public string Title { get; set; } = "";
    public string Glyph { get; set; } = "";
    /// <summary>Builds the page. Called on every navigation so the page
    /// re-reads its data.</summary>
    public Func<object>? Create { get; set; }
}

/// <summary>
/// The shell: left navigation + a content area showing the selected page.
/// </summary>
public partial class MainViewModel : ObservableObject,
    IRecipient<ModulesChangedMessage>, IRecipient<Seldazo.App.Infrastructure.ProductsChangedMessage>,
    IRecipient<OpenOrderMessage>, IRecipient<StartReturnMessage>,
    IRecipient<ShowShiftInvoicesMessage>
{
    [ObservableProperty] private NavItem? _selectedNav;
    [ObservableProperty] private object? _currentPage;

    public string AppName => Brand.Name;
    public string UserName => Session.UserName;
    public string RoleName => Session.Role?.Name ?? "";
    public string ShopName => AppSettings.ShopName;
    public string BusinessName => Display.Of(AppSettings.BusinessType);

    public bool CanSell => Session.Can(Perm.PosSell);

    /// Whether the tables section is switched on and the user may sell.
    public bool ShowTables => Features.Tables && CanSell;

    public bool ShowOrders => CanSell;

    [ObservableProperty] private string _clock = "";

    public ObservableCollection<NavItem> NavItems { get; } = new();

    [ObservableProperty] private int _openOrders;

    [ObservableProperty] private bool _showTrialBadge;
    [ObservableProperty] private string _trialBadge = "";
    [ObservableProperty] private string _licenseLine = "";

    public void RefreshLicense()
    {
        ShowTrialBadge = Licensing.LicenseManager.IsTrial;
        TrialBadge = L.F("نسخة تجريبية — متبقي {0} يوم — فعّل الآن",
            Licensing.LicenseManager.DaysLeft);
        LicenseLine = Licensing.LicenseManager.ShortStatus;
    }

    public MainViewModel()
    {
        BuildNav();

        // Registered after BuildNav so incoming navigation messages always find the item list
        // filled.
        WeakReferenceMessenger.Default.RegisterAll(this);
        RefreshLicense();
        RefreshOrders();

        // Users without the dashboard land on tables (or the till); everyone
        // else lands on the first item.
        var landing = NavItems.FirstOrDefault(n => n.Key == (Features.Tables ? "tables" : "pos"));
        // Picks the landing item only for users without the dashboard; if the chosen item is not
        // in the list, the first visible item is used, or null when the list is empty.
        SelectedNav = landing is not null && !Session.Can(Perm.DashboardView) ? landing : NavItems.FirstOrDefault();
    }

    private void BuildNav()
    {
        NavItems.Clear();
        // Every Create is a delegate, so a page is only built when it is opened.
        AddNav("dashboard", L.T("لوحة التحكم"), "\uE80F", Session.Can(Perm.DashboardView),
            () => new DashboardViewModel(this));
        AddNav("pos", L.T("نقطة البيع"), "\uE7BF", Session.Can(Perm.PosSell) || Session.Can(Perm.PosReturn),
            () => new PosViewModel());
        AddNav("tables", L.T("الترابيزات والطلبات"), "\uE8A1",
            Features.Tables && Session.Can(Perm.PosSell),
            () => new TablesViewModel());
        AddNav("products", L.T("الأصناف والمخزون"), "\uE7B8",
            Session.Can(Perm.ProductsView) || Session.Can(Perm.ProductsManage),
            () => new ProductsViewModel());
        AddNav("pricelists", L.T("قوايم الأسعار والسيريال"), "\uE8EC",
            Session.Can(Perm.ProductsView) || Session.Can(Perm.ProductsManage),
            () => new PriceListsViewModel());
        AddNav("recipes", L.T("الوصفات والتصنيع"), "\uE9D5",
            Modules.Recipes && Session.Can(Perm.RecipesManage),
            () => new RecipesViewModel());
        AddNav("purchases", L.T("المشتريات"), "\uE7BF", Session.Can(Perm.PurchasesManage),
            () => new PurchaseViewModel());
        AddNav("suppliers", L.T("الموردين"), "\uE716",
            Session.Can(Perm.SuppliersManage) || Session.Can(Perm.PurchasesManage),
            () => new SuppliersViewModel());
        AddNav("invoices", L.T("الفواتير"), "\uE8A5", Session.Can(Perm.InvoicesView),
            () => new InvoicesViewModel());
        AddNav("einvoice", L.T("الفاتورة الإلكترونية"), "\uE8F1", Session.Can(Perm.EInvoiceManage),
            () => new EInvoiceViewModel());
        AddNav("customers", L.T("العملاء"), "\uE77B", Session.Can(Perm.CustomersManage),
            () => new CustomersViewModel());
        AddNav("loyalty", L.T("الولاء والعروض"), "\uE8EC",
            Modules.Loyalty && Session.Can(Perm.LoyaltyManage),
            () => new LoyaltyViewModel());
        AddNav("installments", L.T("التقسيط"), "\uE787",
            Modules.Installments && Session.Can(Perm.InstallmentsManage),
            () => new InstallmentsViewModel());
        AddNav("subscriptions", L.T("الاشتراكات"), "\uE823",
            Modules.Subscriptions && Session.Can(Perm.SubscriptionsManage),
            () => new SubscriptionsViewModel());
        AddNav("repairs", L.T("الصيانة"), "\uE90F",
            Modules.Repairs && Session.Can(Perm.RepairsManage),
            () => new RepairsViewModel());
        AddNav("bookings", L.T("الحجوزات والمواعيد"), "\uE787",
            Modules.Bookings && (Session.Can(Perm.BookingsManage) || Session.Can(Perm.BookingsMedical)),
            () => new BookingsViewModel());
        AddNav("optical", L.T("النظارات والمقاسات"), "\uE7B3",
            Modules.Optical && Session.Can(Perm.OpticalManage),
            () => new OpticalViewModel());
        AddNav("rentals", L.T("الإيجارات والوحدات"), "\uE192",
            Modules.Rentals && Session.Can(Perm.RentalsManage),
            () => new RentalsViewModel());
        AddNav("expenses", L.T("المصروفات"), "\uE8C7", Session.Can(Perm.ExpensesView),
            () => new ExpensesViewModel());
        AddNav("hr", L.T("الموارد البشرية"), "\uE716",
            Modules.Hr && (Session.Can(Perm.HrView) || Session.Can(Perm.HrManage)),
            () => new HrViewModel());
        AddNav("accounts", L.T("الخزنة والحسابات"), "\uE825",
            Session.Can(Perm.AccountsView) || Session.Can(Perm.AccountsManage),
            () => new AccountsViewModel());
        AddNav("assets", L.T("إدارة الأصول"), "\uE80F",
            Modules.Assets && Session.Can(Perm.AssetsManage),
            () => new AssetsViewModel());
        AddNav("shift", L.T("تقفيل الوردية"), "\uE823", ShiftService.Enabled && Session.Can(Perm.ShiftClose),
            () => new ShiftViewModel());
        // Shown with either accounting permission.
        AddNav("accounting", L.T("المحاسبة"), "\uE8EF",
            AccountingService.Enabled && (Session.Can(Perm.AccountingView) || Session.Can(Perm.AccountingManage)),
            () => new AccountingViewModel());
        AddNav("reports", L.T("التقارير والإحصائيات"), "\uE9D2",
            Session.Can(Perm.ReportsSales) || Session.Can(Perm.ReportsFinancial),
            () => new ReportsViewModel());
        // One page for both suggestion sets; each is gated by its own module and permission.
        AddNav("insights", L.T("التحليلات واقتراح الشراء"), "\uE9D2",
            Modules.Procurement && Session.Can(Perm.ProcurementRequest)
            || Modules.Bi && Session.Can(Perm.BiView),
            () => new InsightsViewModel());
        AddNav("users", L.T("المستخدمون والصلاحيات"), "\uE716", Session.Can(Perm.UsersManage),
            () => new UsersViewModel());
        AddNav("backup", L.T("النسخ الاحتياطي"), "\uE8F7", Session.Can(Perm.BackupManage),
            () => new BackupViewModel());
        AddNav("audit", L.T("سجل المراجعة"), "\uE81C", Session.Can(Perm.AuditView),
            () => new AuditViewModel());
        AddNav("settings", L.T("الإعدادات"), "\uE713", Session.Can(Perm.SettingsManage),
            () => new SettingsViewModel());
    }

    /// <summary>
    /// Hidden items are never added, so key lookups elsewhere double as permission checks.
    /// </summary>
    private void AddNav(string key, string title, string glyph, bool show, Func<object> create)
    {
        if (show)
            NavItems.Add(new NavItem { Key = key, Title = title, Glyph = glyph, Create = create });
    }

    public void Receive(ModulesChangedMessage message)
    {
        // Rebuilding clears NavItems, so the old SelectedNav no longer belongs to the list and a
        // new selection is always made below.
        BuildNav();
        // ShowTables reads Features and the session directly, so nothing else raises its change.
        OnPropertyChanged(nameof(ShowTables));
        OnPropertyChanged(nameof(BusinessName));

        // Land back on the settings page, where the modules are switched.
        SelectedNav = NavItems.FirstOrDefault(n => n.Key == "settings")
            ?? NavItems.FirstOrDefault();
    }

    public void Receive(ProductsChangedMessage message) => RefreshOrders();

    /// <summary>Opens an order in the point of sale.</summary>
    public void Receive(OpenOrderMessage message)
    {
        NavItem? nav = NavItems.FirstOrDefault(n => n.Key == "pos");
        if (nav is null)
            return;

        // Same tidy-up the navigation does for the page being left.
        if (CurrentPage is PosViewModel old)
            old.Detach();

        PosViewModel startup = new();
        // Selecting silently keeps OnSelectedNavChanged from building a second page and replacing
        // the one built here.
        SelectedNavSilently(nav);
        CurrentPage = startup;
        // LoadOrder runs only after the fresh page is set as CurrentPage, so the order loads into
        // the page on screen; a failure is handled by Guard.Run and leaves that empty till
        // showing.
        Guard.Run(() => startup.LoadOrder(message.OrderId, message.TableId, message.Type));
    }

    /// <summary>
    /// Opens the invoices page narrowed to the chosen shift. The page reads the
    /// pending shift when it is created.
    /// </summary>
    public void Receive(ShowShiftInvoicesMessage message)
    {
        // Checks the built navigation, so the answer follows both the permission and the current
        // module set.
        if (NavItems.All(n => n.Key != "invoices"))
        {
            Dialogs.Error(L.T("ليس لديك صلاحية هذه العملية"));
            return;
        }
        // The shift is set before Navigate because the invoices page reads it when it is
        // constructed.
        InvoicesViewModel.PendingShift = message.ShiftId;
        Navigate("invoices");
    }

    /// <summary>
    /// Opens the return screen for a sale or a purchase, whichever page is
    /// currently open.
    /// </summary>
    public void Receive(StartReturnMessage message)
    {
        // The message's Purchase flag, not the page on screen, decides which page gets the return.
        string key = message.Purchase ? "purchases" : "pos";
        NavItem? nav = NavItems.FirstOrDefault(n => n.Key == key);
        if (nav is null)
        {
            Dialogs.Error(L.T("ليس لديك صلاحية هذه العملية"));
            return;
        }

        // Same tidy-up the navigation does for the page being left.
        if (CurrentPage is PosViewModel old)
            old.Detach();

        SelectedNavSilently(nav);
        if (message.Purchase)
        {
            PurchaseViewModel page = new();
            CurrentPage = page;
            // The page is placed on screen before the return starts, matching the order used when
            // opening an order.
            page.StartReturn(message.Number);
        }
        else
        {
            PosViewModel page = new();
            CurrentPage = page;
            page.StartReturn(message.Number);
        }
    }

    // Selects the item without building its page; the caller sets the page itself.
    private void SelectedNavSilently(NavItem item)
    {
        // The flag is reset right after the assignment, so only this one change is skipped.
        _silent = true;
        SelectedNav = item;
        _silent = false;
    }

    /// <summary>Set while the selection changes without opening a page.</summary>
    private bool _silent;

    partial void OnSelectedNavChanged(NavItem? value)
    {
        // A null selection or a silent change only moves the highlight; the caller then owns
        // CurrentPage.
        if (value is null || _silent)
            return;

        // The outgoing till is detached before it is replaced.
        if (CurrentPage is PosViewModel old)
            old.Detach();

        // Create is called on every selection, so each visit gets a new page that re-reads its
        // data; if Create throws, Guard.Run handles it and the previous page stays in CurrentPage.
        Guard.Run(() => CurrentPage = value.Create!());
        // The open-order count is re-read after every page switch, so it reflects orders opened or
        // closed on the page just left.
        RefreshOrders();
    }

    /// <summary>Open a module by key.</summary>
    public void Navigate(string key)
    {
        NavItem? item = NavItems.FirstOrDefault(n => n.Key == key);
        if (item is null)
            return;

        // Already selected: selecting it again changes nothing, so rebuild the page here.
        if (ReferenceEquals(SelectedNav, item))
        {
            // Assigning the same item to SelectedNav raises no change, so without this line a
            // repeat visit would keep the stale page.
            if (CurrentPage is PosViewModel old)
                old.Detach();
            Guard.Run(() => CurrentPage = item.Create!());
            return;
        }
        SelectedNav = item;
    }

    /// <summary>Opens the online help page for the module on screen.</summary>
    [RelayCommand]
    private void OpenGuide()
    {
        // With nothing selected, help opens for the dashboard.
        string c = SelectedNav?.Key ?? "dashboard";
        Uri url = new(new(Licensing.LicenseConfig.ServerUrl),
            "guide.php?v=desktop&c=" + Uri.EscapeDataString(c) + (L.IsEnglish ? "&lang=en" : ""));
        Guard.Run(() => System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(url.ToString()) { UseShellExecute = true }));
    }

    [RelayCommand] private void GoToPos() => Navigate("pos");

    /// <summary>With the tables section on, opens the tables; otherwise the point of sale.</summary>
    [RelayCommand]
    private void GoToTables() => Navigate(Features.Tables ? "tables" : "pos");

    public void RefreshOrders()
    {
        try
        {
            // Any failure reading orders shows zero instead of breaking the shell or the page
            // switch that called this.
            OpenOrders = OrderService.GetOpen().Count;
        }
        catch
        {
            OpenOrders = 0;
        }
    }

    public void Tick()
    {
        // "hh" with "tt" gives a 12-hour clock; day and AM/PM names follow L.DisplayCulture. Tick
        // only updates the text, so the caller sets how often it runs.
        Clock = DateTime.Now.ToString("dddd  yyyy/MM/dd  hh:mm tt", L.DisplayCulture);
    }
}
