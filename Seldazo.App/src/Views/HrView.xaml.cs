/*
 * Code-behind for the employees screen; it only loads the XAML layout.
 */
using System.Windows.Controls;

namespace Seldazo.App.Views;

/// <summary>شاشة الموظفين.</summary>
public partial class HrView : UserControl
{
    public HrView()
    {
        InitializeComponent();
    }
}
