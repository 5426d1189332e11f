/*
 * Builds the insights screen. At construction it loads reorder suggestions when procurement is
 * enabled. When BI is enabled it also turns the sales forecast into scaled bars and a summary
 * line. Setting the period comes last and fires the generated change hook, so the ABC ranking
 * loads once its inputs are set. Later changes to the period or the profit toggle reload it. The
 * row records alongside shape plan and debtor data for display.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using Seldazo.App.Infrastructure;
using Seldazo.Core.Entities;
using Seldazo.Core.Services;

namespace Seldazo.App.ViewModels;

public sealed record PlanRow(InstallmentPlan Plan, string Customer, decimal Left, DateTime? NextDue)
{
    /// <summary>
    /// Statuses other than active and done all map to the third label.
    /// </summary>
    public string StatusText => Plan.Status switch
    {
        "active" => Seldazo.Core.Localization.L.T("شغالة"),
        "done" => Seldazo.Core.Localization.L.T("اتسددت"),
        _ => Seldazo.Core.Localization.L.T("ملغية"),
    };
}

public sealed record DebtorRow(Customer Customer, decimal Available)
{
    /// <summary>
    /// Gives the debtor list its display text: the name, then the available amount to two decimals.
    /// </summary>
    public override string ToString() => $"{Customer.Name} — {Available:N2}";
}

/// <summary>
/// Height is the drawn height of the bar, and Forecast marks projected rather than recorded values.
/// </summary>
public sealed record InsightBar(string Label, decimal Value, double Height, bool Forecast);

/// <summary>Insights &amp; forecast: reorder suggestions, ABC ranking, sales
/// forecast bars.</summary>
public partial class InsightsViewModel : ObservableObject
{
    public bool ShowReorder => Core.Services.Modules.Procurement;
    public bool ShowBi => Core.Services.Modules.Bi;
    public bool ShowProfit => Core.Security.Session.Can(Core.Security.Perm.ReportsFinancial);

    public List<ReorderRow> Reorder { get; private set; } = new();
    public ObservableCollection<AbcRow> Abc { get; } = new();

    public List<Option<int>> Periods { get; } = new()
    {
        new(30, Seldazo.Core.Localization.L.F("آخر {0} يوم", 30)),
        new(90, Seldazo.Core.Localization.L.F("آخر {0} يوم", 90)),
        new(180, Seldazo.Core.Localization.L.F("آخر {0} يوم", 180)),
        new(365, Seldazo.Core.Localization.L.F("آخر {0} يوم", 365)),
    };
    [ObservableProperty] private Option<int>? _period;
    [ObservableProperty] private bool _byProfit;
    [ObservableProperty] private string _abcSummary = "";
    public List<InsightBar> Weeks { get; private set; } = new();
    public List<InsightBar> NextDays { get; private set; } = new();
    public string ForecastText { get; private set; } = "";

    public InsightsViewModel()
    {
        // Setting this already fires the ABC reload, which returns early because Period is still
        // null.
        ByProfit = ShowProfit;
        if (ShowReorder)
            Reorder = InsightsService.Reorder(
                AppSettings.GetInt("ReorderDays", 30), AppSettings.GetInt("ReorderCover", 14));
        if (ShowBi)
        {
            var f = InsightsService.Forecast();
            // Recorded weeks and projected weeks go into one list, and the third value tells them
            // apart.
            var all = f.Weeks.Select(w => (w.Start.ToString("MM/dd"), w.Qty, false))
                .Concat(f.Next.Select(w => (w.Start.ToString("MM/dd"), w.Qty, true))).ToList();
            // The floor of 1 keeps the division valid when every quantity is zero or below.
            // Heights scale to 140 plus 2 so an empty week still shows: a quantity of 50 against a
            // maximum of 200 gives 50/200*140+2 = 37.
            var max = Math.Max(1, all.Max(a => a.Qty));
            Weeks = all.Select(a => new InsightBar(a.Item1, a.Qty,
                (double)(Math.Max(0m, a.Qty) / max * 140) + 2, a.Item3)).ToList();
            var dmax = Math.Max(1, f.Days.Max(d => d.Net));
            NextDays = f.Days.Select(d => new InsightBar(d.Date.ToString("ddd", Seldazo.Core.Localization.L.DisplayCulture), d.Net,
                (double)(d.Net / dmax * 140) + 2, true)).ToList();
            ForecastText = Seldazo.Core.Localization.L.F("متوقع الأسبوع الجاي {0} — الـ 4 أسابيع الجاية {1}",
                                f.Next[0].Qty.ToString("N2"), f.Next.Sum(n => n.Qty).ToString("N2"))
                + (f.Growth is { } g ? " — " + Seldazo.Core.Localization.L.F("آخر 4 أسابيع مقارنة باللي قبلها {0}%",
                    (g >= 0 ? "+" : "") + g.ToString("0.#")) : "");
        }
        Period = Periods[1];     // 90 days → LoadAbc
    }

    private void LoadAbc()
    {
        if (!ShowBi || Period is null) return;
        Abc.Clear();
        foreach (var r in InsightsService.Abc(
                     DateTime.Today.AddDays(-Period.Value), DateTime.Today.AddDays(1),
                     ByProfit && ShowProfit))
            Abc.Add(r);
        AbcSummary = string.Join("   ", new[] { "A", "B", "C" }.Select(c =>
            Seldazo.Core.Localization.L.F("{0}: {1} صنف", c, Abc.Count(r => r.Class == c))));
    }
    partial void OnPeriodChanged(Option<int>? value) => LoadAbc();
    partial void OnByProfitChanged(bool value) => LoadAbc();
}
