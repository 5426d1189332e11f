/*
 * Exercises the item and stock calls: barcode and scale-label scanning, adjustments and stock
 * counts, expiry batches, valuation, the deletion rules for items and categories, and variant
 * generation. Each test builds items through InventoryService or the shared Product helper in its
 * own TestShop. It then reads stock and results back through the same service.
 */
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Services;
using Xunit;
using static Seldazo.Core.Tests.TestShop;

namespace Seldazo.Core.Tests;

/// <summary>The items and stock page, through the calls ProductsViewModel and ProductEditViewModel make.</summary>
public class ProductsTests
{
    [Fact]
    public void Scan_finds_an_item_by_barcode_its_pack_and_a_scale_label()
    {
        using var shop = new TestShop(BusinessType.Supermarket);
        var soap = InventoryService.SaveProduct(new Product
        {
            Name = "صابون", Unit = "قطعة", SellPrice = 10, Barcode = "6221000000011",
            PackUnit = "كرتونة", PackQty = 24, PackBarcode = "6221000000028",
        });
        var cheese = InventoryService.SaveProduct(new Product { Name = "جبنة", Unit = "كجم", SellPrice = 200, Code = "123", IsWeighed = true });

        // Scan returns the product together with whether the code was the pack barcode, so the
        // piece barcode gives IsPack false.
        var one = InventoryService.Scan("6221000000011")!;
        Assert.Equal(soap.Id, one.Product.Id);
        Assert.False(one.IsPack);
        Assert.True(InventoryService.Scan("6221000000028")!.IsPack);
        // Prefix 2, item 00123, weight 01250 grams.
        var scale = InventoryService.Scan("200123012507")!;
        Assert.Equal(cheese.Id, scale.Product.Id);
        // The 1250 grams on the label come back as 1.25 in the item's unit.
        Assert.Equal(1.25m, scale.Qty);
        // An unknown code gives null rather than throwing.
        Assert.Null(InventoryService.Scan("999"));
        Assert.Equal(soap.Id, Assert.Single(InventoryService.Search(new ProductFilter { Search = "صابون" })).Id);
        // 50 pieces at 24 per carton: 48 make 2 cartons, leaving 2 pieces.
        Assert.Equal("2 كرتونة + 2 قطعة", Units.Format(50, soap.Unit, soap.PackUnit, soap.PackQty));
    }

    [Fact]
    public void Adjustments_follow_their_reasons_and_tracked_expiry_needs_a_batch()
    {
        using var shop = new TestShop(BusinessType.Pharmacy);
        var p = Product("دواء", 30, 0, 0);
        // The opening balance adds 10 at a unit cost of 12 with no note needed.
        InventoryService.Adjust(p.Id, 10, MovementReason.OpeningBalance, "", unitCost: 12);
        Assert.Equal(10m, Stock(p.Id));
        // Damage always takes stock out, whatever the sign typed; other reasons need a note.
        InventoryService.Adjust(p.Id, 2, MovementReason.Damaged, "مكسور");
        Assert.Equal(8m, Stock(p.Id));
        // A plain adjustment with an empty note is refused.
        Assert.Throws<InvalidOperationException>(() => InventoryService.Adjust(p.Id, 1, MovementReason.Adjustment, ""));
        // Taking 20 out of the 8 left is refused, even with a note.
        Assert.Throws<InvalidOperationException>(() => InventoryService.Adjust(p.Id, -20, MovementReason.Adjustment, "جرد"));

        // The extra arguments open the item with stock in batch B1, expiring in 20 days.
        var med = InventoryService.SaveProduct(new Product { Name = "شراب", Unit = "علبة", SellPrice = 40, TrackExpiry = true },
            5, 20, "B1", DateTime.Today.AddDays(20));
        var batch = Assert.Single(InventoryService.GetBatches(med.Id));
        Assert.Equal("B1", batch.BatchNo);
        // Expiring takes a window in days: a batch 20 days out falls inside 30 days and outside
        // 10.
        Assert.Contains(InventoryService.Expiring(30), b => b.Batch.Id == batch.Batch.Id);
        Assert.DoesNotContain(InventoryService.Expiring(10), b => b.Batch.Id == batch.Batch.Id);
    }

    [Fact]
    public void Count_books_the_shortage_and_the_overage_at_average_cost()
    {
        using var shop = new TestShop();
        var a = Product("أ", 10, 10, 4);
        var b = Product("ب", 10, 5, 6);
        // Item a has 10 on hand and is counted at 7, a shortage of 3 × cost 4 = 12 loss. Item b
        // has 5 on hand and is counted at 6, an overage of 1 × cost 6 = 6 gain. Both count as
        // adjusted items.
        var (items, loss, gain) = InventoryService.ApplyCount([new CountLine(a.Id, 7), new CountLine(b.Id, 6)], "جرد آخر الشهر");
        Assert.Equal(2, items);
        Assert.Equal(12m, loss);
        Assert.Equal(6m, gain);
        Assert.Equal(7m, Stock(a.Id));
        // A negative counted quantity is refused.
        Assert.Throws<InvalidOperationException>(() => InventoryService.ApplyCount([new CountLine(a.Id, -1)], ""));
    }

    [Fact]
    public void A_sold_item_is_deactivated_not_deleted_and_valuation_counts_stock()
    {
        using var shop = new TestShop();
        var sold = Product("مباع", 10, 5, 4);
        var fresh = Product("جديد", 5);
        // Selling one of the 5 leaves 4 on hand.
        Sell(10, (sold, 1));
        var (_, cost, retail) = InventoryService.Valuation();
        // Cost is 4 × 4 = 16 and retail is 4 × 10 = 40; the fresh item adds nothing to either.
        Assert.Equal(16m, cost);
        Assert.Equal(40m, retail);

        // An item with a sale behind it is only deactivated: the call returns false and the item
        // stays readable as inactive. An unused item is deleted, returning true, and GetProduct
        // then gives null.
        Assert.False(InventoryService.DeleteOrDeactivate(sold.Id));
        Assert.False(InventoryService.GetProduct(sold.Id)!.IsActive);
        Assert.True(InventoryService.DeleteOrDeactivate(fresh.Id));
        Assert.Null(InventoryService.GetProduct(fresh.Id));
    }

    [Fact]
    public void Categories_are_saved_and_a_used_one_is_not_deleted()
    {
        using var shop = new TestShop();
        var cat = InventoryService.SaveCategory(new Category { Name = "أدوات" });
        Assert.Contains(InventoryService.GetCategories(), c => c.Id == cat.Id);
        InventoryService.SaveProduct(new Product { Name = "مفك", Unit = "قطعة", SellPrice = 5, CategoryId = cat.Id });
        // A category still used by an item can't be deleted.
        Assert.Throws<InvalidOperationException>(() => InventoryService.DeleteCategory(cat.Id));
        var empty = InventoryService.SaveCategory(new Category { Name = "فارغ" });
        InventoryService.DeleteCategory(empty.Id);
        Assert.DoesNotContain(InventoryService.GetCategories(false), c => c.Id == empty.Id);
    }

    [Fact]
    public void Variants_are_generated_from_the_masters_options()
    {
        using var shop = new TestShop();
        var shirt = Product("قميص", 100);
        // Two sizes times one colour make 2 combinations, each saved as a variant under the shirt.
        var made = VariantService.Generate(shirt.Id, [new VariantOption("المقاس", ["S", "M"]), new VariantOption("اللون", ["أحمر"])]);
        Assert.Equal(2, made);
        var variants = VariantService.Variants(shirt.Id, activeOnly: true);
        Assert.Equal(2, variants.Count);
        Assert.All(variants, v => Assert.Equal(shirt.Id, v.ParentId));
    }
}
