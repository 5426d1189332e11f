using Seldazo.Core.Entities;

namespace Seldazo.App.ViewModels;

/// <summary>
/// Signed Qty splits into two columns: positive shows under In, negative under Out as a positive
/// number, zero shows in neither.
/// </summary>
public sealed record MovementRow(StockMovement M)
{
    public DateTime Date => M.CreatedAt;
    public string ProductName => M.Product?.Name ?? "";
    public string ReasonName => Display.Of(M.Reason);
    public decimal? In => M.Qty > 0 ? M.Qty : null;
    public decimal? Out => M.Qty < 0 ? -M.Qty : null;
    public decimal Cost => M.CostValue;
    public string Notes => M.Notes ?? "";
    public string UserName => M.UserName;
}
