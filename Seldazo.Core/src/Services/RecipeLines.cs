using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Pricing;

namespace Seldazo.Core.Services;

// A recipe — shared by the Recipes screen and the recipe export, which have to agree on it
// number for number: the same lines, and the same cost and profit they're worth.
public sealed record RecipeLine(Recipe Row, Product Component, decimal UnitCost)
{
    /// <summary>
    /// Rounded per line through PricingEngine.Money, so a recipe total summed from these lines can
    /// differ slightly from rounding the unrounded sum once.
    /// </summary>
    public decimal LineCost => PricingEngine.Money(Row.Qty * UnitCost);
}

/// <summary>
/// Cost is taken as given; Profit and Margin are derived from it and NetPrice, so both screens must
/// pass the same figures to match.
/// </summary>
public sealed record RecipeMargin(Product Product, int Components, decimal NetPrice, decimal Cost)
{
    /// <summary>
    /// Negative when the recipe costs more than its net price; the sign is kept, not clamped.
    /// </summary>
    public decimal Profit => PricingEngine.Money(NetPrice - Cost);

    // Rounded at the FIGURE, not deferred to its display: a full-precision quotient
    // (137.03461538461539) is not a percentage anybody can check by hand or align in a column.
    public decimal Margin => NetPrice > 0 ? Math.Round(Profit / NetPrice * 100, 1) : 0;

    // A product that keeps its own stock is made by a production order; one that doesn't has
    // its components deducted as it sells.
    public string Mode => Product.TrackStock ? L.T("بأمر إنتاج") : L.T("يخصم مع البيع");
}

// What producing ONE unit of the product asks of each component, against what's on the shelf.
public sealed record ProductionNeed(Product Component, decimal Need, decimal? Have)
{
    /// <summary>
    /// A null Have means the component's stock isn't counted, so it is never short. The 0.0001
    /// tolerance keeps rounding dust from flagging a shortage: need 2, have 1.99995 is not short.
    /// </summary>
    public bool Short => Have is { } have && have + 0.0001m < Need;
}
