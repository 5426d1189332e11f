using System.ComponentModel;
using System.Printing;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Pricing;
using Seldazo.Core.Services;

namespace Seldazo.App.ViewModels;

public partial class CartLine : ObservableObject
{
    /// <summary>
    /// Kind decides the fallback tax in Input: a product-less service line is taxed at zero, any
    /// other product-less line at the app-wide rate.
    /// </summary>
    public LineKind Kind { get; init; }
    public Product? Product { get; init; }

    /// <summary>A stock-taken line cannot be sold above what the shelf holds.</summary>
    public decimal? MaxQty { get; set; }

    /// <summary>Order lines carry their own tax rate; invoice requests leave it
    /// to the product's category.</summary>
    public decimal? TaxRate { get; set; }

    /// <summary>Quantity the kitchen has already been sent — the bill prints only
    /// what it hasn't.</summary>
    public decimal SentQty { get; set; }
    public bool Kitchen => Product is not null && InventoryService.GoesToKitchen(Product);
    /// <summary>
    /// IsPack on a product without a pack still falls back to the single unit, matching BaseQty and
    /// ListPrice.
    /// </summary>
    public string Unit => Product is null ? "" : IsPack && Product.HasPack ? Product.PackUnit : Product.Unit;
    public bool HasPack => Product?.HasPack ?? false;

    /// <summary>Units of the product the line really consumes — a pack of 12 counts 12.</summary>
    public decimal BaseQty => Qty * (IsPack && (Product?.HasPack ?? false) ? Product.PackQty : 1);
    /// <summary>
    /// Stable lifetime identity. Tells two physical lines of one product apart
    /// where a string can't.
    /// </summary>
    public string Key { get; init; } = Guid.NewGuid().ToString("N")[..10];

    public CustomerPricer? Pricer { get; set; }

    /// <summary>The serial number the item is tracked under, if any.</summary>
    public string? Serial { get; init; }
    /// <summary>What this line sells at right now — the customer's own price when
    /// one was negotiated, otherwise the shelf price, otherwise what was typed in.</summary>
    public decimal ListPrice => Product is null ? UnitPrice
        : Pricer is not null ? Pricer.PriceOf(Product, IsPack)
        : IsPack && Product.HasPack ? Product.EffectivePackPrice
        : Product.SellPrice;
    /// <summary>
    /// PriceChanged is always false for a free-typed line, since its ListPrice is its own
    /// UnitPrice.
    /// </summary>
    public bool PriceChanged => Product is not null && UnitPrice != ListPrice;

    [ObservableProperty]
    private decimal _qty = 1;
    public event Action? Changed;
    public string QtyText => Units.Qty(Qty);
    [ObservableProperty]
    private bool _isPack;

    public string StockText => Product?.StockText ?? "";

    partial void OnIsPackChanged(bool value)
    {
        // Assigning UnitPrice raises its own change and notifies, so the running total hears about
        // this line twice for one toggle.
        UnitPrice = ListPrice;          // swap between the unit and pack price
        OnPropertyChanged(nameof(Unit));
        OnPropertyChanged(nameof(BaseQty));
        Changed?.Invoke();
    }

    partial void OnQtyChanged(decimal value)
    {
        OnPropertyChanged(nameof(QtyText));
        OnPropertyChanged(nameof(BaseQty));
        Changed?.Invoke();
    }

    [ObservableProperty]
    private decimal _unitPrice;

    partial void OnUnitPriceChanged(decimal value)
    {
        OnPropertyChanged(nameof(PriceChanged));
        Changed?.Invoke();
    }
    [ObservableProperty]
    private decimal _discount;

    public string DiscountNote => Discount > 0 ? " · " + L.F("خصم {0:#,0.##}", Discount) : "";
    partial void OnDiscountChanged(decimal value)
    {
        OnPropertyChanged(nameof(DiscountNote));
        Changed?.Invoke();   // the running total owes tax on a discount too
    }
    [ObservableProperty] private string _description = "";
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private decimal _total;
    [ObservableProperty] private decimal _tax;

    /// <summary>
    /// An explicit TaxRate always wins; otherwise the product's rate is used. Only product and
    /// custom lines accept a discount.
    /// </summary>
    public LineInput Input() => new()
    {
        Qty = Qty, UnitPrice = UnitPrice, Discount = Discount,
        TaxRate = TaxRate ?? (Product is not null ? InventoryService.TaxRateOf(Product)
                             : Kind == LineKind.Service ? 0 : AppSettings.EffectiveTaxRate),
        Discountable = Kind is LineKind.Product or LineKind.Custom,
    };

    public InvoiceLineRequest Request() => new()
    {
        Kind = Kind,
        ProductId = Product?.Id,
        Description = Description,
        IsPack = IsPack,
        Qty = Qty,
        UnitPrice = UnitPrice,
        Discount = Discount,
        TaxRate = TaxRate,
        Notes = Notes,
        Serials = Serial is null ? [] : [Serial],
    };

    public OrderLine ToOrderLine() => new()
    {
        Key = Key,
        Kind = Kind, ProductId = Product?.Id, Description = Description, IsPack = IsPack,
        Unit = Unit, Qty = Qty, UnitPrice = UnitPrice, Discount = Discount,
        TaxRate = TaxRate, Notes = Notes, Kitchen = Kitchen,
    };
}

/// <summary>Everything the UI needs to draw or filter one tile — built once per product, so searching never touches the database.</summary>
public sealed record ProductTile(Product Product, Brush Color, ImageSource? Image = null)
{
    public bool HasImage => Image is not null;
    public string Name => Product.Name;
    public decimal Price => Product.SellPrice;
    public string Stock => Product.TrackStock ? Product.StockText : "";
    /// <summary>
    /// A tracked product at or below zero stock is flagged low even when IsLow is false.
    /// </summary>
    public bool Low => Product.IsLow || (Product.TrackStock && Product.StockQty <= 0);
}

public sealed record CategoryChip(int? Id, string Name, Brush Color);
