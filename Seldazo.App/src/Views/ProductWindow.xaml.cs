/*
 * Modal product editor: an edit view model is built from an optional product and barcode, and its
 * Close event ends the dialog; Edit shows it and returns the saved product, or null.
 */
using Seldazo.App.ViewModels;
using Seldazo.Core.Entities;
using System.Windows;

namespace Seldazo.App.Views;

public partial class ProductWindow : Window
{
    public ProductEditViewModel Vm { get; }

    public ProductWindow(Product? product = null, string? barcode = null)
    {
        InitializeComponent();
        Vm = new ProductEditViewModel(product, barcode);
        // WPF only allows setting DialogResult on a window opened with ShowDialog, so Close should
        // fire only while the dialog is showing.
        Vm.Close += ok => { DialogResult = ok; };
        DataContext = Vm;
    }

    public static Product? Edit(Product? product = null, string? barcode = null)
    {
        var win = new ProductWindow(product, barcode)
        {
            Owner = System.Windows.Application.Current.Windows.OfType<System.Windows.Window>()
                        .FirstOrDefault(x => x.IsActive)
                    ?? System.Windows.Application.Current.MainWindow
        };
        return win.ShowDialog() == true ? win.Vm.Saved : null;
    }
}
