/*
 * Code-behind for the loyalty view that only loads its XAML-defined components and holds no logic.
 */
using System.Windows;
using System.Windows.Controls;
using Seldazo.App.Infrastructure;
using Seldazo.App.Licensing;
using Seldazo.App.ViewModels;
using Seldazo.Core.Data;
using Seldazo.Core.Localization;
using Seldazo.Core.Services;

namespace Seldazo.App.Views;

public partial class LoyaltyView : UserControl
{
    public LoyaltyView()
    {
        InitializeComponent();
    }
}
