/*
 * Code-behind that only loads the control's XAML and holds no logic.
 */
using Seldazo.Core.Services;
using System.Windows;
using System.Windows.Controls;

namespace Seldazo.App.Views
{
    public partial class AccountsView : UserControl
    {
        public AccountsView() { InitializeComponent(); }
    }
}
