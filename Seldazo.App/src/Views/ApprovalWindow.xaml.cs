/*
 * Asks for credentials to approve an action that needs manager rights. The caller supplies the
 * reason text and a role predicate. OnApprove passes the username, password and predicate to
 * AuthService.VerifyApprover. A returned user becomes Approver and the dialog closes with true.
 */
using System;
using System.Windows;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Services;

namespace Seldazo.App.Views;

/// <summary>نافذة تحقق الهوية لموافقة المدير.</summary>
public partial class ApprovalWindow : Window
{
    private readonly Func<Role, bool> _canApprove;
    public User? Approver { get; private set; }

    public ApprovalWindow(string reason, Func<Role, bool> canApprove)
    {
        InitializeComponent();
        _canApprove = canApprove;
        Reason.Text = reason;
        Loaded += (_, _) => Username.Focus();
    }

    private void OnApprove(object sender, RoutedEventArgs e)
    {
        var user = AuthService.VerifyApprover(Username.Text, Password.Password, _canApprove);
        if (user == null)
        {
            Error.Text = L.T("البيانات غير صحيحة أو المستخدم ليس لديه صلاحية الموافقة على هذه العملية");
            // On failure only the password is cleared, so the username stays for a retry.
            Password.Clear();
            return;
        }
        Approver = user;
        DialogResult = true;
    }
}
