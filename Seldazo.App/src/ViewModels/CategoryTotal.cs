using Seldazo.Core.Entities;
using Seldazo.Core.Localization;

namespace Seldazo.App.ViewModels;

/// <summary>إجمالي فئة مصروفات واحدة مع نسبتها وعرض شريطها في الرسم.</summary>
public sealed record CategoryTotal(ExpenseCategory Category, decimal Total, decimal Percent, double BarWidth)
{
    /// <summary>
    /// Shows the monthly budget only when it is positive; zero or negative budgets yield an empty
    /// string.
    /// </summary>
    public string BudgetText => Category.MonthlyBudget > 0
        ? L.F("الميزانية الشهرية {0:#,0}", Category.MonthlyBudget)
        : "";
}
