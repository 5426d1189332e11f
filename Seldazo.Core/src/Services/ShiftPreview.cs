/*
 * Holds shift preview data: a time range, label-value summary pairs, and account rows comparing
 * expected with counted amounts.
 */
namespace Seldazo.Core.Services;

// ── DTOs for the shift preview ──

public sealed record CountRow(int Id, string Name, decimal Expected, decimal? Counted)
{
    /// <summary>
    /// Stays null until a count exists; otherwise counted minus expected, so 95 counted against 100
    /// expected gives -5.
    /// </summary>
    public decimal? Diff => Counted is null ? null : Counted.Value - Expected;
}

public sealed class ShiftPreview
{
    public DateTime From { get; init; }
    public DateTime To { get; init; }
    public List<(string Label, string Value)> Summary { get; init; } = new();
    public List<CountRow> Accounts { get; init; } = new();
}
