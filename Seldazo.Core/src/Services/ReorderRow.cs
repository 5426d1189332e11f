using Seldazo.Core.Entities;

namespace Seldazo.Core.Services;

/// Reorder row: stock, days it lasts, suggestion.
public sealed record ReorderRow(
    Product Product,
    decimal AvgDaily,       // average daily use
    int?    DaysLeft,       // days left
    decimal Suggest);       // suggested reorder qty
