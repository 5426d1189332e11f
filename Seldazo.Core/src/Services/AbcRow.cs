/*
 * Holds one product's ABC analysis figures and derives its margin as a percentage.
 */
using Seldazo.Core.Entities;

namespace Seldazo.Core.Services;

public sealed record AbcRow(
    int ProductId, string Name,
    decimal Qty, decimal Revenue, decimal Profit, decimal Share, decimal Cum,
    string Class)
{
    /// <summary>
    /// Profit 25 on revenue 200 gives 12.5; zero or negative revenue gives 0.
    /// </summary>
    public decimal Margin => Revenue > 0 ? Math.Round(Profit / Revenue * 100, 1) : 0m;
}
