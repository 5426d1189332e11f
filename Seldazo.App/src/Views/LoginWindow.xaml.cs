/*
 * A modal login dialog that closes with DialogResult true once AuthService.Login accepts the
 * credentials. Login returns null on success and an error message otherwise. Switching language
 * closes the dialog with false and sets LanguageChanged, so the caller can tell a relaunch from a
 * cancel. A per-window failure counter disables the window for 10 seconds after five failed
 * attempts.
 */
using System.Windows;
using System.Windows.Controls;
using Seldazo.Core.Localization;
using Seldazo.Core.Services;

namespace Seldazo.App.Views;

public partial class LoginWindow : Window
{
    public bool LanguageChanged { get; private set; }
    /// <summary>
    /// Counts failed attempts in this window instance. Only the lockout timer resets it; a
    /// successful login closes the dialog instead.
    /// </summary>
    private int _failures;

    public LoginWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => Username.Focus();
        ShopName.Text = AppSettings.ShopName;
        // The button shows the label of the language that is not currently active.
        LanguageButton.Content = L.IsEnglish ? "العربية" : "English";
    }

    private void OnLanguage(object sender, RoutedEventArgs e)
    {
        // The new code is stored in AppSettings first, and then that same value is applied to L.
        AppSettings.Language = L.IsEnglish ? "ar" : "en";
        L.SetLanguage(AppSettings.Language);
        LanguageChanged = true;
        DialogResult = false; // relaunch the login in the new language
    }

    private void OnForgot(object sender, RoutedEventArgs e)
    {
        var win = new AdminResetWindow { Owner = this };
        // The form changes only when the reset dialog was confirmed and returned a username. The
        // password and error are then cleared so the new password can be typed.
        if (win.ShowDialog() == true && win.ResetUsername != null)
        {
            Username.Text = win.ResetUsername;
            Password.Clear();
            Password.Focus();
            Error.Text = "";
        }
    }

    private void OnLogin(object sender, RoutedEventArgs e)
    {
        // The username is rejected when blank or whitespace, but the password only when empty, so
        // a password made only of spaces still reaches AuthService.
        if (string.IsNullOrWhiteSpace(Username.Text) || string.IsNullOrEmpty(Password.Password))
        {
            Error.Text = L.T("اكتب اسم المستخدم وكلمة المرور");
            return;
        }
        var result = AuthService.Login(Username.Text, Password.Password);
        if (result == null)
        {
            DialogResult = true;
            return;
        }
        _failures++;
        Error.Text = result;
        Password.Clear();
        Password.Focus();

        // 5 failed tries → a 10 s lockout (brute-force guard)
        if (_failures >= 5)
        {
            // Disabling the whole window blocks input during the lockout. The tick handler stops
            // its own timer, so it runs once and allows five fresh attempts.
            IsEnabled = false;
            var t = new System.Windows.Threading.DispatcherTimer
            { Interval = TimeSpan.FromSeconds(10) };
            t.Tick += (_, _) =>
            {
                t.Stop();
                IsEnabled = true;
                _failures = 0;
                Error.Text = "";
                Password.Focus();
            };
            t.Start();
            // Replaces the failure message set above while the lockout lasts.
            Error.Text = L.T("محاولات كثيرة خاطئة — انتظر 10 ثوانٍ");
        }
    }
}
