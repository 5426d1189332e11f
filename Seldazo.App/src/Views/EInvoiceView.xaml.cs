/*
 * Code-behind for the e-invoice view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Seldazo.App.Views;

public partial class EInvoiceView : UserControl
{
    public EInvoiceView()
    {
        InitializeComponent();
    }
}
