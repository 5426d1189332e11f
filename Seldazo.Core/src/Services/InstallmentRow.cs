/*
 * Pairs an installment with its plan and customer contact, deriving the unpaid balance and overdue
 * status.
 */
using Seldazo.Core.Entities;
using Seldazo.Core.Pricing;

namespace Seldazo.Core.Services;

public sealed record InstallmentRow(Installment Item, InstallmentPlan Plan, string CustomerName, string CustomerPhone)
{
public decimal Left => PricingEngine.Money(Item.Amount - Item.Paid);
/// <summary>
/// Due today is not yet late; a zero or negative balance is never late.
/// </summary>
public bool Late => Item.DueDate.Date < DateTime.Today && Left > 0;
}
