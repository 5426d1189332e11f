using Seldazo.Core.Entities;

namespace Seldazo.App.ViewModels;

/// <summary>رصيد نقاط عميل واحد وقيمته بالفلوس بسعر النقطة الحالي.</summary>
public sealed record PointsRow(Customer Customer, decimal Points, decimal Value);
