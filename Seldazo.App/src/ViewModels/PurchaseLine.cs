using CommunityToolkit.Mvvm.ComponentModel;
using Seldazo.App.Infrastructure;
using Seldazo.Core.Entities;
using Seldazo.Core.Pricing;
using Seldazo.Core.Services;

namespace Seldazo.App.ViewModels;

/// <summary>
/// One row of a purchase / transfer document being composed.
/// Carries what the INVOICE actually needs per line — qty, unit cost,
/// discount, tax — independent of the catalogue's sell price. The
/// catalogue is a reference; the invoice is the source of truth.
/// </summary>
public partial class PurchaseLine : ObservableObject
{
    public Product Product { get; init; } = null!;
    public string Name => Product.Name;
    public bool HasPack => Product.HasPack;

    /// <summary>Filled by the picker so the Qty box can cap itself; not all
    /// product contexts know it (adding a brand-new product has no stock).</summary>
    public decimal? MaxQty { get; set; }

    [ObservableProperty] private bool _isPack;
    [ObservableProperty] private decimal _qty = decimal.One;
    [ObservableProperty] private decimal _unitCost;
    [ObservableProperty] private decimal _discount;
    [ObservableProperty] private string _taxRate = "";
    [ObservableProperty] private string _batchNo = "";
    [ObservableProperty] private DateTime? _expiry;

    /// <summary>Optional sell-price update on this line (purchase only).
    /// Empty / zero = keep current.</summary>
    [ObservableProperty] private decimal _newSellPrice;

    public bool NeedsExpiry => Product.TrackExpiry;
    public bool NeedsSerial => Product.TrackSerial;

    /// <summary>Serials as typed in the box, one per line or separated by
    /// commas / semicolons.</summary>
    [ObservableProperty] private string _serials = "";

    /// <summary>Trimmed lines in the box.</summary>
    public List<string> SerialList => Serials
        .Split(['\n', '\r', ',', '،', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .ToList();

    /// <summary>Line total; shown as a read-only column for confirmation.</summary>
    [ObservableProperty] private decimal _total;

    /// <summary>
    /// Pack wording is used only when the product actually has a pack, so IsPack left set on a
    /// packless product still shows the single unit.
    /// </summary>
    public string Unit => IsPack && HasPack ? Product.PackUnit : Product.Unit;

    /// <summary>Caller hooks this so the document totals panel recalculates.</summary>
    public event Action? Changed;

    /// <summary>
    /// Typed text wins when it parses, so a trailing percent sign is tolerated. Empty or unparsable
    /// text falls back to the product's own rate, so clearing the box never yields a zero rate.
    /// </summary>
    public decimal Rate => Seldazo.App.Infrastructure.Num.TryParse(TaxRate.TrimEnd('%'), out var r)
        ? r
        : InventoryService.TaxRateOf(Product, null);

    /// <summary>Converts the pack/unit toggle → adjusts unit cost via the
    /// product's pack factor; the invoice's totals reflect the new base price.</summary>
    partial void OnIsPackChanged(bool value)
    {
        var f = HasPack ? Product.PackQty : 1m;
        // Pack mode multiplies the cost by the pack factor and unit mode divides by it, so
        // toggling back restores the cost up to the rounding done by Money. For example, a cost of
        // 2.50 with a PackQty of 12 becomes 30.00, and back again 2.50. Without a pack the factor
        // is 1, so the cost only gets rounded.
        UnitCost = PricingEngine.Money(value ? UnitCost * f : UnitCost / f);
        OnPropertyChanged(nameof(Unit));
        OnPropertyChanged(nameof(CurrentPrice));
        Changed?.Invoke();
    }

    /// <summary>Raised on any change of qty, cost, discount or tax rate,
    /// so the row total + the document totals stay live as the user types —
    /// the discount and per-line cost are the invoice's truth, not the catalogue's.</summary>
    partial void OnQtyChanged(decimal value) => Changed?.Invoke();
    /// <summary>
    /// Fires after the pack toggle rewrites UnitCost too, so listeners may get Changed twice for
    /// one toggle.
    /// </summary>
    partial void OnUnitCostChanged(decimal value) => Changed?.Invoke();
    partial void OnDiscountChanged(decimal value) => Changed?.Invoke();
    partial void OnTaxRateChanged(string value) => Changed?.Invoke();

    /// <summary>Read-only sell-price helper: false/true toggle reads the
    /// matching price. Lets a column in pack mode show the pack price.</summary>
    public string CurrentPrice => (IsPack && HasPack
        ? Product.EffectivePackPrice : Product.SellPrice).ToString("#,0.00");

    /// <summary>
    /// Sends the resolved Rate, not the raw text, so the fallback rate reaches pricing.
    /// </summary>
    public LineInput Input() => new()
    {
        Qty = Qty,
        UnitPrice = UnitCost,                // the invoice's persisted cost
        Discount = Discount,
        TaxRate = Rate,
    };
}
