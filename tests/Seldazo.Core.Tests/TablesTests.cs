/*
 * Checks table handling in a restaurant shop. Saving a dine-in order on a table makes that table
 * busy, and a second open order on a busy table is refused. MoveToTable moves an order only onto a
 * free table and frees the old one.
 */
using Seldazo.Core.Entities;
using Seldazo.Core.Services;
using Xunit;
using static Seldazo.Core.Tests.TestShop;

namespace Seldazo.Core.Tests;

/// <summary>The tables page: table states, one open order per table, moving an order.</summary>
public class TablesTests
{
    [Fact]
    public void Order_on_a_table_marks_it_busy_and_moves_only_to_a_free_table()
    {
        using var shop = new TestShop(BusinessType.Restaurant);
        Assert.Equal(3, OrderService.AddTables(3, "الصالة"));
        var tables = OrderService.GetTables();
        var p = Product("بيتزا", 120, 10, 50);
        // Builds a fresh one-line list for each Save call.
        List<OrderLine> Lines() => [new() { ProductId = p.Id, Description = p.Name, Qty = 1, UnitPrice = 120 }];

        var (order, _) = OrderService.Save(new OpenOrder { OrderType = OrderType.DineIn, TableId = tables[0].Id }, Lines(), 120, false);
        OrderService.Save(new OpenOrder { OrderType = OrderType.DineIn, TableId = tables[1].Id }, Lines(), 120, false);
        Assert.Equal(2, OrderService.TableStates().Count(s => s.Busy));
        Assert.Equal(tables[0].Name, order.TableName);
        Assert.Throws<InvalidOperationException>(() =>
            OrderService.Save(new OpenOrder { OrderType = OrderType.DineIn, TableId = tables[0].Id }, Lines(), 120, false));

        Assert.Throws<InvalidOperationException>(() => OrderService.MoveToTable(order.Id, tables[1].Id));
        OrderService.MoveToTable(order.Id, tables[2].Id);
        var moved = OrderService.Get(order.Id)!;
        Assert.Equal(tables[2].Id, moved.TableId);
        Assert.False(OrderService.TableStates().Single(s => s.Table.Id == tables[0].Id).Busy);
        // The order now sits on the third table, and deleting that table is refused while it holds
        // the order.
        Assert.Throws<InvalidOperationException>(() => OrderService.DeleteTable(tables[2].Id));
    }
}
