/*
 * License management dialog that reads everything from LicenseManager and rebuilds itself through
 * Refresh after each activate, online-check or deactivate call. Each async action disables the
 * window while it awaits, then ShowResult prints the error or success text and refreshes. In
 * blocking mode Continue returns whether the program may be used and Exit returns false; otherwise
 * Continue just closes.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using Seldazo.App.Infrastructure;
using Seldazo.App.Licensing;
using Seldazo.Core.Licensing;
using Seldazo.Core.Localization;
using Seldazo.Core.Services;

namespace Seldazo.App.Views;

/// <summary>شاشة إدارة التفعيل: تفعيل بمفتاح، التحقق الأونلاين، إلغاء التفعيل، وشراء.</summary>
public partial class LicenseWindow : Window
{
    private readonly bool _blocking;

    public LicenseWindow(bool blocking = false)
    {
        InitializeComponent();
        _blocking = blocking;
        MachineText.Text = LicenseManager.MachineId;
        Vendor.Text = LicenseConfig.VendorContact;
        Refresh();
        Loaded += (_, _) => { if (ActivatePanel.IsVisible) KeyBox.Focus(); };
    }

    private void Refresh()
    {
        var payload = LicenseManager.Payload;
        var state = LicenseManager.State;
        bool activated = state == LicenseState.Activated;

        StatusText.Text = LicenseManager.StatusText;
        // Activated gets success colours, Trial accent colours, and every other state danger
        // colours, all looked up as window resources.
        var (bg, fg) = state switch
        {
            LicenseState.Activated => ("SuccessSoft", "Success"),
            LicenseState.Trial => ("AccentSoft", "AccentDark"),
            _ => ("DangerSoft", "Danger"),
        };
        StatusCard.Background = (System.Windows.Media.Brush)FindResource(bg);
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource(fg);

        var details = new List<string>();
        if (activated && payload != null)
        {
            details.Add(L.F("العميل: {0}", payload.Customer));
            details.Add(L.F("الإصدار: {0} — الأجهزة المسموحة: {1}", payload.EditionName, payload.MaxDevices));
            details.Add(L.F("المفتاح: {0}", Mask(payload.Key)));
        }
        if (LicenseManager.LastOnlineCheck is DateTime last) details.Add(L.F("آخر تحقق أونلاين: {0:yyyy/MM/dd HH:mm}", last));
        DetailsText.Text = string.Join("\n", details);
        DetailsText.Visibility = details.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // When activated, the deactivate button and move hint are shown and key entry is hidden;
        // otherwise the reverse.
        ActivatePanel.Visibility = activated ? Visibility.Collapsed : Visibility.Visible;
        DeactivateButton.Visibility = activated ? Visibility.Visible : Visibility.Collapsed;
        MoveHint.Visibility = DeactivateButton.Visibility;
        // Continue is enabled only when LicenseManager allows use, so a blocking window cannot
        // return true while the program is unusable.
        ContinueButton.IsEnabled = LicenseManager.CanUse;
        ContinueButton.Content = _blocking ? L.T("متابعة") : L.T("إغلاق");
        ExitButton.Visibility = _blocking ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Null or keys shorter than 12 characters are shown as-is, with null becoming empty; longer
    /// keys keep the first 12 and last 5 characters, so a 20-character key shows 12 characters, the
    /// bullet run, a dash and its last 5.
    /// </summary>
    private static string Mask(string? key)
        => string.IsNullOrEmpty(key) || key.Length < 12 ? key ?? "" : key[..12] + "•••••-" + key[^5..];

    private void Busy(bool busy)
    {
        // Disabling the whole window blocks repeat clicks while an await is pending.
        IsEnabled = !busy;
        Cursor = busy ? Cursors.Wait : null;
    }

    private void ShowResult(string? error, string success)
    {
        // A null error means success: the success text appears in the success colour, otherwise
        // the error in the danger colour, and the panels are then rebuilt for the new state.
        Message.Text = error ?? success;
        Message.Foreground = (System.Windows.Media.Brush)FindResource(error == null ? "Success" : "Danger");
        Refresh();
    }

    private async void OnActivate(object sender, RoutedEventArgs e)
    {
        Busy(true);
        string? error = await LicenseManager.ActivateAsync(KeyBox.Text);
        Busy(false);
        // The action is audited only when activation succeeded.
        if (error == null)
            AuditService.Log(L.T("تفعيل البرنامج"), LicenseManager.StatusText, null);
        ShowResult(error, L.T("تم تفعيل البرنامج بنجاح ✓ شكراً لثقتك"));
    }

    private async void OnCheck(object sender, RoutedEventArgs e)
    {
        Busy(true);
        string? error = await LicenseManager.RefreshAsync();
        Busy(false);
        ShowResult(error, L.T("تم التحقق من الترخيص ✓"));
    }

    private async void OnDeactivate(object sender, RoutedEventArgs e)
    {
        if (!Dialogs.Confirm(L.T("إلغاء تفعيل البرنامج من هذا الجهاز؟\nيمكنك بعدها استخدام نفس المفتاح على جهاز آخر.")))
            return;
        Busy(true);
        string? error = await LicenseManager.DeactivateAsync();
        Busy(false);
        if (error == null)
            AuditService.Log(L.T("إلغاء تفعيل البرنامج من الجهاز"));
        ShowResult(error, L.T("تم إلغاء التفعيل من هذا الجهاز"));
    }

    private void OnBuy(object sender, RoutedEventArgs e)
    {
        string referral = LicenseManager.ReferralCode;
        // Appends an escaped ?ref= query only when a referral code exists, then the #pricing
        // fragment; resolved against the server URL, index.php replaces its last path segment
        // unless that URL ends with a slash.
        string pricing = "index.php" + (string.IsNullOrEmpty(referral) ? "" : "?ref=" + Uri.EscapeDataString(referral)) + "#pricing";
        var url = new Uri(new Uri(LicenseConfig.ServerUrl), pricing);
        Guard.Run(() => Process.Start(new ProcessStartInfo(url.ToString()) { UseShellExecute = true }));
    }

    private void OnCopyMachine(object sender, RoutedEventArgs e)
    {
        // If setting the clipboard throws, the exception is swallowed and no confirmation appears.
        try
        {
            Clipboard.SetText(LicenseManager.MachineId);
            Message.Text = L.T("تم نسخ كود الجهاز");
        }
        catch { /* الحافظة مشغولة */ }
    }

    private void OnContinue(object sender, RoutedEventArgs e)
    {
        // In blocking mode the dialog result is whether the program can be used, not simply true.
        if (_blocking)
            DialogResult = LicenseManager.CanUse;
        else
            Close();
    }

    private void OnExit(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
