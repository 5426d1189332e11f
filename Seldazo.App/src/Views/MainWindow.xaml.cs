/*
 * The main shell window sets a MainViewModel as DataContext and runs three dispatcher timers: a 20
 * s clock that also refreshes orders, a 3 h license check and a 10 min e-invoice processing pass.
 * It also handles the sidebar, whose state is saved in the "SideCollapsed" setting, along with
 * full screen and keyboard shortcuts. Logout and a failed license check set _loggingOut before
 * closing, so OnClosing skips its confirmation, backup and logout steps.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Seldazo.App.Infrastructure;
using Seldazo.App.Licensing;
using Seldazo.App.ViewModels;
using Seldazo.Core.Localization;
using Seldazo.Core.Services;
using LicenseManager = Seldazo.App.Licensing.LicenseManager;

namespace Seldazo.App.Views;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(20) };
    private readonly DispatcherTimer _licenseTimer = new() { Interval = TimeSpan.FromHours(3) };
    private readonly DispatcherTimer _einvTimer = new() { Interval = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// Set before Close or Shutdown on the logout and license-failure paths so OnClosing returns
    /// right after the base call.
    /// </summary>
    private bool _loggingOut;

    public MainWindow()
    {
        InitializeComponent();
        _vm = new MainViewModel();
        DataContext = _vm;
        // Called once now so values show before the first 20 s tick.
        _vm.Tick();
        _clock.Tick += (_, _) => { _vm.Tick(); _vm.RefreshOrders(); };
        _clock.Start();
        _licenseTimer.Tick += OnLicenseTimer;
        _licenseTimer.Start();
        _einvTimer.Tick += (_, _) => Seldazo.Core.EInvoice.EInvoiceService.ProcessInBackground();
        _einvTimer.Start();
        // Also runs once at startup, because the timer's first tick comes only after 10 minutes.
        Seldazo.Core.EInvoice.EInvoiceService.ProcessInBackground();
        // A stored "1" means collapsed; a missing setting defaults to "0", which opens the
        // sidebar.
        SetSide(AppSettings.Get("SideCollapsed", "0") != "1");

        // Ctrl+K quick search, Ctrl+B sidebar, F11 full screen
        PreviewKeyDown += (_, e) =>
        {
            // HasFlag also matches when other modifiers are held, so Ctrl+Shift+K still opens
            // search.
            bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            if (e.Key == Key.K && ctrl)
            {
                QuickSearchWindow.Open(this, _vm);
                e.Handled = true;
            }
            else if (e.Key == Key.B && ctrl)
            {
                OnToggleSide(this, new RoutedEventArgs());
                e.Handled = true;
            }
            else if (e.Key == Key.F11)
            {
                OnFullScreen(this, new RoutedEventArgs());
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// Keeps _sideOpen, the visibility and the column width in step: 232 px when open, 0 when
    /// collapsed.
    /// </summary>
    private void SetSide(bool open)
    {
        _sideOpen = open;
        SideBar.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        SideCol.Width = open ? new GridLength(232) : new GridLength(0);
    }

    private void OnToggleSide(object sender, RoutedEventArgs e)
    {
        SetSide(!_sideOpen);
        // The stored value is the inverse of _sideOpen. A failed save is ignored, so the toggle
        // still applies for this session.
        try { AppSettings.Set("SideCollapsed", _sideOpen ? "0" : "1"); }
        catch (Exception) { } // not critical
    }

    private bool _sideOpen = true;
    /// <summary>
    /// Remembers the window state to restore on leaving full screen; it defaults to Maximized.
    /// </summary>
    private WindowState _beforeFull = WindowState.Maximized;

    private void OnFullScreen(object sender, RoutedEventArgs e)
    {
        // A WindowStyle of None serves as the marker that full screen is active.
        if (WindowStyle == WindowStyle.None)
        {
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            WindowState = _beforeFull;
            FullGlyph.Text = "\uE740";   // expand arrows
        }
        else
        {
            _beforeFull = WindowState;
            // Dropping to Normal before removing the border and maximizing again makes WPF
            // recompute the maximized bounds for the borderless window.
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
            FullGlyph.Text = "\uE73F";   // restore arrows
        }
    }

    private void OnQuickSearch(object sender, RoutedEventArgs e) =>
        QuickSearchWindow.Open(this, _vm);

    private void OnLogout(object sender, RoutedEventArgs e)
    {
        if (!Dialogs.Confirm(L.T("تسجيل الخروج من البرنامج؟"))) return;
        // The flag is set and the timers stopped before Close, so no prompt appears and no tick
        // fires on the closed window. Login is then shown again.
        _loggingOut = true;
        _clock.Stop();
        _licenseTimer.Stop();
        _einvTimer.Stop();
        AppSettings.ClearAutoLogin();
        AuthService.Logout();
        ScaleService.Instance.Stop();
        Close();
        App.ShowLogin();
    }

    private void OnLicense(object sender, RoutedEventArgs e)
    {
        var win = new LicenseWindow { Owner = this };
        win.ShowDialog();
        _vm.RefreshLicense();
    }

    /// <summary>Periodic re-validation — enables deactivation without an app restart.</summary>
    private async void OnLicenseTimer(object? sender, EventArgs e)
    {
        try
        {
            if (LicenseManager.LastOnlineCheck > DateTime.Now.AddDays(-1) &&
                LicenseManager.CanUse &&
                (LicenseManager.Payload?.Expires ?? DateTime.MaxValue) > DateTime.UtcNow)
            {
                _vm.RefreshLicense();
                return;
            }
            await LicenseManager.RefreshAsync();
            _vm.RefreshLicense();
            if (!LicenseManager.CanUse)
            {
                var stillOk = new LicenseWindow(blocking: true) { Owner = this }.ShowDialog() == true;
                if (!stillOk)
                {
                    _loggingOut = true;
                    AuthService.Logout();
                    Application.Current.Shutdown();
                }
            }
        }
        catch (Exception ex) { Guard.Log(ex); }
    }

    private void OnChangePassword(object sender, RoutedEventArgs e)
    {
        var oldPass = Dialogs.Prompt(L.T("تغيير كلمة المرور"),
            L.T("كلمة المرور الحالية"));
        // A null result means the prompt was cancelled.
        if (oldPass == null) return;
        var newPass = Dialogs.Prompt(L.T("تغيير كلمة المرور"),
            L.T("كلمة المرور الجديدة (4 أحرف على الأقل)"));
        if (newPass == null) return;
        // Confirms only when Guard.Run reports success.
        if (Guard.Run(() => AuthService.ChangeOwnPassword(oldPass, newPass)))
            Dialogs.Info(L.T("تم تغيير كلمة المرور"));
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_loggingOut) return;   // logging out already confirmed
        if (!Dialogs.Confirm(L.T("إغلاق البرنامج؟")))
        {
            e.Cancel = true;
            return;
        }
        // Safety copy of the whole database when closing (toggle in settings)
        if (AppSettings.AutoBackupOnExit)
        {
            // A failed backup is logged and does not stop the close.
            try { BackupService.AutoBackup("auto-exit"); } catch (Exception ex) { Guard.Log(ex); }
        }
        AuthService.Logout();
        Application.Current.Shutdown();
    }
}
