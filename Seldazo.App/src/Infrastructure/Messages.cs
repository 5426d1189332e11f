using Seldazo.Core.Entities;

namespace Seldazo.App.Infrastructure;

/// <summary>الأصناف اتغيرت (إضافة/تعديل/سعر/رصيد) — الشاشات المفتوحة تعيد التحميل.</summary>
public sealed record ProductsChangedMessage;

/// <summary>الوحدات أو المزايا اتغيرت من الإعدادات — القائمة الجانبية تتبني من جديد.</summary>
public sealed record ModulesChangedMessage;

/// <summary>افتح شاشة البيع على طلب مفتوح أو ترابيزة أو طلب جديد بنوعه.</summary>
public sealed record OpenOrderMessage(int? OrderId, int? TableId, OrderType Type);

/// <summary>ابدأ مرتجع على فاتورة برقمها — بيع أو شراء.</summary>
public sealed record StartReturnMessage(string Number, bool Purchase);

/// <summary>اعرض فواتير وردية معينة في شاشة الفواتير.</summary>
public sealed record ShowShiftInvoicesMessage(int ShiftId);
