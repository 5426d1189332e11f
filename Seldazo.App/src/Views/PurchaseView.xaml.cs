/*
 * Purchase screen code-behind that keeps the search box focused for keyboard and scanner input.
 * Enter pushes the box's text to its binding source, picking a listed result adds it through the
 * view model, and Delete removes the selected line.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Seldazo.App.ViewModels;
using Seldazo.Core.Entities;

namespace Seldazo.App.Views;

public partial class PurchaseView : UserControl
{
    public PurchaseView()
    {
        InitializeComponent();
        Loaded += (_, _) => SearchBox.Focus();
    }

    private PurchaseViewModel? Vm => DataContext as PurchaseViewModel;

    // A barcode scanner ends each read with Enter.
    private void OnSearchKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            SearchBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
    }

    private void OnResultPick(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListBox box && box.SelectedItem is Product p)
            Vm?.AddResultCommand.Execute(p);
        SearchBox.Focus();
    }

    private void OnGridKey(object sender, KeyEventArgs e)
    {
        // Delete acts only on a read-only column, so cells that can be edited keep Delete for
        // editing their own text.
        if (e.Key == Key.Delete
            && sender is DataGrid grid
            && grid.CurrentCell.Column?.IsReadOnly == true
            && Vm?.SelectedLine != null)
        {
            Vm.RemoveLineCommand.Execute(Vm.SelectedLine);
            e.Handled = true;
        }
    }
}
