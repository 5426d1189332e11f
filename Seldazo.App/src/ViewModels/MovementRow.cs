/*
 * Presents one stock movement as a read-only display row, splitting its signed quantity into
 * separate In and Out columns.
 */
using Seldazo.Core.Entities;

namespace Seldazo.App.ViewModels;

public sealed record MovementRow(StockMovement Movement)
{
    public DateTime Date => Movement.CreatedAt;
    public string ProductName => Movement.Product?.Name ?? "";
    public string ReasonName => Display.Of(Movement.Reason);
    public decimal? In => Movement.Qty > 0 ? Movement.Qty : null;
    /// <summary>
    /// Shows outflow as a positive number: Qty -3 gives Out 3 and In null, while zero fills neither
    /// column.
    /// </summary>
    public decimal? Out => Movement.Qty < 0 ? -Movement.Qty : null;
    public decimal Cost => Movement.CostValue;
    public string Notes => Movement.Notes ?? "";
    public string UserName => Movement.UserName;
}
