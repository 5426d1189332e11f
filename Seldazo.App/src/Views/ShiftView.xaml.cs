/*
 * Code-behind for the shift view that only loads its XAML markup.
 */
using System.Windows.Controls;

namespace Seldazo.App.Views;

public partial class ShiftView : UserControl
{
    public ShiftView()
    {
        InitializeComponent();
    }
}
