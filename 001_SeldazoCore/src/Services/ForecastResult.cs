namespace Seldazo.Core.Services;

/// <summary>
/// Growth is nullable, so null can stand for no computed value, distinct from zero.
/// </summary>
public sealed record ForecastResult(
    List<(DateTime Week, decimal Qty)>  Weeks,
    List<(DateTime Day, decimal Q)>      Next,
    List<(DateTime Day, decimal Q)>      Days,
    decimal? Growth);
