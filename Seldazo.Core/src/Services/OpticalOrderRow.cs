/*
 * Pairs an optical order with its customer name and phone for display, deriving status text, the
 * remaining balance rounded by PricingEngine.Money, lateness and the next status.
 */
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Pricing;

namespace Seldazo.Core.Services;

public sealed record OpticalOrderRow(OpticalOrder Order, string Customer, string Phone)
{
    public string Number => Order.Number;
    public string StatusText => OpticalService.StatusName(Order.Status);
    public decimal Left => PricingEngine.Money(Order.Total - Order.Deposit);
    /// <summary>
    /// Only "new" or "lab" orders can be late, and an order with no due date never is.
    /// </summary>
    public bool Late => Order.Status is "new" or "lab"
        && Order.DueDate is { } d && d.Date < DateTime.Today;
    public string? NextStatus => OpticalService.Next(Order.Status);
    /// <summary>
    /// Empty when the status has no successor.
    /// </summary>
    public string NextText => OpticalService.Next(Order.Status) is { } n
        ? OpticalService.StatusName(n) : "";
}
