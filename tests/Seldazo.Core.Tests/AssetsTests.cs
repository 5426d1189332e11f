/*
 * Tests fixed assets: registering one with an optional paying account, monthly depreciation of
 * cost less salvage in equal parts, and disposal by sale or scrap. Each test turns Modules.Assets
 * on in a fresh TestShop. Depreciate posts the months due up to a date, and Pending reports what
 * is still due up to a date.
 */
using Seldazo.Core.Entities;
using Seldazo.Core.Services;
using Xunit;

namespace Seldazo.Core.Tests;

/// <summary>The fixed assets page: register, depreciate, sell or scrap, through AssetsViewModel's calls.</summary>
public class AssetsTests
{
    /// <summary>
    /// Gives the first day of the month n months before this one, so MonthsAgo(0) is the first of
    /// the current month.
    /// </summary>
    private static DateTime MonthsAgo(int n) => new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-n);

    /// <summary>
    /// payFrom is the account that pays for the asset; with null the asset is registered and no
    /// money moves.
    /// </summary>
    private static FixedAsset Buy(string name, decimal cost, decimal salvage, int life, DateTime bought, int? payFrom = null) =>
        AssetService.Save(new FixedAsset
        {
            Name = name, Category = "equipment", PurchaseDate = bought, Cost = cost, Salvage = salvage, LifeMonths = life,
        }, payFrom);

    [Fact]
    public void An_asset_paid_from_an_account_takes_its_cost_out_on_the_purchase_day()
    {
        using var shop = new TestShop();
        Modules.Assets = true;
        var cash = AccountService.Default(PaymentMethod.Cash)!.Value;
        var bought = DateTime.Today.AddDays(-3);
        // The asset is paid from the default cash account, which starts at 0 here, so its balance
        // drops to −1200. Its code gets an "AST-" prefix, and 1200 over 12 months is 100 a month.
        var a = Buy("ماكينة قهوة", 1200, 0, 12, bought, cash);
        Assert.StartsWith("AST-", a.Code);
        Assert.Equal(-1200m, AccountService.Balance(cash));
        var (_, rows) = AccountService.Statement(cash, bought, bought);
        Assert.Equal(1200m, Assert.Single(rows).Out);
        Assert.Equal(100m, Assert.Single(AssetService.List()).Monthly);

        // Without an account no money moves; salvage must stay below cost.
        Buy("رفوف", 600, 0, 60, DateTime.Today);
        Assert.Equal(-1200m, AccountService.Balance(cash));
        // Salvage equal to cost is refused. Both assets share one category, so the summary has a
        // single row of 1200 + 600.
        Assert.Throws<InvalidOperationException>(() => Buy("طابعة", 500, 500, 12, DateTime.Today));
        Assert.Equal(1800m, AssetService.Summary().Single().Cost);
    }

    [Fact]
    public void Depreciation_posts_each_month_once_and_stops_at_cost_less_salvage()
    {
        using var shop = new TestShop();
        Modules.Assets = true;
        // 900 over 7 months is 128.57 a month; the seventh takes the 128.58 left.
        var a = Buy("سيارة توصيل", 1000, 100, 7, MonthsAgo(8));
        // Bought eight months back, all seven months are due: six at 128.57 and the last at 128.58
        // make 900.
        Assert.Equal((7, 900m), AssetService.Pending(DateTime.Today));

        // Up to four months ago, five months post: 5 × 128.57 = 642.85. A second call to the same
        // date finds nothing left, and the remaining 257.15 is 128.57 + 128.58.
        Assert.Equal((5, 642.85m), AssetService.Depreciate(MonthsAgo(4)));
        Assert.Equal((0, 0m), AssetService.Depreciate(MonthsAgo(4)));
        Assert.Equal((2, 257.15m), AssetService.Pending(DateTime.Today));
        Assert.Equal((2, 257.15m), AssetService.Depreciate(DateTime.Today));
        Assert.Equal((0, 0m), AssetService.Pending(DateTime.Today));
        // First() returns 128.58, the final month's amount, so the schedule leads with the latest
        // month. The book value ends at the 100 salvage.
        Assert.Equal(128.58m, AssetService.Schedule(a.Id).First().Amount);
        Assert.Equal(100m, AssetService.Get(a.Id).BookValue);

        // Depreciating into a month not yet reached is refused.
        Assert.Throws<InvalidOperationException>(() => AssetService.Depreciate(DateTime.Today.AddMonths(1)));
        // Once depreciated, the cost is fixed.
        Assert.Throws<InvalidOperationException>(() => AssetService.Save(new FixedAsset
        {
            Id = a.Id, Name = a.Name, Category = a.Category, PurchaseDate = a.PurchaseDate, Cost = 2000, Salvage = 100, LifeMonths = 7,
        }));
    }

    [Fact]
    public void Selling_books_a_gain_into_the_account_and_scrapping_a_loss()
    {
        using var shop = new TestShop();
        Modules.Assets = true;
        var cash = AccountService.Default(PaymentMethod.Cash)!.Value;
        var car = Buy("سيارة", 1000, 100, 7, MonthsAgo(8));
        var laptop = Buy("لابتوب", 600, 0, 6, MonthsAgo(0));
        AssetService.Depreciate(DateTime.Today);   // car fully to 900, laptop one month of 100

        // Book value 100, sold for 250.
        Assert.Throws<InvalidOperationException>(() => AssetService.Dispose(car.Id, 250, null, car.PurchaseDate.AddDays(-1), null));
        // Selling returns the gain 250 − 100 = 150, and with no account given the 250 lands in the
        // default cash account.
        Assert.Equal(150m, AssetService.Dispose(car.Id, 250, null, DateTime.Today, "بيع"));
        Assert.Equal(250m, AccountService.Balance(cash));
        Assert.Equal(AssetService.Sold, AssetService.Get(car.Id).Asset.Status);

        // Scrapped at book value 500: a loss, no money.
        Assert.Equal(-500m, AssetService.Dispose(laptop.Id, 0, null, DateTime.Today, null));
        Assert.Equal(AssetService.Scrapped, AssetService.Get(laptop.Id).Asset.Status);
        Assert.Equal(250m, AccountService.Balance(cash));
        // A disposed asset cannot be disposed of again, and List and Pending no longer include
        // either asset.
        Assert.Throws<InvalidOperationException>(() => AssetService.Dispose(laptop.Id, 10, null, DateTime.Today, null));
        Assert.Empty(AssetService.List());
        Assert.Equal((0, 0m), AssetService.Pending(DateTime.Today));
    }
}
