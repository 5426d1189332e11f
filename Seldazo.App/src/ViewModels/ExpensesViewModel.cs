/*
 * Backs the expenses screen. It loads the expense categories and the expenses for a date range
 * with an optional category filter, and it derives the grand total and each category's share. It
 * also adds and deletes expenses and creates or edits categories. Changing the filter reloads
 * through the generated change hook, while the date-range command and each successful write call
 * Load directly. Picking EditCategory fills one shared set of category form fields. Writes do
 * nothing unless the permission read at construction allows managing expenses.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Seldazo.App.Infrastructure;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Security;
using Seldazo.Core.Services;

namespace Seldazo.App.ViewModels;

public partial class ExpensesViewModel : ObservableObject
{
    /// <summary>
    /// Read once when the view model is built, so a later change in the session's permissions is
    /// not seen by this instance.
    /// </summary>
    public bool CanManage { get; } = Session.Can(Perm.ExpensesManage);

    [ObservableProperty] private List<ExpenseCategory> _categories = [];
    /// <summary>
    /// The first entry has a null value meaning no category filter, and the remaining entries carry
    /// category ids.
    /// </summary>
    [ObservableProperty] private List<Option<int?>> _filterOptions = [];
    [ObservableProperty] private Option<int?>? _filterCategory;
    /// <summary>
    /// The default range runs from the first of the current month up to today.
    /// </summary>
    [ObservableProperty] private DateTime _from = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime _to = DateTime.Today;
    [ObservableProperty] private List<Expense> _expenses = [];
    [ObservableProperty] private Expense? _selectedExpense;
    [ObservableProperty] private List<CategoryTotal> _totals = [];
    [ObservableProperty] private decimal _total;

    // إضافة مصروف
    [ObservableProperty] private DateTime _newDate = DateTime.Today;
    [ObservableProperty] private ExpenseCategory? _newCategory;
    [ObservableProperty] private decimal _newAmount;
    [ObservableProperty] private Option<PaymentMethod>? _newMethod;
    [ObservableProperty] private string _newDescription = "";
    [ObservableProperty] private Option<int?>? _newAccount;
    public List<Option<int?>> AccountChoices { get; } = Options.AccountChoices();
    public List<Option<PaymentMethod>> PaymentMethods => Options.PaymentMethods;

    // إدارة الأقسام
    [ObservableProperty] private ExpenseCategory? _editCategory;
    [ObservableProperty] private string _categoryName = "";
    [ObservableProperty] private decimal _categoryBudget;
    [ObservableProperty] private string _categoryColor = "#0F8A7E";
    [ObservableProperty] private bool _categoryActive = true;
    public List<string> Colors { get; } =
        ["#0F8A7E", "#8D6E63", "#5C6BC0", "#FFA000", "#26A69A", "#78909C", "#EF6C00", "#455A64", "#A1887F",
            "#7CB342", "#EC407A", "#29B6F6", "#66BB6A", "#7E57C2", "#E53935", "#BDBDBD"];

    public ExpensesViewModel()
    {
        // Method and account start on their first options, so AddExpense can rely on NewMethod
        // being set. Assigning FilterCategory inside LoadCategories already fires one Load through
        // the change hook.
        NewMethod = PaymentMethods[0]; NewAccount = AccountChoices[0]; LoadCategories(); Load();
    }

    void LoadCategories()
    {
        // Taken before the list is replaced: a new list clears the selection of the pickers bound
        // to it, which sets these two to null.
        var (newId, editId) = (NewCategory?.Id, EditCategory?.Id);
        Categories = ExpenseService.GetCategories(includeInactive: true);
        var filters = new List<Option<int?>> { new(null, L.T("كل الأقسام")) };
        filters.AddRange(Categories.Select(c => new Option<int?>(c.Id, c.Name)));
        FilterOptions = filters;
        // Looked up again by id, so reloading categories after a save keeps the user's current
        // filter, new-expense category and the category being edited.
        FilterCategory ??= filters[0];
        // Falls back to the first active category when the remembered one is gone or now inactive.
        // It stays null when no category is active, and AddExpense rejects that case.
        NewCategory = ActiveCategories.FirstOrDefault(c => c.Id == newId) ?? Categories.FirstOrDefault(c => c.IsActive);
        EditCategory = Categories.FirstOrDefault(c => c.Id == editId);
    }

    public List<ExpenseCategory> ActiveCategories => Categories.Where(c => c.IsActive).ToList();

    /// <summary>
    /// ActiveCategories is computed from Categories, so it must be announced again whenever
    /// Categories is replaced.
    /// </summary>
    partial void OnCategoriesChanged(List<ExpenseCategory> value) => OnPropertyChanged(nameof(ActiveCategories));

    partial void OnFilterCategoryChanged(Option<int?>? value) => Load();

    [RelayCommand]
    void Load()
    {
        Expenses = ExpenseService.GetExpenses(From, To, FilterCategory?.Value);
        Total = Expenses.Sum(e => e.Amount);
        // DefaultIfEmpty makes Max return 0 for an empty list instead of throwing, and the
        // bar-width check below handles that 0.
        decimal max = Expenses.GroupBy(e => e.CategoryId).Select(g => g.Sum(e => e.Amount)).DefaultIfEmpty().Max();
        Totals = Expenses.GroupBy(e => e.CategoryId)
            .Select(g =>
            {
                decimal sum = g.Sum(e => e.Amount);
                // Example: category sums of 300 and 100 give a Total of 400, shares of 75.0 and
                // 25.0, and bar widths of 220 and about 73.3. The largest category always gets the
                // full 220.
                return new CategoryTotal(g.First().Category, sum,
                    Total > 0 ? Math.Round((sum / Total) * 100, 1) : 0m,
                    max > 0 ? (double)(sum / max) * 220 : 0);
            })
            .OrderByDescending(t => t.Total).ToList();
    }

    [RelayCommand]
    void Range(string key)
    {
        DateTime today = DateTime.Today, first = new(today.Year, today.Month, 1);
        (From, To) = key switch
        {
            "today"     => (today, today),
            "month"     => (first, today),
            "lastmonth" => (first.AddMonths(-1), first.AddDays(-1)),
            "year"      => (new DateTime(today.Year, 1, 1), today),
            _           => (From, To),
        };
        Load();
    }

    [RelayCommand]
    void AddExpense()
    {
        if (!CanManage) return;
        if (NewCategory == null) { Dialogs.Error(L.T("اختر القسم")); return; }
        // When Guard.Run returns false, the form keeps its values and nothing reloads.
        if (!Guard.Run(() =>
            {
                ExpenseService.AddExpense(new Expense
                {
                    CategoryId = NewCategory.Id,
                    Amount = NewAmount,
                    Date = NewDate,
                    Method = NewMethod!.Value,
                    Description = NewDescription,
                    AccountId = NewAccount?.Value,
                });
            })) return;
        // Date, category, method and account are kept for the next entry.
        NewAmount = 0; NewDescription = "";
        Load();
    }

    [RelayCommand]
    void DeleteExpense()
    {
        if (!CanManage || SelectedExpense == null) return;
        if (!Dialogs.Confirm(L.F("حذف مصروف {0} بمبلغ {1:N2}؟\n(سيُسجل الحذف في سجل المراجعة)",
                SelectedExpense.Category?.Name, SelectedExpense.Amount))) return;
        // The list is reloaded only when the delete succeeded.
        if (Guard.Run(() => ExpenseService.DeleteExpense(SelectedExpense.Id))) Load();
    }

    [RelayCommand]
    void NewCategoryForm()
    {
        EditCategory = null;
        CategoryName = "";
        CategoryBudget = 0;
        // Cycles through the 16 colours by category count, so 17 existing categories pick index 1.
        CategoryColor = Colors[Categories.Count % Colors.Count];
        CategoryActive = true;
    }

    partial void OnEditCategoryChanged(ExpenseCategory? value)
    {
        // Clearing the selection leaves the form fields as they are; NewCategoryForm resets them
        // itself.
        if (value == null) return;
        CategoryName = value.Name;
        CategoryBudget = value.MonthlyBudget;
        CategoryColor = value.Color;
        CategoryActive = value.IsActive;
    }

    [RelayCommand]
    void SaveCategory()
    {
        if (!CanManage) return;
        if (!Guard.Run(() => ExpenseService.SaveCategory(new ExpenseCategory
            {
                Id = EditCategory?.Id ?? 0,
                Name = CategoryName,
                MonthlyBudget = CategoryBudget,
                Color = CategoryColor,
                IsActive = CategoryActive,
            }))) return;
        // Must be read before LoadCategories, which reassigns EditCategory.
        bool wasNew = EditCategory == null;
        LoadCategories();
        if (wasNew) NewCategoryForm();
        // Expenses are fetched again once the category list has been reloaded.
        Load();
        Dialogs.Info(L.T("تم حفظ القسم"));
    }
}
