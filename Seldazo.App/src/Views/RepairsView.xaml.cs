/*
 * Code-behind for the repairs view that only loads its XAML markup.
 */
using System.Windows.Controls;

namespace Seldazo.App.Views;

public partial class RepairsView : UserControl
{
    public RepairsView()
    {
        InitializeComponent();
    }
}
