/*
 * Loads the dashboard view. When a product card is clicked, it runs GoToCommand with "products".
 * Without a DashboardViewModel as DataContext, the click does nothing.
 */
using System.Windows.Controls;

namespace Seldazo.App.Views;
using System.Windows.Input;
using Seldazo.App.ViewModels;

public partial class DashboardView : UserControl
{
    public DashboardView() => InitializeComponent();

    // البطاقات دي بتفتح صفحة المنتجات
    private void OnProducts(object sender, MouseButtonEventArgs e) =>
        (DataContext as DashboardViewModel)?.GoToCommand.Execute("products");
}
