namespace Seldazo.Core.Entities;

/// <summary>نوع النشاط — يُخزَّن بالاسم في الإعدادات، والمجهول يُقرأ «محل تجاري».</summary>
public enum BusinessType { Retail, Supermarket, Pharmacy, Restaurant, Services }

/// <summary>نوع حساب دليل الحسابات.</summary>
public enum GlType { Asset, Liability, Equity, Revenue, Expense }

/// <summary>سبب حركة المخزن. Return هو نفسه Void: عكس الحركة عند الإلغاء.</summary>
public enum MovementReason
{
    OpeningBalance, Purchase, Sale, SaleReturn, PurchaseReturn, Adjustment, StockCount, Damaged,
    Void, Consumption, ProduceOut, ProduceIn, LandedCost, Return = Void,
}

/// <summary>نوع الفاتورة — كل أنواع المرتجع تنتهي بـ Return.</summary>
public enum InvoiceType { Sale, SaleReturn, Purchase, PurchaseReturn }

public enum InvoiceStatus { Active, Voided }

/// <summary>نوع سطر الفاتورة؛ الصنف صفر. Service هو نفسه رسم الخدمة.</summary>
public enum LineKind { Product = 0, ServiceCharge = 1, Delivery = 2, Custom = 3, Service = ServiceCharge }

public enum OrderType { Walkin, DineIn, Takeaway, Delivery }

/// <summary>نوع حساب الأموال (خزنة، بنك، محفظة، شركة تقسيط).</summary>
public enum AccountType { Cash, Bank, Wallet, Installment }

public enum PaymentMethod { Cash, Card, Transfer, Tamara, Tabby, Opening, Adjust }

public enum OpenOrderStatus { Open, Closed, Cancelled }

/// <summary>حالة أمر الإنتاج (عمود رقمي): صفر = منفّذ، 1 = ملغي.</summary>
public static class ProductionStatus
{
    public const int Void = 1;
}

/// <summary>حالة الوردية (عمود رقمي): صفر = مفتوحة، 1 = مقفولة.</summary>
public static class ShiftStatus
{
    public const int Open = 0, Closed = 1;
}
