/*
 * Holds one category's editable fields as bindable properties; the toolkit generates a
 * change-notifying property for each underscored field, while Id and Count are fixed at creation.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Seldazo.App.ViewModels;

public partial class CategoryEdit : ObservableObject
{
    public int Id { get; init; }
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _color = "#0F8A7E";
    /// <summary>
    /// Kept as text rather than a number, so it holds input as typed.
    /// </summary>
    [ObservableProperty] private string _taxRate = "";
    [ObservableProperty] private bool _showInPos = true;
    [ObservableProperty] private bool _printToKitchen;
    [ObservableProperty] private bool _isActive = true;
    [ObservableProperty] private int _sortOrder;
    public int Count { get; init; }
}
