using Seldazo.Core.Entities;

namespace Seldazo.Core.Services;

/// Строка Склада к заказу: остаток, сколько хватит, рекомендация.
public sealed record ReorderRow(
    Product Product,
    decimal AvgDaily,       // среднедневной расход
    int?    DaysLeft,       // дней хватит
    decimal Suggest);       // рекомендуемый дозаказ
