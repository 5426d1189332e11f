/*
 * Pairs a product's recorded stock with a typed count and exposes their difference, which stays
 * current as the count text changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Seldazo.App.Infrastructure;
using Seldazo.Core.Entities;

namespace Seldazo.App.ViewModels;

public partial class CountRowVm : ObservableObject
{
    public Product Product { get; init; } = null!;
    public string Name => Product.Name;
    /// <summary>
    /// Falls back from barcode to code, then to an empty string.
    /// </summary>
    public string Barcode => Product.Barcode ?? Product.Code ?? "";
    public decimal Expected => Product.StockQty;

    [ObservableProperty]
    private string _counted = "";

    /// <summary>
    /// Diff is computed rather than stored, so without this notice bound views would keep the old
    /// difference.
    /// </summary>
    partial void OnCountedChanged(string value) => OnPropertyChanged(nameof(Diff));

    public decimal? CountedValue => Num.TryParse(Counted, out var v) ? v : null;
    /// <summary>
    /// Null until Counted parses; Counted "12" with Expected 10 gives Diff 2.
    /// </summary>
    public decimal? Diff => CountedValue is { } v ? v - Expected : null;
}
