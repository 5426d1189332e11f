/*
 * Plain data shapes: product query options, a scan match, a batch display row that forwards its
 * batch's fields, and a counted quantity per product.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Entities;
using Seldazo.Core.Pricing;

namespace Seldazo.Core.Services;

/// <summary>Product list/search filter.</summary>
public sealed class ProductFilter
{
	public string Search { get; set; }
	public int? CategoryId { get; set; }
	public bool LowOnly { get; set; }
	public bool IncludeInactive { get; set; }
	public bool PosOnly { get; set; }
	/// <summary>
	/// Caps the result size at 5000 unless a caller sets another value.
	/// </summary>
	public int Take { get; set; } = 5000;
}

public sealed record ScanResult(Product Product, bool IsPack, decimal? Qty, decimal? Price = null);

public sealed record BatchRow(ProductBatch Batch, string ProductName, string Unit)
{
	public string BatchNo => Batch.BatchNo;
	public DateTime? ExpiryDate => Batch.ExpiryDate;
	public decimal Qty => Batch.Qty;
	public int? DaysLeft => Batch.DaysLeft;
	public bool IsExpired => Batch.IsExpired;
	/// <summary>
	/// Batch stock value is Qty times CostPrice, e.g. 4 × 2.50 gives 10.00, and that product goes
	/// through PricingEngine.Money.
	/// </summary>
	public decimal Value => PricingEngine.Money(Batch.Qty * Batch.CostPrice);
}

public sealed record CountLine(int ProductId, decimal CountedQty);
