/*
 * One editable form field identified by Key. Value is observable for two-way binding, and for
 * Secret fields Hint tells the user that app settings already hold a value under that Key.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Seldazo.Core.Localization;
namespace Seldazo.App.ViewModels;
public sealed partial class EInvField : ObservableObject
{
    public required string Key { get; init; }
    public required string Label { get; init; }
    public bool Secret { get; init; }
    public bool Ltr { get; init; }
    [ObservableProperty]
    public partial string Value { get; set; } = "";
    public string Default { get; init; } = "";

    /// <summary>معلومة تحت الخانة — بتقول إن الرقم السري محفوظ بالفعل.</summary>
    public string Hint => Secret && Core.Services.AppSettings.Get(Key) != ""
        ? L.T("محفوظ — اكتب جديد للتغيير") : "";
}
