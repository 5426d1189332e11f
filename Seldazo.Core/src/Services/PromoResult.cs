using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Entities;

namespace Seldazo.Core.Services;

/// <summary>The part of a bill line a promotion scope can cover.</summary>
public sealed record PromoLine(LineKind Kind, int? ProductId, int? CategoryId, bool IsPack = false);

/// <summary>The caller's coupon / redeem choices and the customer.</summary>
public sealed record PromoRequest(
    string? Coupon,
    decimal RedeemPoints,
    int? CustomerId,
    string? CustomerPhone);

/// <summary>The offers, coupon and points applied to a bill.</summary>
public sealed class PromoResult
{
    /// <summary>Automatic offers by name.</summary>
    public Dictionary<string, decimal> Offers { get; } = new();
    /// <summary>
    /// Not listed in Summary; only the entries in Offers are shown.
    /// </summary>
    public decimal Auto { get; set; }
    public decimal InvDisc { get; set; }
    /// <summary>
    /// Summary shows a coupon line whenever this is set, even if CouponValue is zero.
    /// </summary>
    public string? Coupon { get; set; }
    public decimal CouponValue { get; set; }
    public decimal Points { get; set; }
    /// <summary>
    /// Points only appear in Summary when above zero, so a zero redeem adds no line.
    /// </summary>
    public decimal PointsValue { get; set; }

    /// <summary>Customer loyalty balance after redeem.</summary>
    public decimal? Balance { get; set; }
    /// <summary>
    /// Each entry is shown in Summary with a warning prefix, after the offers, coupon and points
    /// lines.
    /// </summary>
    public List<string> Errors { get; } = new();

    /// <summary>One line per offer, coupon, points and error, as the cashier sees them.</summary>
    public string Summary =>
        string.Join("\n",
            Offers.Select(o => $"🎁 {o.Key}: −{o.Value:N2}")
                  .Concat(Coupon is not null ? new[] { $"🏷 {Coupon}: −{CouponValue:N2}" } : [])
                  .Concat(Points > 0 ? new[] { $"★ {Points:0.##}: −{PointsValue:N2}" } : [])
                  .Concat(Errors.Select(e => "⚠ " + e)));
}
