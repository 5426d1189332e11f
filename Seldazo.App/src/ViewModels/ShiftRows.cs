namespace Seldazo.App.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using Seldazo.App.Infrastructure;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;


/// <summary>فئة نقدية يُدخَل عددها عند عدّ النقد.
/// يُخزَّن العدد قيمةً نصية (سلسلة فارغة عند الخلو) ويحوِّلها الوصول
/// ``CountValue`` إلى ``int?``.
/// </summary>
public partial class DenomInput : ObservableObject
{
    public decimal Value { get; init; }
    /// <summary>
    /// Whole values drop decimals: 1000 shows as "1,000" and 0.5 as "0.5".
    /// </summary>
    public string ValueText => Value.ToString("#,0.##");

    /// <summary>يُستدعى عند كل تغيير في العدد.</summary>
    public Action? Changed { get; set; }

    /// <summary>قيمة حقل العدد كنص.
    /// السلسلة الفارغة تعني "غير مُدخَل".
    /// </summary>
    [ObservableProperty]
    private string _count = "";

    partial void OnCountChanged(string value)
    {
        // The generated setter only announces Count, so TotalText must be raised here or the line
        // subtotal stays stale. Changed then lets the owner recompute its totals.
        OnPropertyChanged(nameof(TotalText));
        Changed?.Invoke();
    }

    /// <summary>القيمة العددية المُستنبطة — ``null`` عند الفراغ أو
    /// عند وجود نصٍّ غير رقميٍّ/سالب/كسري.</summary>
    public int? CountValue =>
        Num.TryParse(Count, out var v) && v >= 0 && v == Math.Floor(v) ? (int)v : null;

    /// <summary>
    /// An empty or invalid count counts as zero, so 4 notes of 50 give 200 and a blank line gives
    /// 0.
    /// </summary>
    public decimal Total => (decimal)(CountValue ?? 0) * Value;

    /// <summary>مجموع هذه الفئة كنصّ مهيَّأ للعرض. سلسلة فارغة من غير مُدخَل العدد.</summary>
    public string TotalText => CountValue.HasValue ? Total.ToString("#,0.00") : "";
}

/// <summary>صف في قائمة الورديات: الفترة + المبيعات/الفرق.</summary>
public sealed record ShiftRow(Shift Shift)
{
    /// <summary>
    /// An open shift has no close time yet, so the localized "open" label stands in for it.
    /// </summary>
    public string Period => $"{Shift.OpenedAt:yyyy/MM/dd HH:mm} ← " +
                            $"{Shift.ClosedAt?.ToString("yyyy/MM/dd HH:mm") ?? L.T("مفتوحة")}";
    public string SalesText => Shift.IsOpen ? "" : Shift.SalesTotal.ToString("#,0.00");
    public string DiffText => Shift.IsOpen ? "" : Shift.CashDiff.ToString("#,0.00");
    /// <summary>
    /// Only closed shifts with a negative difference are flagged; a zero difference is not short.
    /// </summary>
    public bool IsShort => !Shift.IsOpen && Shift.CashDiff < 0;
}

/// <summary>صف في قائمة السجلّ التاريخيّ: الفترة فقط.</summary>
public sealed record LegacyRow(ShiftClose Close)
{
    public string Period => $"{Close.OpenedAt:yyyy/MM/dd HH:mm} ← {Close.ClosedAt:yyyy/MM/dd HH:mm}";
}
