/*
 * Checks offers, coupons and loyalty points through SalesService.Preview, the totals the point of
 * sale shows, and CreateInvoice, the sale itself. Both use the same lines at sell price. The
 * Preview helper sends each line with the product's tax rate, marked discountable. It also sends a
 * matching PromoLine list, so offers can match a line by product or by category. ActiveOffers
 * decides which offers are live at a given moment. Coupon codes are normalized and their uses
 * counted. Points are earned on sales and redeemed within a minimum and a percentage cap, and
 * voiding a sale undoes both the coupon use and the points.
 */
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Pricing;
using Seldazo.Core.Services;
using Xunit;
using static Seldazo.Core.Tests.TestShop;

namespace Seldazo.Core.Tests;

/// <summary>The loyalty page's offers, coupons and points, as the point of sale applies them through Preview and CreateInvoice.</summary>
public class LoyaltyTests
{
    /// <summary>The preview the point of sale asks for: each line at its sell price, with its promo line.</summary>
    private static InvoicePreview Preview(PromoRequest? promo, params (Product P, decimal Qty)[] lines) =>
        SalesService.Preview(InvoiceType.Sale,
            lines.Select(l => new LineInput { Qty = l.Qty, UnitPrice = l.P.SellPrice, TaxRate = InventoryService.TaxRateOf(l.P), Discountable = true }).ToList(),
            0, lines.Select(l => new PromoLine(LineKind.Product, l.P.Id, l.P.CategoryId)).ToList(), promo);

    /// <summary>
    /// Sale builds the invoice request with the same sell prices as Preview, so both should reach
    /// the same totals.
    /// </summary>
    private static InvoiceRequest Sale(decimal cash, string? coupon, (Product P, decimal Qty)[] lines, int? customerId = null, decimal redeem = 0) => new()
    {
        Type = InvoiceType.Sale, PaidCash = cash, Coupon = coupon, CustomerId = customerId, RedeemPoints = redeem,
        Lines = lines.Select(l => new InvoiceLineRequest { Kind = LineKind.Product, ProductId = l.P.Id, Qty = l.Qty, UnitPrice = l.P.SellPrice }).ToList(),
    };

    [Fact]
    public void Percent_offer_on_a_category_discounts_its_lines_while_loyalty_is_on_and_the_offer_live()
    {
        using var shop = new TestShop();
        var cat = InventoryService.SaveCategory(new Category { Name = "مشروبات", IsActive = true });
        var juice = InventoryService.SaveProduct(new Product { Name = "عصير", Unit = "علبة", SellPrice = 20, CategoryId = cat.Id }, 20, 8);
        var pen = Product("قلم", 50, 10, 20);
        PromoService.SaveOffer(new Offer { Name = "خصم المشروبات", Kind = "percent", Percent = 25, CategoryId = cat.Id });

        // A retail shop starts with loyalty on; switched off, no offer applies.
        var on = Preview(new PromoRequest(null, 0, null, null), (juice, 4), (pen, 1));
        // Four juices at 20 make 80; 25% of that is 20 off, so 60 + 50 for the pen = 110.
        Assert.Equal(110m, on.Total);
        Assert.Equal(20m, on.Promo!.Offers["خصم المشروبات"]);
        // The real sale reaches the same net total as the preview.
        Assert.Equal(110m, Sell(110, (juice, 4), (pen, 1)).NetTotal);
        Modules.Loyalty = false;
        var off = Preview(new PromoRequest(null, 0, null, null), (juice, 4), (pen, 1));
        // With loyalty off, Preview returns no promo result and the full 80 + 50 = 130.
        Assert.Equal((130m, (PromoResult?)null), (off.Total, off.Promo));
        Assert.Equal(130m, Sell(130, (juice, 4), (pen, 1)).NetTotal);
        Modules.Loyalty = true;

        // OfferList gives each offer with its display text and whether it is live.
        var (offer, text, live) = Assert.Single(PromoService.OfferList());
        Assert.True(live);
        Assert.Contains("25%", text);
        PromoService.ToggleOffer(offer.Id);
        Assert.False(Assert.Single(PromoService.OfferList()).live);
        // A null promo request still gets offers applied, as the next test shows, so the 130 here
        // comes from the toggle alone.
        Assert.Equal(130m, Preview(null, (juice, 4), (pen, 1)).Total);
    }

    [Fact]
    public void Buy_x_get_y_pools_the_items_lines_and_each_line_takes_its_best_offer()
    {
        using var shop = new TestShop();
        var p = Product("كوب", 30, 20, 10);
        // A buy-x-get-y offer with no product is refused.
        Assert.Throws<InvalidOperationException>(() => PromoService.SaveOffer(new Offer { Name = "للكل", Kind = "bxgy", BuyQty = 2, FreeQty = 1 }));
        PromoService.SaveOffer(new Offer { Name = "عشرة", Kind = "percent", Percent = 10 });
        PromoService.SaveOffer(new Offer { Name = "2+1", Kind = "bxgy", BuyQty = 2, FreeQty = 1, ProductId = p.Id });

        // 4 + 3 = 7 cups make two free ones (60) on the first line; the second line gets only 10% of 90.
        var pr = Preview(null, (p, 4), (p, 3));
        // Seven cups at 30 make 210. The first line gets two free (60), and the second gets 10% of
        // 90 = 9, so 210 − 69 = 141.
        Assert.Equal(141m, pr.Total);
        Assert.Equal(60m, pr.Promo!.Offers["2+1"]);
        Assert.Equal(9m, pr.Promo.Offers["عشرة"]);
    }

    [Fact]
    public void Offers_run_only_on_their_days_hours_and_dates()
    {
        using var shop = new TestShop();
        // Days holds day numbers; 5 is the Friday that the first check below falls on.
        PromoService.SaveOffer(new Offer { Name = "الجمعة", Percent = 10, Days = "5" });
        // The time window runs past midnight, from 22:00 to 02:00.
        PromoService.SaveOffer(new Offer { Name = "سهرة", Percent = 10, TimeFrom = "22:00", TimeTo = "02:00" });
        PromoService.SaveOffer(new Offer { Name = "الموسم", Percent = 10, DateFrom = new DateTime(2030, 3, 1), DateTo = new DateTime(2030, 3, 10) });
        using var db = Db.Create();
        // Live lists the names of the offers active at a moment, sorted and joined by commas.
        string Live(DateTime at) => string.Join(",", PromoService.ActiveOffers(db, at).Select(o => o.Name).Order());

        Assert.Equal("الجمعة,الموسم,سهرة", Live(new DateTime(2030, 3, 1, 23, 30, 0)));   // a Friday night
        Assert.Equal("الموسم,سهرة", Live(new DateTime(2030, 3, 2, 1, 0, 0)));           // past midnight
        Assert.Equal("الموسم", Live(new DateTime(2030, 3, 2, 2, 0, 0)));                // the end hour is out
        Assert.Equal("الموسم", Live(new DateTime(2030, 3, 10, 12, 0, 0)));              // the last day is in
        // A day past DateTo, at noon and not a Friday, matches no offer.
        Assert.Equal("", Live(new DateTime(2030, 3, 11, 12, 0, 0)));
    }

    [Fact]
    public void Coupon_needs_its_minimum_a_use_left_and_a_date_not_passed()
    {
        using var shop = new TestShop();
        var p = Product("كتاب", 40, 20, 15);
        // The code is stored as SUMMER10, as the listing below shows. Type 0 takes a percentage:
        // 10% of 200 is 20.
        PromoService.SaveCoupon(new Coupon { Code = " summer 10! ", Type = 0, Value = 10, MinTotal = 100, MaxUses = 1 });
        PromoService.SaveCoupon(new Coupon { Code = "OLD", Type = 1, Value = 30, ExpiresAt = DateTime.Today.AddDays(-1) });
        Assert.Equal(["OLD", "SUMMER10"], PromoService.Coupons().Select(c => c.Code).Order());
        // summer10 normalizes to the existing SUMMER10, so it is refused as a duplicate.
        Assert.Throws<InvalidOperationException>(() => PromoService.SaveCoupon(new Coupon { Code = "summer10", Value = 5 }));

        // Two books make 80, under the 100 minimum, so the coupon gives one error.
        Assert.Single(Preview(new PromoRequest("summer10", 0, null, null), (p, 2)).Promo!.Errors);
        // The coupon's expiry date is yesterday, so it gives one error.
        Assert.Single(Preview(new PromoRequest("OLD", 0, null, null), (p, 5)).Promo!.Errors);
        // Five books make 200; 10% off is 20, leaving 180.
        var ok = Preview(new PromoRequest("summer10", 0, null, null), (p, 5));
        Assert.Equal((20m, 180m), (ok.Promo!.CouponValue, ok.Total));

        // A sale under the coupon's minimum is refused outright, not sold at full price.
        Assert.Throws<InvalidOperationException>(() => SalesService.CreateInvoice(Sale(80, "SUMMER10", [(p, 2)])));
        var inv = SalesService.CreateInvoice(Sale(180, "summer10", [(p, 5)]));
        Assert.Equal((180m, "SUMMER10"), (inv.NetTotal, inv.CouponCode));
        Assert.Equal(1, PromoService.Coupons().Single(c => c.Code == "SUMMER10").Used);
        // MaxUses is 1 and the one use has been taken, so a second sale with the coupon is
        // refused.
        Assert.Throws<InvalidOperationException>(() => SalesService.CreateInvoice(Sale(180, "SUMMER10", [(p, 5)])));

        // Voiding the sale gives the use back.
        SalesService.VoidInvoice(inv.Id, "خطأ", null);
        Assert.Empty(Preview(new PromoRequest("SUMMER10", 0, null, null), (p, 5)).Promo!.Errors);
    }

    [Fact]
    public void Points_are_earned_on_sales_and_redeemed_within_the_minimum_balance_and_cap()
    {
        using var shop = new TestShop();
        // One point is earned per 20 spent, each point is worth 0.5, at least 10 points are needed
        // to redeem, and points may pay at most 30% of the total.
        PromoService.PointsOn = true;
        PromoService.EarnPer = 20;
        PromoService.PointValue = 0.5m;
        PromoService.MinRedeem = 10;
        PromoService.MaxPct = 30;
        var p = Product("عطر", 100, 20, 40);
        SalesService.CreateInvoice(new InvoiceRequest
        {
            Type = InvoiceType.Sale, PaidCash = 300, CustomerName = "هدى", CustomerPhone = "01000000005",
            Lines = [new InvoiceLineRequest { Kind = LineKind.Product, ProductId = p.Id, Qty = 3, UnitPrice = 100 }],
        });
        var c = CustomerService.FindByPhone("01000000005");
        Assert.Equal(15m, PromoService.PointsBalance(c.Id));   // 300 / 20
        // 15 earned + 185 given = 200 points.
        PromoService.AdjustPoints(c.Id, 185, "هدية");

        // Five points are under the 10-point minimum.
        Assert.Single(Preview(new PromoRequest(null, 5, c.Id, null), (p, 2)).Promo!.Errors);
        // 250 points are more than the 200 the customer holds.
        Assert.Single(Preview(new PromoRequest(null, 250, c.Id, null), (p, 2)).Promo!.Errors);
        // 200 points are worth 100, but only 30% of 200 may be paid in points: 60, i.e. 120 points.
        var pr = Preview(new PromoRequest(null, 200, c.Id, null), (p, 2));
        // 200 − 60 = 140 to pay. The preview leaves the balance at 200, since nothing is spent
        // until the sale.
        Assert.Equal((120m, 60m, 140m, 200m), (pr.Promo!.Points, pr.Promo.PointsValue, pr.Total, pr.Promo.Balance));

        var inv = SalesService.CreateInvoice(Sale(140, null, [(p, 2)], c.Id, 200));
        Assert.Equal(140m, inv.NetTotal);
        Assert.Equal(87m, PromoService.PointsBalance(c.Id));   // 200 − 120 + 140 / 20
        Assert.Equal([(c.Id, 87m)], PromoService.Balances().Select(b => (b.c.Id, b.points)));

        SalesService.VoidInvoice(inv.Id, "خطأ", null);
        // The void gives back the 120 spent and removes the 7 earned: 87 + 120 − 7 = 200.
        Assert.Equal(200m, PromoService.PointsBalance(c.Id));
    }
}
