/*
 * Code-behind for the installments screen; it only loads the XAML layout.
 */
using System.Windows.Controls;

namespace Seldazo.App.Views;

/// <summary>شاشة الأقساط.</summary>
public partial class InstallmentsView : UserControl
{
    public InstallmentsView()
    {
        InitializeComponent();
    }
}
