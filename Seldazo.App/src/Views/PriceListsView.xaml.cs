/*
 * A user control whose constructor only loads the layout defined in its markup.
 */
using System.Windows.Controls;

namespace Seldazo.App.Views;

/// <summary>قوائم الأسعار.</summary>
public partial class PriceListsView : UserControl
{
    public PriceListsView()
    {
        InitializeComponent();
    }
}
