using System.Globalization;
using System.Windows;
using Seldazo.App.Views;
using Seldazo.Core;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Security;

namespace Seldazo.App.Infrastructure;

/// <summary>
/// رسائل وأسئلة المستخدم. كلها بتتفتح فوق الشباك النشط، ولو الفحص الآلي شغال (Interceptor)
/// الرسالة بتروح له ومفيش صندوق بيظهر.
/// </summary>
public static class Dialogs
{
    /// <summary>
    /// Set by the smoke run: every message goes here instead of a modal box. Confirm then answers
    /// yes, a prompt keeps its initial value, and an approval is refused.
    /// </summary>
    public static Action<string>? Interceptor { get; set; }

    public static bool Confirm(string message, string? title = null)
    {
        if (Intercepted(message, title)) return true;
        return Box(message, title ?? L.T("تأكيد"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    public static void Info(string message, string? title = null)
    {
        if (Intercepted(message, title)) return;
        Box(message, title ?? Brand.Name, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    public static void Error(string message, string? title = null)
    {
        if (Intercepted(message, title)) return;
        Box(message, title ?? L.T("خطأ"), MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>The text as typed, or null when the prompt was cancelled.</summary>
    public static string? Prompt(string title, string label, string initial = "")
    {
        if (Intercepted(label, title)) return initial;
        var w = Owned(new InputWindow(title, label, initial));
        return w.ShowDialog() == true ? w.Value : null;
    }

    /// <summary>
    /// A number, or null when cancelled. Text that is not a number is refused with a message and
    /// the prompt opens again on what was typed.
    /// </summary>
    public static decimal? PromptNumber(string title, string label, decimal? initial = null)
    {
        var text = initial?.ToString("0.####", CultureInfo.InvariantCulture) ?? "";
        if (Intercepted(label, title)) return initial;
        while (true)
        {
            var w = Owned(new InputWindow(title, label, text));
            if (w.ShowDialog() != true) return null;
            if (Num.TryParse(w.Value, out var value)) return value;
            Error(L.T("اكتب رقم صحيح"));
            text = w.Value;
        }
    }

    /// <summary>
    /// The name to record for an action that needs <paramref name="permission"/>: the signed-in
    /// user when they hold it, otherwise an approver's; null when nobody approved.
    /// </summary>
    public static string? Authorize(string permission, string reason)
    {
        if (Session.Can(permission)) return Session.UserName;
        return RequestApproval(reason, r => r.Has(permission));
    }

    /// <summary>
    /// Asks for the credentials of a user whose role passes <paramref name="canApprove"/> and
    /// returns that user's name, or null when cancelled.
    /// </summary>
    public static string? RequestApproval(string reason, Func<Role, bool> canApprove)
    {
        if (Intercepted(reason, L.T("موافقة مدير"))) return null;
        var w = Owned(new ApprovalWindow(reason, canApprove));
        if (w.ShowDialog() != true || w.Approver is not { } user) return null;
        return string.IsNullOrWhiteSpace(user.FullName) ? user.Username : user.FullName;
    }

    private static bool Intercepted(string message, string? title)
    {
        if (Interceptor is not { } sink) return false;
        sink(title is null ? message : title + ": " + message);
        return true;
    }

    private static Window? ActiveWindow() =>
        Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);

    private static T Owned<T>(T window) where T : Window
    {
        var owner = ActiveWindow();
        if (owner != null)
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        return window;
    }

    private static MessageBoxResult Box(string message, string title, MessageBoxButton buttons, MessageBoxImage image)
    {
        var options = L.IsArabic ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : MessageBoxOptions.None;
        var owner = ActiveWindow();
        return owner != null
            ? MessageBox.Show(owner, message, title, buttons, image, MessageBoxResult.None, options)
            : MessageBox.Show(message, title, buttons, image, MessageBoxResult.None, options);
    }
}
