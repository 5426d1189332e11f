namespace Seldazo.App.ViewModels;

public sealed record ChartBar(string Label, string ValueText, double BarHeight, bool IsToday);
/// <summary>
/// Qty is held as a string, while Total stays a decimal.
/// </summary>
public sealed record TopRow(int Rank, string Name, string Qty, decimal Total, double Bar);
