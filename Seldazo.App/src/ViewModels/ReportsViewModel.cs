using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Seldazo.App.Infrastructure;
using Seldazo.Core.Security;
using Seldazo.Core.Services;

namespace Seldazo.App.ViewModels;

/// <summary>التقارير — اختيار تقرير وفترة، ثم عرضه وتصديره Excel أو طباعته.</summary>
public partial class ReportsViewModel : ObservableObject
{
    /// <summary>Only the reports the current user's role may open (sales or financial).</summary>
    public IReadOnlyList<ReportDefinition> Reports { get; } =
        ReportService.Definitions.Where(d => Session.Can(d.Permission)).ToList();

    [ObservableProperty] private ReportDefinition? _selectedReport;
    [ObservableProperty] private DateTime _from = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime _to = DateTime.Today;

    /// <summary>Export and print act on what is shown, so both wait for a result.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ExportCommand), nameof(PrintCommand))]
    private ReportResult? _result;

    /// <summary>
    /// Picking a report runs it at once for the current period; the old result is cleared first
    /// so a failed run never leaves another report's table on screen.
    /// </summary>
    partial void OnSelectedReportChanged(ReportDefinition? value)
    {
        Result = null;
        if (value != null) Run();
    }

    /// <summary>Runs the selected report again, e.g. after the period was changed.</summary>
    [RelayCommand]
    private void Run()
    {
        if (SelectedReport == null) return;
        var kind = SelectedReport.Kind;
        ReportResult? result = null;
        // Guard.Run returns false when the report fails; the screen then stays empty.
        if (Guard.Run(() => result = ReportService.Run(kind, From, To))) Result = result;
    }

    private bool HasResult => Result != null;

    [RelayCommand(CanExecute = nameof(HasResult))]
    private void Export()
    {
        if (Result is { } shown) Guard.Run(() => ExcelExporter.Export(shown));
    }

    [RelayCommand(CanExecute = nameof(HasResult))]
    private void Print()
    {
        if (Result is { } shown) Guard.Run(() => PrintService.PrintReport(shown));
    }
}
