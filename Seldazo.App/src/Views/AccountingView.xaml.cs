/*
 * Code-behind for the accounting user control; it only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using Seldazo.Core.Localization;

namespace Seldazo.App.Views
{
    public partial class AccountingView : UserControl
    {
        public AccountingView()
        {
            InitializeComponent();
        }
    }
}
