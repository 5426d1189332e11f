/*
 * Lets a user set a new admin password using a one-time code from the license server. The user
 * enters the code and the new password twice. OnReset checks these, then sends the license key,
 * machine id and code to the server. The password is changed through AuthService only after the
 * returned token decodes against the configured public key and passes the admin-reset check for
 * this product, this machine and the current UTC time. ResetUsername then holds the login name,
 * and the dialog closes with true.
 */
using System;
using System.Linq;
using System.Windows;
using Seldazo.App.Infrastructure;
using Seldazo.App.Licensing;
using Seldazo.Core.Localization;
using Seldazo.Core.Licensing;
using Seldazo.Core.Services;

namespace Seldazo.App.Views;

/// <summary>
/// نسيت كلمة سر المدير: السيرفر بيبعت كود (مربوط بالـClaim Key + رقم الجهاز)
/// يكتبه هنا ويختار كلمة سر جديدة.
/// </summary>
public partial class AdminResetWindow : Window
{
    /// <summary>
    /// Set only after a successful reset; it stays null if the window closes any other way.
    /// </summary>
    public string? ResetUsername { get; private set; }

    public AdminResetWindow()
    {
        InitializeComponent();
        Machine.Text = LicenseManager.MachineId;
        // A non-empty license key selects the online-account instructions. A missing payload or an
        // empty key is treated as a trial, so the text asks the user to send the machine id to
        // support.
        Steps.Text = LicenseManager.Payload?.Key?.Length > 0
            ? L.T("1) ادخل حسابك على موقعنا ← «تراخيصي» ← «نسيت كلمة سر مدير البرنامج؟» وهيظهرلك كود.\n2) اكتب الكود هنا واختار كلمة سر جديدة.\nالكود صالح نص ساعة ولمرة واحدة، والجهاز لازم يكون متصل بالإنترنت.")
            : L.T("البرنامج لسه نسخة تجريبية: ابعت رقم الجهاز اللي تحت للدعم الفني وهيبعتلك كود، واكتبه هنا واختار كلمة سر جديدة.\nالجهاز لازم يكون متصل بالإنترنت.");
        Loaded += (_, _) => Code.Focus();
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        // Clipboard failures are swallowed so a failed copy leaves the window usable.
        try { Clipboard.SetText(Machine.Text); } catch { }
    }

    private async void OnReset(object sender, RoutedEventArgs e)
    {
        Error.Text = "";
        // Keeps only letters and digits, so "ABCD-2345" becomes "ABCD2345" (length 8). Dashes and
        // spaces therefore don't count toward the length.
        var code = new string(Code.Text.Where(char.IsLetterOrDigit).ToArray());
        if (code.Length != 8) { Error.Text = L.T("الكود 8 حروف وأرقام (زي ABCD-2345)"); return; }
        if (Pass1.Password.Length < 4) { Error.Text = L.T("كلمة المرور يجب أن تكون 4 أحرف على الأقل"); return; }
        if (Pass1.Password != Pass2.Password) { Error.Text = L.T("كلمتين السر مش زي بعض"); return; }

        // Disabled while the server call is awaited to block a second submit. The finally block
        // turns it back on for every exit, including the early returns.
        Go.IsEnabled = false;
        try
        {
            var client = new LicenseClient(LicenseConfig.ServerUrl);
            var response = await client.AdminResetAsync(
                LicenseManager.Payload?.Key, LicenseManager.MachineId, code);
            if (!response.Ok) { Error.Text = response.Message ?? L.T("الكود غلط أو انتهت صلاحيته"); return; }

            // توقيع موثّق + منتج + "صدر للجهاز ده" + ساعة صحيحة الآن
            var claim = LicenseVerifier.Decode(response.Token, LicenseConfig.PublicKeyPem);
            // An Ok reply alone changes nothing; the signed token must also pass this check.
            if (!LicenseVerifier.IsValidAdminReset(claim, LicenseConfig.Product,
                    LicenseManager.MachineId, DateTime.UtcNow))
            {
                Error.Text = L.T("رد السيرفر مش موثّق — تأكد إن ساعة الجهاز مظبوطة وجرّب تاني");
                return;
            }

            // The local password changes only here, after both the server and the token checks
            // have passed.
            ResetUsername = AuthService.ResetAdminPassword(Pass1.Password);
            Dialogs.Info(L.F("تم تغيير كلمة سر المدير ✓\nاسم الدخول: {0}", ResetUsername!));
            DialogResult = true;
        }
        catch (System.InvalidOperationException ex)
        {
            // Only InvalidOperationException is shown in the window; other exception types are not
            // handled here.
            Error.Text = ex.Message;
        }
        finally { Go.IsEnabled = true; }
    }
}
