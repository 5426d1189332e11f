/*
 * Holds one prescription's fields and one day checkbox as observable view-model state; RxEdit
 * copies an RxItem into bindable properties with From and builds a new RxItem back with ToItem.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Seldazo.Core.Entities;

namespace Seldazo.App.ViewModels;

/// <summary>Editable ViewModel for one prescription.</summary>
public partial class RxEdit : ObservableObject
{
    [ObservableProperty] private string _drug = "";
    [ObservableProperty] private string _dose = "";
    [ObservableProperty] private string _frequency = "";
    [ObservableProperty] private string _duration = "";
    [ObservableProperty] private string _notes = "";

    /// <summary>
    /// Empty strings are copied back as they are, so a null Dose that went through From returns as
    /// "", not null.
    /// </summary>
    public RxItem ToItem() => new()
    {
        Drug = Drug, Dose = Dose, Frequency = Frequency, Duration = Duration, Notes = Notes,
    };

    /// <summary>
    /// Null optional fields become empty strings, so the bound text fields never hold null.
    /// </summary>
    public static RxEdit From(RxItem r) => new()
    {
        Drug = r.Drug,
        Dose = r.Dose ?? "",
        Frequency = r.Frequency ?? "",
        Duration = r.Duration ?? "",
        Notes = r.Notes ?? "",
    };
}

/// <summary>A selectable day-number checkbox.</summary>
public partial class DayOption : ObservableObject
{
    /// <summary>
    /// Only the check state raises change notifications; Day and Name are fixed when the option is
    /// created.
    /// </summary>
    [ObservableProperty] private bool _isChecked;
    public int Day { get; init; }
    public string Name { get; init; } = "";
}
