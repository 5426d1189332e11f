/*
 * Rentals code-behind: double-clicking the expiring grid passes its selected row to
 * OpenExpiringCommand, and does nothing without a selection or a RentalsViewModel context.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Seldazo.App.ViewModels;

namespace Seldazo.App.Views;

public partial class RentalsView : UserControl
{
    public RentalsView()
    {
        InitializeComponent();
    }

    private void ExpGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is RentalsViewModel vm && ExpGrid.SelectedItem != null)
            vm.OpenExpiringCommand.Execute(ExpGrid.SelectedItem);
    }
}
