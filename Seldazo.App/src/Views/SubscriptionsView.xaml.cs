/*
 * Code-behind for the subscriptions view that only loads its XAML markup.
 */
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using Seldazo.App.ViewModels;

namespace Seldazo.App.Views;

public partial class SubscriptionsView : UserControl
{
    public SubscriptionsView()
    {
        InitializeComponent();
    }
}
