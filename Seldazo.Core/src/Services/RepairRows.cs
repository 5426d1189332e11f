using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Pricing;

namespace Seldazo.Core.Services;

/// <summary>One row of the repairs list, with joined display columns.</summary>
public sealed record RepairRow(
    RepairOrder Order, string CustomerName, string CustomerPhone)
{
    /// <summary>
    /// Blank or whitespace parts are dropped before joining, so a missing brand leaves no double
    /// space, and an order with none of the three shows an empty string.
    /// </summary>
    public string Device => string.Join(" ", new[] { Order.DeviceType, Order.Brand, Order.Model }
        .Where(x => !string.IsNullOrWhiteSpace(x)));

    public string StatusText => RepairService.StatusName(Order.Status);

    public bool IsOpen => RepairService.IsOpen(Order.Status);

    /// <summary>Past its due date while still open — the list flags it.</summary>
    public bool Late => IsOpen
        && Order.Status != "ready"
        && Order.DueDate is { } due && due.Date < DateTime.Today;

    /// <summary>
    /// Orders with no due date show a dash; a late one gets a warning mark after the date.
    /// </summary>
    public string DueText => Order.DueDate is { } d
        ? d.ToString("yyyy/MM/dd") + (Late ? " ⚠" : "") : "—";

    /// <summary>
    /// Used as the list text wherever the row is shown as plain text.
    /// </summary>
    public override string ToString() => $"{Order.Number} — {CustomerName}";
}

/// <summary>A spare part used on a repair, joined to its catalog item.</summary>
public sealed record RepairPartRow(RepairPart Part, string Name, string Unit)
{
    /// <summary>The line total — recomputed from quantity and unit price.</summary>
    public decimal Total => PricingEngine.Money(Part.Qty * Part.UnitPrice);
}
