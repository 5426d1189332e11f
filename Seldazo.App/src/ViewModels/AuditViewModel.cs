/*
 * Pages through audit entries filtered by a date range and search text. Load restarts at page one,
 * Prev and Next step the page, and each then calls Fetch, which queries AuditService and replaces
 * Total and Entries. Changes to Page or Total refresh the page text and whether Prev and Next are
 * enabled.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Seldazo.Core.Entities;
using Seldazo.Core.Services;

namespace Seldazo.App.ViewModels;

public partial class AuditViewModel : ObservableObject
{
    public const int PageSize = 100;

    [ObservableProperty] private DateTime _from = DateTime.Today.AddDays(-7);
    [ObservableProperty] private DateTime _to = DateTime.Today;
    [ObservableProperty] private string _search = "";

    [ObservableProperty] private List<AuditEntry> _entries = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageInfo), nameof(HasPrev), nameof(HasNext))]
    [NotifyCanExecuteChangedFor(nameof(PrevCommand), nameof(NextCommand))]
    private int _page = 1;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageInfo), nameof(HasPrev), nameof(HasNext), nameof(Pages))]
    [NotifyCanExecuteChangedFor(nameof(PrevCommand), nameof(NextCommand))]
    private int _total;

    /// <summary>
    /// Ceiling division with a floor of one: Total 250 gives (250+99)/100 = 3 pages, and Total 0
    /// gives 1.
    /// </summary>
    public int Pages => Math.Max(1, (Total + PageSize - 1) / PageSize);
    public bool HasPrev => Page > 1;
    public bool HasNext => Page < Pages;
    public string PageInfo => Seldazo.Core.Localization.L.F("صفحة {0} من {1} — {2:N0} عملية", Page, Pages, Total);

    public AuditViewModel() => Load();

    [RelayCommand]
    private void Load()
    {
        // Resetting the page keeps a narrower filter from asking for a page past its new end.
        Page = 1;
        Fetch();
    }

    [RelayCommand(CanExecute = nameof(HasPrev))]
    private void Prev() { Page--; Fetch(); }

    [RelayCommand(CanExecute = nameof(HasNext))]
    private void Next() { Page++; Fetch(); }

    private void Fetch()
    {
        var (items, count) = AuditService.Query(From, To, Search, Page, PageSize);
        Total = count;
        Entries = items;
    }
}
