using System.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;

namespace Seldazo.Core.Services;

/// <summary>
/// Metadata describing a report available in the system, together with the
/// permission it requires.
/// </summary>
public sealed record ReportDefinition(ReportKind Kind, string Title, string Permission, string Description);

/// <summary>A labelled summary value, optionally highlighted.</summary>
public sealed record SummaryItem(string Label, string Value, bool Highlight = false);

/// <summary>
/// Tabular output of a report: a free-form DataTable plus summary items, its title
/// and the period it covers.
/// </summary>
public sealed class ReportResult
{
    public string Title { get; init; } = "";
    public string Period { get; init; } = "";
    /// <summary>
    /// Defaults to an empty table rather than null, so callers can read Rows and Columns without a
    /// null check.
    /// </summary>
    public DataTable Table { get; init; } = new();
    /// <summary>
    /// Starts empty; a report with no summary figures leaves this list empty rather than null.
    /// </summary>
    public List<SummaryItem> Summary { get; init; } = new();
}
