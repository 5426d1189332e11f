using CommunityToolkit.Mvvm.ComponentModel;

namespace Seldazo.App.ViewModels;

/// <summary>ترابيزة في إعداد الصالة — بتتحفظ مع «حفظ الإعدادات».</summary>
public partial class TableEdit : ObservableObject
{
    /// <summary>
    /// Zero for a row added on screen and not saved yet.
    /// </summary>
    public int Id { get; init; }
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _area = "";
    [ObservableProperty] private int _seats = 4;
    [ObservableProperty] private int _sortOrder;
    [ObservableProperty] private bool _isActive = true;
}
