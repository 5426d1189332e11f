using CommunityToolkit.Mvvm.ComponentModel;
using Seldazo.Core.Entities;

namespace Seldazo.App.ViewModels;

/// <summary>One ingredient line in the recipe edit form. The quantity is kept
/// as the text the user typed.</summary>
public partial class RecipeEditLine : ObservableObject
{
    [ObservableProperty] private Product? _component;
    /// <summary>
    /// Kept as text so partial or invalid input stays editable; it is parsed elsewhere when saved.
    /// </summary>
    [ObservableProperty] private string _qty = "";
}
