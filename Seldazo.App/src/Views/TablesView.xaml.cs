/*
 * Tables code-behind that refreshes the TablesViewModel every 30 seconds; the timer runs only
 * while the view is loaded, so an unloaded view stops polling.
 */
using System.Windows.Controls;
using System.Windows.Threading;
using Seldazo.App.ViewModels;

namespace Seldazo.App.Views;

public partial class TablesView : UserControl
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(30) };

    public TablesView()
    {
        InitializeComponent();
        _timer.Tick += (_, _) => (DataContext as TablesViewModel)?.Refresh();
        Loaded += (_, _) => _timer.Start();
        Unloaded += (_, _) => _timer.Stop();
    }
}
