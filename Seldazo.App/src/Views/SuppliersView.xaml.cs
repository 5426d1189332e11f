/*
 * Code-behind for the suppliers view that only loads its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;
using Seldazo.App.ViewModels;
using Seldazo.Core.Entities;

namespace Seldazo.App.Views;

public partial class SuppliersView : UserControl
{
    public SuppliersView()
    {
        InitializeComponent();
    }
}
