/*
 * Records pairing a fixed asset, or one category's totals, with its accumulated depreciation for
 * display; book value is cost minus that depreciation, with salvage not subtracted, and labels
 * come from AssetService.
 */
using Seldazo.Core.Entities;
using Seldazo.Core.Pricing;

namespace Seldazo.Core.Services;

public sealed record AssetRow(FixedAsset Asset, decimal Accumulated)
{
    public decimal BookValue => PricingEngine.Money(Asset.Cost - Accumulated);
    public decimal Monthly => AssetService.Monthly(Asset);
    public string CategoryText => AssetService.CategoryName(Asset.Category);
    public string StatusText => AssetService.StatusName(Asset.Status);
    public bool IsActive => Asset.Status == "active";
}

public sealed record AssetCategorySummary(string Category, int Count, decimal Cost, decimal Accumulated)
{
    public string Name => AssetService.CategoryName(Category);
    public decimal BookValue => Cost - Accumulated;
}
