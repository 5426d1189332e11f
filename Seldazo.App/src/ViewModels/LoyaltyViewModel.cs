/*
 * Backs the offers, coupons and loyalty-points screen. Form inputs are held as observable string
 * properties, and the three lists are loaded from PromoService by Refresh. Each command passes its
 * PromoService call through Guard.Run and only refreshes or resets the form when that returns
 * true. Text is turned into numbers with Num.Parse only at save time. The coupon form also works
 * as an editor: selecting a coupon copies it into the fields, and NewCoupon clears them so the
 * next save goes out with Id 0.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Seldazo.App.Infrastructure;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Services;

namespace Seldazo.App.ViewModels;

/// <summary>إدارة العروض والكوبونات والولاء.</summary>
public partial class LoyaltyViewModel : ObservableObject
{
    public ObservableCollection<OfferRow> Offers { get; } = new();
    public ObservableCollection<Coupon> Coupons { get; } = new();
    public ObservableCollection<PointsRow> Balances { get; } = new();

    /// <summary>
    /// Products and categories are read once, when the view model is built; Refresh does not reload
    /// them.
    /// </summary>
    public List<Product> Products { get; } = RecipeService.ActiveProducts(false);
    public List<Category> Categories { get; } = InventoryService.GetCategories(true);

    /// <summary>
    /// These values are the strings stored in Offer.Kind; IsPercent and OnKindChanged compare
    /// against the literal "bxgy".
    /// </summary>
    public List<Option<string>> Kinds { get; } = new()
    {
        new("percent", L.T("خصم بنسبة")), new("bxgy", L.T("اشتري X وخد Y ببلاش")),
    };
    public List<Option<string>> Scopes { get; } = new()
    {
        new("all", L.T("كل الأصناف")), new("category", L.T("قسم")), new("product", L.T("صنف")),
    };
    /// <summary>
    /// The integer values match Coupon.Type; OnSelectedCouponChanged looks a coupon up here with
    /// First, which throws for a type not in this list.
    /// </summary>
    public List<Option<int>> CouponTypes { get; } = new() { new(0, L.T("نسبة %")), new(1, L.T("مبلغ")) };

    // العرض الجديد
    [ObservableProperty] private string _offerName = "";
    [ObservableProperty] private Option<string>? _kind;
    [ObservableProperty] private string _percent = "";
    [ObservableProperty] private string _buyQty = "2";
    [ObservableProperty] private string _freeQty = "1";
    [ObservableProperty] private Option<string>? _scope;
    [ObservableProperty] private Product? _offerProduct;
    [ObservableProperty] private Category? _offerCategory;
    [ObservableProperty] private string _timeFrom = "";
    [ObservableProperty] private string _timeTo = "";
    [ObservableProperty] private DateTime? _dateTo;

    // الكوبون
    [ObservableProperty] private Coupon? _selectedCoupon;
    [ObservableProperty] private string _couponCode = "";
    [ObservableProperty] private Option<int>? _couponType;
    [ObservableProperty] private string _couponValue = "";
    [ObservableProperty] private string _couponMin = "0";
    [ObservableProperty] private string _couponMax = "0";
    [ObservableProperty] private DateTime? _couponExpires;
    [ObservableProperty] private bool _couponActive = true;

    // الولاء
    [ObservableProperty] private bool _pointsOn = PromoService.PointsOn;
    [ObservableProperty] private string _earnPer = PromoService.EarnPer.ToString("0.##");
    [ObservableProperty] private string _pointValue = PromoService.PointValue.ToString("0.####");
    [ObservableProperty] private string _minRedeem = PromoService.MinRedeem.ToString("0.##");
    [ObservableProperty] private string _maxPct = PromoService.MaxPct.ToString("0.##");

    /// <summary>
    /// True for a null Kind and for every value other than "bxgy".
    /// </summary>
    public bool IsPercent => Kind?.Value != "bxgy";
    public bool ScopeProduct => Scope?.Value == "product";
    public bool ScopeCategory => Scope?.Value == "category";

    partial void OnKindChanged(Option<string>? value)
    {
        // Picking "bxgy" forces the product scope, the third entry of Scopes; switching back to
        // "percent" leaves the scope unchanged.
        if (value?.Value == "bxgy") Scope = Scopes[2]; // اشتري X وخد Y لازم صنف
        // IsPercent has no backing field, so its change must be raised by hand here.
        OnPropertyChanged(nameof(IsPercent));
    }

    partial void OnScopeChanged(Option<string>? value)
    {
        OnPropertyChanged(nameof(ScopeProduct));
        OnPropertyChanged(nameof(ScopeCategory));
    }

    partial void OnSelectedCouponChanged(Coupon? value)
    {
        if (value == null) return;
        CouponCode = value.Code;
        // The field values mirror the selected coupon, so a save after selecting updates that
        // coupon.
        CouponType = CouponTypes.First(t => t.Value == value.Type);
        CouponValue = value.Value.ToString("0.##");
        CouponMin = value.MinTotal.ToString("0.##");
        CouponMax = value.MaxUses.ToString();
        CouponExpires = value.ExpiresAt;
        CouponActive = value.IsActive;
    }

    public LoyaltyViewModel()
    {
        // These assignments run OnKindChanged and OnScopeChanged, which raise the derived
        // visibility flags.
        Kind = Kinds[0];
        Scope = Scopes[0];
        CouponType = CouponTypes[0];
        Refresh();
    }

    private void Refresh()
    {
        Offers.Clear();
        foreach (var (o, what, valid) in PromoService.OfferList())
            Offers.Add(new OfferRow(o, what, valid));

        Coupons.Clear();
        foreach (var c in PromoService.Coupons()) Coupons.Add(c);

        Balances.Clear();
        foreach (var (c, points) in PromoService.Balances())
            Balances.Add(new PointsRow(c, points, points * PromoService.PointValue));
    }

    /// <summary>
    /// Accepts H:MM or HH:MM after trimming and left-pads to five characters, so "9:30" becomes
    /// "09:30"; anything else, including an empty field, gives null.
    /// </summary>
    private static string? Hm(string v)
        => Regex.IsMatch(v.Trim(), @"^\d{1,2}:\d{2}$") ? v.Trim().PadLeft(5, '0') : null;

    [RelayCommand]
    private void SaveOffer()
    {
        // Every numeric field is parsed whatever the Kind. A product or category id is kept only
        // when the scope asks for it, and a new offer is always saved active.
        var o = new Offer
        {
            Name = OfferName.Trim(),
            Kind = Kind?.Value ?? "percent",
            Percent = Num.Parse(Percent),
            BuyQty = Num.Parse(BuyQty),
            FreeQty = Num.Parse(FreeQty),
            ProductId = ScopeProduct ? OfferProduct?.Id : null,
            CategoryId = ScopeCategory ? OfferCategory?.Id : null,
            TimeFrom = Hm(TimeFrom),
            TimeTo = Hm(TimeTo),
            DateTo = DateTo,
            IsActive = true,
        };
        // On failure the form is left as it is so it can be corrected. On success only name and
        // percent are cleared, and quantities, scope and times stay for the next offer.
        if (!Guard.Run(() => PromoService.SaveOffer(o))) return;
        OfferName = "";
        Percent = "";
        Refresh();
    }

    [RelayCommand]
    private void ToggleOffer(OfferRow? r)
    {
        if (r != null && Guard.Run(() => PromoService.ToggleOffer(r.Offer.Id))) Refresh();
    }

    [RelayCommand]
    private void DeleteOffer(OfferRow? r)
    {
        if (r == null || !Dialogs.Confirm(L.T("حذف العرض؟"), null)) return;
        if (Guard.Run(() => PromoService.DeleteOffer(r.Offer.Id))) Refresh();
    }

    [RelayCommand]
    private void NewCoupon()
    {
        SelectedCoupon = null;
        // Chained assignment clears code and value; min and max go back to "0".
        CouponCode = CouponValue = "";
        CouponMin = CouponMax = "0";
        CouponExpires = null;
        CouponActive = true;
    }

    [RelayCommand]
    private void SaveCoupon()
    {
        // Id 0 marks a new coupon, and Used is carried over from the selection so saving does not
        // reset the count. The int cast truncates MaxUses, so "2.7" becomes 2.
        var c = new Coupon
        {
            Id = SelectedCoupon?.Id ?? 0,
            Code = CouponCode,
            Type = CouponType?.Value ?? 0,
            Value = Num.Parse(CouponValue),
            MinTotal = Num.Parse(CouponMin),
            MaxUses = (int)Num.Parse(CouponMax),
            Used = SelectedCoupon?.Used ?? 0,
            ExpiresAt = CouponExpires,
            IsActive = CouponActive,
        };
        if (!Guard.Run(() => PromoService.SaveCoupon(c))) return;
        Refresh();
        // Clears the selection and the fields, so the next save creates a new coupon.
        NewCoupon();
        Dialogs.Info(L.T("تم حفظ الكوبون"), null);
    }

    [RelayCommand]
    private void SavePoints()
    {
        if (!Guard.Run(() =>
        {
            PromoService.PointsOn = PointsOn;
            PromoService.EarnPer = Num.Parse(EarnPer);
            PromoService.PointValue = Num.Parse(PointValue);
            PromoService.MinRedeem = Num.Parse(MinRedeem);
            PromoService.MaxPct = Num.Parse(MaxPct);
        })) return;
        // Refresh is needed because the balance rows compute their money value from PointValue.
        Refresh();
        Dialogs.Info(L.T("تم حفظ الإعدادات"), null);
    }

    [RelayCommand]
    private void AdjustPoints(PointsRow? r)
    {
        if (r == null) return;
        var amt = Dialogs.PromptNumber(L.T("إضافة / خصم نقاط"),
            L.F("{0} — اكتب الرقم (سالب للخصم)", r.Customer.Name), null);
        // A cancelled prompt (null) or zero does nothing; a negative number subtracts points.
        if (amt is not { } d || d == 0) return;
        if (Guard.Run(() => PromoService.AdjustPoints(r.Customer.Id, d, null))) Refresh();
    }
}
