/*
 * Read-only figures for the rental screens: due-bill reminders, dashboard statistics and per-unit
 * profit. Each method loads its rows untracked, aggregates in memory and looks names up in bulk
 * dictionaries.
 */
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using static Seldazo.Core.Localization.L;

namespace Seldazo.Core.Services;

public static partial class RentalService
{
    /// <summary>
    /// Units counts units per status; Occupancy is the rented share of non-inactive units as a
    /// whole percent; Overdue and DueMonth split open bills into those due before today and those
    /// due from today to month end.
    /// </summary>
    public sealed record Stats(Dictionary<string, int> Units, int Total, int Occupancy, decimal Overdue,
        decimal DueMonth, decimal Deposits, int MaintOpen, List<RentContractRow> Expiring);

    /// <summary>المستحقات المفتوحة على العقود السارية لحد بعد عدد الأيام — للتذكير قبل الميعاد وبعده.</summary>
    public static List<RentBillRow> DueList(int days = 0)
    {
        using var db = Db.Create();
        // Bills due up to today plus days are included, so a positive value adds upcoming bills;
        // results are oldest first and capped at 500.
        var upto = DateTime.Today.AddDays(days);
        var contracts = db.RentContracts.AsNoTracking().Where(c => c.Status == Active).ToDictionary(c => c.Id);
        var ids = contracts.Keys.ToList();
        var bills = db.RentBills.AsNoTracking()
            .Where(b => b.Status == BillDue && b.DueDate <= upto && ids.Contains(b.ContractId))
            .OrderBy(b => b.DueDate).ThenBy(b => b.Id).Take(500).ToList();
        var units = db.RentUnits.AsNoTracking().ToDictionary(u => u.Id, u => u.Name);
        var cids = contracts.Values.Select(c => c.CustomerId).Distinct().ToList();
        var custs = db.Customers.AsNoTracking().Where(c => cids.Contains(c.Id)).ToDictionary(c => c.Id);
        // The dictionary lookup always finds the contract because bills were filtered to active
        // contract ids.
        return bills.Select(b => { var c = contracts[b.ContractId];
            return new RentBillRow(b, null, 0, units.GetValueOrDefault(c.UnitId, ""),
                custs.TryGetValue(c.CustomerId, out var cu) ? cu.Name : "", custs.TryGetValue(c.CustomerId, out var cu2) ? cu2.Phone : null); }).ToList();
    }

    public static Stats GetStats()
    {
        using var db = Db.Create();
        // Every known status starts at zero so empty ones still appear; a status not in the list
        // is added as its own key.
        var units = UnitStatuses.ToDictionary(s => s, _ => 0);
        foreach (var g in db.RentUnits.AsNoTracking().GroupBy(u => u.Status).Select(g => new { g.Key, N = g.Count() }).ToList())
            units[g.Key] = g.N;
        // Inactive units are left out of the total used for occupancy.
        var total = units.Values.Sum() - units[Inactive];
        var today = DateTime.Today;
        var monthEnd = new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month));
        var active = db.RentContracts.AsNoTracking().Where(c => c.Status == Active).Select(c => c.Id).ToList();
        var due = db.RentBills.AsNoTracking()
            .Where(b => b.Status == BillDue && active.Contains(b.ContractId) && b.DueDate <= monthEnd).ToList();
        // Loads all contracts and sums DepositHeld in memory.
        var deposits = db.RentContracts.AsNoTracking().ToList().Sum(c => c.DepositHeld);
        var maintOpen = db.RentMaints.Count(m => m.Status == "open" || m.Status == "progress");
        // Includes active contracts ending within 30 days, and also active ones whose end date has
        // already passed.
        var expiring = Contracts(Active).Where(r => r.Contract.EndDate <= today.AddDays(30)).ToList();
        // 15 rented out of 20 counted units gives round(75.0) = 75; with no counted units
        // occupancy is 0.
        return new Stats(units, total, total > 0 ? (int)Math.Round(100.0 * units[Rented] / total) : 0,
            due.Where(b => b.DueDate < today).Sum(b => b.Amount), due.Where(b => b.DueDate >= today).Sum(b => b.Amount),
            deposits, maintOpen, expiring);
    }

    public static List<RentProfitRow> Profit(DateTime from, DateTime to)
    {
        using var db = Db.Create();
        var f = from.Date; var t = to.Date;
        var contracts = db.RentContracts.AsNoTracking().ToDictionary(c => c.Id, c => c.UnitId);
        // Income counts invoiced bills due in the range, grouped by the unit of their contract;
        // costs are grouped by unit and date. Units with neither show zeros.
        var income = db.RentBills.AsNoTracking().Where(b => b.Status == BillInvoiced && b.DueDate >= f && b.DueDate <= t).ToList()
            .GroupBy(b => contracts.GetValueOrDefault(b.ContractId)).ToDictionary(g => g.Key, g => g.Sum(b => b.Amount));
        var costs = db.RentCosts.AsNoTracking().Where(k => k.Date >= f && k.Date <= t).ToList()
            .GroupBy(k => k.UnitId).ToDictionary(g => g.Key, g => g.Sum(k => k.Amount));
        return db.RentUnits.AsNoTracking().OrderBy(u => u.Name).ToList()
            .Select(u => new RentProfitRow(u, income.GetValueOrDefault(u.Id), costs.GetValueOrDefault(u.Id))).ToList();
    }
}
