/*
 * Code-behind for the settings view that only loads its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Seldazo.App.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
