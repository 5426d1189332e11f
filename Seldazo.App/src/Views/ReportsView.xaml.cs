using System.Windows.Controls;
using System.Windows.Data;

namespace Seldazo.App.Views;

public partial class ReportsView : UserControl
{
    public ReportsView()
    {
        InitializeComponent();
    }

    private void OnAutoGeneratingColumn(object? sender, DataGridAutoGeneratingColumnEventArgs e)
    {
        if (e.Column is DataGridTextColumn col)
        {
            // The indexer path means a column named Total binds to [Total] on the row, and a
            // decimal 1234.5 is shown as 1,234.5.
            var b = new Binding("[" + e.PropertyName + "]");
            if (e.PropertyType == typeof(decimal))
                b.StringFormat = "#,0.###";
            col.Binding = b;
        }
        e.Column.Header = e.PropertyName;
        e.Column.MinWidth = 70;
    }
}
