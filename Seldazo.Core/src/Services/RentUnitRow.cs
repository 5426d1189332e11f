/*
 * Wraps a rental unit, its optional current contract and tenant name as one screen row, and builds
 * the kind, status and rate texts through RentalService.
 */
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Security;
using Microsoft.EntityFrameworkCore;

namespace Seldazo.Core.Services;

/// <summary>عناصر التأجير — صف في الشاشة (وحدة + عقدها الساري + اسم المستأجر).</summary>
public sealed record RentUnitRow(RentUnit Unit, RentContract? Contract = null, string? Tenant = null)
{
    public string KindText => RentalService.KindName(Unit.Kind);
    public string StatusText => RentalService.UnitStatusName(Unit.Status);
    /// <summary>
    /// Rate uses digit grouping and at most two decimals, so 1500.5 shows as "1,500.5 / " plus the
    /// period text under an English culture.
    /// </summary>
    public string RateText => $"{Unit.Rate:#,0.##} / {RentalService.PeriodPer(Unit.RatePeriod)}";

    public override string ToString() => Unit.ToString();
}
