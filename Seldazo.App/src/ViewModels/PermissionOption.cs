using CommunityToolkit.Mvvm.ComponentModel;
using Seldazo.Core.Security;

namespace Seldazo.App.ViewModels;

// صلاحية في شاشة الصلاحيات: خانة صح + بيانات الصلاحية.
public partial class PermissionOption : ObservableObject
{
    public required Perm.Info Info { get; init; }
    /// <summary>
    /// Raises change notifications so the checkbox and the view model stay in sync.
    /// </summary>
    [ObservableProperty] private bool _isChecked;
}
