/*
 * Checks recipes and production in a restaurant shop. Saving a recipe merges repeated components
 * and rejects loops. Production moves the components out and the finished item in at cost, and a
 * single void reverses it.
 */
using Seldazo.Core.Entities;
using Seldazo.Core.Services;
using Xunit;
using static Seldazo.Core.Tests.TestShop;

namespace Seldazo.Core.Tests;

/// <summary>Recipes and production.</summary>
public class RecipesTests
{
    [Fact]
    public void Production_takes_components_out_and_puts_the_item_in_at_cost_until_voided()
    {
        using var shop = new TestShop(BusinessType.Restaurant);
        var flour = Product("دقيق", 20, 10, 8);
        var sugar = Product("سكر", 30, 4, 12);
        var cake = Product("كيكة", 50);
        // Flour listed twice at 0.5 each is merged into one line of 1.
        RecipeService.Save(cake.Id, [(flour.Id, 0.5m), (sugar.Id, 0.25m), (flour.Id, 0.5m)]);

        var lines = RecipeService.Lines(cake.Id);
        Assert.Equal(2, lines.Count);
        Assert.Equal(1m, lines.Single(l => l.Component.Id == flour.Id).Row.Qty);
        var needs = RecipeService.Needs(cake.Id, 8);
        Assert.True(needs.Single(n => n.Component.Id == sugar.Id).Need > 0);
        // Flour can't take cake as a component because cake already uses flour, and cake can't
        // contain itself.
        Assert.Throws<InvalidOperationException>(() => RecipeService.Save(flour.Id, [(cake.Id, 1m)]));
        Assert.Throws<InvalidOperationException>(() => RecipeService.Save(cake.Id, [(cake.Id, 1m)]));

        // 4 cakes: 4 kg flour × 8 + 1 kg sugar × 12 = 44, plus 6 extra → 12.5 each.
        var po = RecipeService.Produce(cake.Id, 4, 6, null);
        Assert.Equal(44m, po.ComponentsCost);
        Assert.Equal(12.5m, po.UnitCost);
        // Flour falls from 10 to 10 − 4 = 6, and sugar from 4 to 4 − 1 = 3.
        Assert.Equal(6m, Stock(flour.Id));
        Assert.Equal(3m, Stock(sugar.Id));
        Assert.Equal(4m, Stock(cake.Id));

        RecipeService.VoidProduction(po.Id);
        Assert.Equal(10m, Stock(flour.Id));
        Assert.Equal(0m, Stock(cake.Id));
        Assert.Equal(ProductionStatus.Void, RecipeService.Productions().Single().Row.Status);
        // A second void is refused, and so is producing an item that has no recipe.
        Assert.Throws<InvalidOperationException>(() => RecipeService.VoidProduction(po.Id));
        Assert.Throws<InvalidOperationException>(() => RecipeService.Produce(flour.Id, 1, 0, null));
    }
}
