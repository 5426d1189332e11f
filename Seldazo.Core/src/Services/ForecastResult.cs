/*
 * Carries two week-start quantity series, a dated daily net series and an optional growth value.
 */
namespace Seldazo.Core.Services;

public sealed record ForecastResult(
    List<(DateTime Start, decimal Qty)>  Weeks,
    List<(DateTime Start, decimal Qty)>  Next,
    List<(DateTime Date, decimal Net)>   Days,
    decimal? Growth);
