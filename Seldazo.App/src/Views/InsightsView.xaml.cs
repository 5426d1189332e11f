/*
 * Code-behind for the indicators dashboard; it only loads the XAML layout.
 */
using System.Windows.Controls;

namespace Seldazo.App.Views;

/// <summary>لوحة المؤشرات.</summary>
public partial class InsightsView : UserControl
{
    public InsightsView()
    {
        InitializeComponent();
    }
}
