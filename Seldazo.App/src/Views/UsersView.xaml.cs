/*
 * Code-behind for the users view that only loads its XAML markup.
 */
using System.Windows.Controls;

namespace Seldazo.App.Views;

public partial class UsersView : UserControl
{
    public UsersView()
    {
        InitializeComponent();
    }
}
