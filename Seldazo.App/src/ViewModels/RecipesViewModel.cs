/*
 * Backs a screen for editing product recipes and running production orders, handing all data work
 * to RecipeService. The constructor calls Refresh, which fills the margins, the producible list
 * and the order history. Picking a margin sets RecipeProduct, whose change handler loads that
 * recipe into EditLines. SaveRecipe sends those lines back and then reloads them. Changing the
 * product or quantity to produce recomputes Needs. Produce and VoidProduction each reload
 * everything after Guard.Run reports success.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Seldazo.App.Infrastructure;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Services;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Seldazo.App.ViewModels;

public partial class RecipesViewModel : ObservableObject
{
    /// <summary>
    /// Loaded once when the view model is built, and never refreshed. Recipe components and margin
    /// selections are looked up here by Id.
    /// </summary>
    public List<Product> Products { get; } = Seldazo.Core.Services.RecipeService.ActiveProducts(false);
    public ObservableCollection<RecipeMargin> Margins { get; } = [];
    public ObservableCollection<RecipeEditLine> EditLines { get; } = [];
    public ObservableCollection<ProductionNeed> Needs { get; } = [];
    public ObservableCollection<ProductionRow> History { get; } = [];

    [ObservableProperty] private List<Product> _producible = new();
    [ObservableProperty] private Product? _recipeProduct;
    [ObservableProperty] private string _recipeCost = "";
    [ObservableProperty] private Product? _produceProduct;
    [ObservableProperty] private string _produceQty = "1";
    [ObservableProperty] private string _extraCost = "0";
    [ObservableProperty] private string _produceNotes = "";
    [ObservableProperty] private RecipeMargin? _selectedMargin;

    public RecipesViewModel()
    {
        Refresh();
    }

    /// <summary>
    /// Margins and History are cleared and refilled in place. Producible is replaced with a new
    /// list, so anything bound to it sees a fresh collection.
    /// </summary>
    private void Refresh()
    {
        Margins.Clear();
        foreach (var m in Seldazo.Core.Services.RecipeService.Margins())
            Margins.Add(m);
        Producible = Seldazo.Core.Services.RecipeService.Producible();

        History.Clear();
        foreach (var (o, n) in Seldazo.Core.Services.RecipeService.Productions())
            History.Add(new ProductionRow(o, n));
    }

    [RelayCommand]
    private void AddLine() => EditLines.Add(new RecipeEditLine());

    [RelayCommand]
    private void RemoveLine(RecipeEditLine? l)
    {
        if (l is not null) EditLines.Remove(l);
    }

    [RelayCommand]
    private void SaveRecipe()
    {
        var p = RecipeProduct;
        if (p is null) return;
        // Lines with no component are dropped, and each remaining Qty goes through Num.Parse. The
        // view reloads only when Guard.Run returns true.
        if (Guard.Run(() => Seldazo.Core.Services.RecipeService.Save(p.Id,
                EditLines.Where(l => l.Component is not null)
                         .Select(l => (l.Component!.Id, Num.Parse(l.Qty))))))
        {
            Refresh();
            // Called directly because RecipeProduct still holds p. Setting the property to the
            // same value would not raise its change handler, so the lines and cost would not
            // reload.
            OnRecipeProductChanged(p);
            Dialogs.Info(L.T("تم حفظ الوصفة"));
        }
    }

    partial void OnRecipeProductChanged(Product? value)
    {
        EditLines.Clear();
        RecipeCost = "";
        // A null product leaves the editor empty, with no cost text.
        if (value is null) return;
        var lines = Seldazo.Core.Services.RecipeService.Lines(value.Id);
        foreach (var l in lines)
            EditLines.Add(new RecipeEditLine
            {
                Component = Products.FirstOrDefault(p => p.Id == l.Component.Id),
                Qty = l.Row.Qty.ToString("0.####"),
            });
        // A product with no recipe still gets one blank row to fill in.
        if (EditLines.Count == 0) EditLines.Add(new RecipeEditLine());
        // The cost is the sum of LineCost over all lines, shown with two decimals. The suffix
        // depends on TrackStock. For example, line costs 1.5 and 2.25 show 3.75.
        RecipeCost = lines.Count > 0
            ? L.F("تكلفة الوحدة من المكوّنات: {0}", lines.Sum(l => l.LineCost).ToString("N2"))
              + (value.TrackStock ? " — " + L.T("بيتعمل بأمر إنتاج")
                                  : " — " + L.T("مكوّناته بتتخصم مع البيع"))
            : "";
    }

    partial void OnSelectedMarginChanged(RecipeMargin? value)
    {
        if (value is not null)
            RecipeProduct = Products.FirstOrDefault(p => p.Id == value.Product.Id);
    }

    private void RefreshNeeds()
    {
        Needs.Clear();
        // When no product is picked or the quantity parses to zero or less, Needs stays empty.
        if (ProduceProduct is null || Num.Parse(ProduceQty) <= 0) return;
        foreach (var n in Seldazo.Core.Services.RecipeService.Needs(ProduceProduct.Id, Num.Parse(ProduceQty)))
            Needs.Add(n);
    }

    partial void OnProduceProductChanged(Product? value) => RefreshNeeds();
    partial void OnProduceQtyChanged(string value) => RefreshNeeds();

    [RelayCommand]
    private void Produce()
    {
        var p = ProduceProduct;
        if (p is null) return;
        // o is assigned inside the lambda. It is read only after Guard.Run has returned true.
        Production? o = null;
        if (Guard.Run(() => o = Seldazo.Core.Services.RecipeService.Produce(p.Id,
                Num.Parse(ProduceQty), Num.Parse(ExtraCost), ProduceNotes)))
        {
            Dialogs.Info(L.F("تم أمر الإنتاج {0}", o!.Number));
            ProduceNotes = "";
            Refresh();
            // Refresh replaces Producible, which drops the picker's selection; picking the product
            // again from the new list recomputes the needs against the changed stock.
            ProduceProduct = Producible.FirstOrDefault(x => x.Id == p.Id);
        }
    }

    [RelayCommand]
    private void VoidProduction(ProductionRow? r)
    {
        // Rows whose order has Status 1, the value StatusText labels, are ignored, and so is a
        // null row.
        if (r is null || r.Order.Status == 1) return;
        if (!Dialogs.Confirm(L.T("إلغاء أمر الإنتاج؟ الخامات هترجع والمنتج هيتخصم.")))
            return;
        if (Guard.Run(() => Seldazo.Core.Services.RecipeService.VoidProduction(r.Order.Id)))
            Refresh();
    }
}

/// <summary>A production order in the history, with its product name and state.</summary>
public sealed record ProductionRow(Production Order, string ProductName)
{
    /// <summary>
    /// Only Status 1 gets a label. Every other status shows as empty text.
    /// </summary>
    public string StatusText => Order.Status == 1 ? L.T("ملغي") : "";
}

/// <summary>An offer in the table, with its current state.</summary>
public sealed record OfferRow(Offer Offer, string Text, bool Live)
{
    /// <summary>
    /// There are three outcomes: not live and inactive, not live but active, and live. When Live is
    /// true, IsActive is not checked.
    /// </summary>
    public string State => !Live ? (!Offer.IsActive ? L.T("موقوف") : L.T("مش في وقته"))
                                 : L.T("شغال دلوقتي");
}
