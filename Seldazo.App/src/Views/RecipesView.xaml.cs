/*
 * Code-behind for the recipes view that only loads its XAML markup.
 */
using System.Windows.Controls;

namespace Seldazo.App.Views;

public partial class RecipesView : UserControl
{
    public RecipesView()
    {
        InitializeComponent();
    }
}
