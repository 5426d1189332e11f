/*
 * Product list code-behind: a newly selected grid row is scrolled into view, and a mouse handler
 * wired in markup runs the edit command only when the view model's CanManage flag allows it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Seldazo.App.ViewModels;
using Seldazo.Core.Entities;

namespace Seldazo.App.Views;

public partial class ProductsView : UserControl
{
    public ProductsView()
    {
        InitializeComponent();
    }

    private void OnCountRowSelected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (sender is DataGrid grid && grid.SelectedItem != null)
            grid.ScrollIntoView(grid.SelectedItem);
    }

    private void OnEdit(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is ProductsViewModel vm && vm.CanManage)
            vm.EditCommand.Execute(null);
    }
}
