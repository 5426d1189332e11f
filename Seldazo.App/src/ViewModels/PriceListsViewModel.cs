using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Seldazo.App.Infrastructure;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Security;
using Seldazo.Core.Services;

namespace Seldazo.App.ViewModels;

/// <summary>One list row in the sidebar.</summary>
public sealed record PriceListRow(PriceList List, int Customers)
{
    public string Name       => List.Name;
    public string PercentText=> $"{List.Percent:0.##}%";
    public string StatusText => List.IsActive ? L.T("نشطة") : L.T("موقوفة");
}

/// <summary>One priced product in the selected list.</summary>
public sealed record PriceItemRow(PriceListItem Item, Product Product)
{
    public string Name        => Product.Name;
    public decimal SellPrice  => Product.SellPrice;
    /// <summary>
    /// Zero or negative prices display as "—" rather than a number.
    /// </summary>
    public string PriceText   => Item.Price     > 0 ? Item.Price.ToString("#,0.00")     : "—";
    public string PackText    => Item.PackPrice > 0 ? Item.PackPrice.ToString("#,0.00") : "—";
}

/// <summary>Price lists, and the serial-number lookup.</summary>
public partial class PriceListsViewModel : ObservableObject
{
    public bool CanManage { get; } = Session.Can(Perm.ProductsManage);

    public ObservableCollection<PriceListRow> Lists { get; } = [];
    public ObservableCollection<PriceItemRow> Items { get; } = [];

    public ObservableCollection<Product> Results { get; } = [];
    public ObservableCollection<SerialService.SerialRow> Serials { get; } = [];

    [ObservableProperty] private PriceListRow? _selected;
    public bool HasSelected => Selected is not null;

    // editing the selected list
    [ObservableProperty] private string _editName = "";
    [ObservableProperty] private decimal _editPercent;
    [ObservableProperty] private bool _editActive = true;

    // pricing a product into the list
    [ObservableProperty] private string _productSearch = "";
    [ObservableProperty] private Product? _pickedProduct;
    [ObservableProperty] private decimal _itemPrice;
    [ObservableProperty] private decimal _itemPackPrice;

    // serial lookup
    [ObservableProperty] private string _serialSearch = "";
    [ObservableProperty] private string _serialInfo = "";

    public PriceListsViewModel() => Load();

    private void Load()
    {
        // Captured before Lists.Clear(), since clearing can make a bound selector null out
        // Selected.
        var keep = Selected?.List.Id;
        var counts = PriceListService.CustomerCounts();

        Lists.Clear();
        // Inactive lists stay in the sidebar, marked by their status, so they can be reactivated.
        foreach (var l in PriceListService.GetAll(activeOnly: false))
            Lists.Add(new PriceListRow(l, counts.GetValueOrDefault(l.Id)));

        // Rows are rebuilt as new records, so the old Selected is matched by Id; a list that is
        // now deleted leaves nothing selected.
        Selected = Lists.FirstOrDefault(r => r.List.Id == keep);
    }

    /// <summary>Starts a brand-new list.</summary>
    [RelayCommand]
    private void New() => Selected = null;

    [RelayCommand]
    private void Save()
    {
        PriceList? saved = null;
        // Guard.Run returns false when saving fails, and the screen then stays as it was without
        // reloading.
        if (!Guard.Run(() => saved = PriceListService.Save(new PriceList
        {
            Id       = Selected?.List.Id ?? 0,
            Name     = EditName,
            Percent  = EditPercent,
            IsActive = EditActive,
        }))) return;

        Load();
        // Reselects by the saved Id rather than the old row, so a brand-new list (Id 0 before
        // saving) becomes the selection once it has its real Id.
        Selected = Lists.FirstOrDefault(r => r.List.Id == saved!.Id);
    }

    /// <summary>Prices the picked product in the selected list.</summary>
    [RelayCommand]
    private void SetItem()
    {
        if (Selected is null || PickedProduct is null)
        {
            Dialogs.Error(L.T("اختار القايمة والصنف"));
            return;
        }

        if (!Guard.Run(() => PriceListService.SetItem(
                Selected.List.Id, PickedProduct.Id, ItemPrice, ItemPackPrice))) return;

        ProductSearch = "";
        PickedProduct = null;

        // Re-runs the selection handler directly because Selected did not change, so the generated
        // setter would not fire; this rebuilds Items and resets the edit boxes from the stored
        // list.
        OnSelectedChanged(Selected);
        Load();
    }

    [RelayCommand]
    private void RemoveItem(PriceItemRow row)
    {
        if (row is null || Selected is null) return;
        Guard.Run(() => PriceListService.RemoveItem(row.Item.Id));
        OnSelectedChanged(Selected);
    }

    [RelayCommand]
    private void FindSerial()
    {
        Serials.Clear();
        foreach (var s in SerialService.Lookup(SerialSearch)) Serials.Add(s);

        // Blank input shows no message even though the lookup ran; otherwise it shows a count or
        // "no results".
        SerialInfo = SerialSearch.Trim() == ""
            ? ""
            : Serials.Count == 0 ? L.T("مفيش نتايج") : L.F("{0} نتيجة", Serials.Count);
    }

    // ---------------- change handlers ----------------

    partial void OnSelectedChanged(PriceListRow? value)
    {
        OnPropertyChanged(nameof(HasSelected));
        Items.Clear();

        if (value is null)
        {
            EditName   = "";
            EditPercent= 0;
            EditActive = true;
            return;
        }

        EditName    = value.List.Name;
        EditPercent = value.List.Percent;
        EditActive  = value.List.IsActive;

        foreach (var (item, product) in PriceListService.Items(value.List.Id))
            Items.Add(new PriceItemRow(item, product));
    }

    partial void OnProductSearchChanged(string value)
    {
        Results.Clear();
        // Fewer than two non-blank characters clears the results and skips the search; at most 20
        // products are shown.
        if (value.Trim().Length < 2) return;

        foreach (var p in InventoryService.Search(new ProductFilter { Search = value, Take = 20 }))
            Results.Add(p);
    }

    /// <summary>
    /// Picking a product fills the price boxes with what it already
    /// costs under the selected list — or with the plain sell price when
    /// it is not on the list yet — so re-pricing a list is just editing
    /// the numbers.
    /// </summary>
    partial void OnPickedProductChanged(Product? value)
    {
        // Clearing the pick after a save leaves the last typed prices in the boxes.
        if (value is null) return;

        // Matched against the Items already loaded for the selected list, so it depends on
        // OnSelectedChanged having filled Items.
        var existing = Items.FirstOrDefault(i => i.Product.Id == value.Id);
        ItemPrice     = existing?.Item.Price     ?? value.SellPrice;
        // A product not yet on the list starts with no pack price (0), which the grid shows as
        // "—".
        ItemPackPrice = existing?.Item.PackPrice ?? 0;
    }
}
