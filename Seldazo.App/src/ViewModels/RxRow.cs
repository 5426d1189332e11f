/*
 * Formats an optical prescription as a list row: a dated title with the doctor when given, one
 * line per eye, and the PD.
 */
using Seldazo.Core.Entities;
using Seldazo.Core.Services;

namespace Seldazo.App.ViewModels;

/// <summary>A prescription card as a row in the optical sheet's prescriptions list.</summary>
public sealed record RxRow(OpticalRx Rx)
{
    public string Title => Rx.Date.ToString("yyyy/MM/dd") + (string.IsNullOrWhiteSpace(Rx.Doctor) ? "" : " — " + Rx.Doctor);
    /// <summary>
    /// A missing axis shows as a dash; otherwise it shows in whole degrees.
    /// </summary>
    public string Od => $"{OpticalService.Fmt(Rx.OdSph)}  {OpticalService.Fmt(Rx.OdCyl)}  {(Rx.OdAxis is null ? "—" : $"{Rx.OdAxis:0}°")}  {OpticalService.Fmt(Rx.OdAdd)}";
    public string Os => $"{OpticalService.Fmt(Rx.OsSph)}  {OpticalService.Fmt(Rx.OsCyl)}  {(Rx.OsAxis is null ? "—" : $"{Rx.OsAxis:0}°")}  {OpticalService.Fmt(Rx.OsAdd)}";
    public string PdText => Rx.Pd is { } pd ? pd.ToString("0.#") : "—";
}
