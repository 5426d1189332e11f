/*
 * Holds a flat bag of mutable counts and decimal amounts with no logic of its own; whoever fills
 * it sets each value separately.
 */
namespace Seldazo.Core.Services;

public sealed class ShiftTotals
{
    public decimal Opening { get; set; }
    public int SalesCount { get; set; }
    public decimal SalesTotal { get; set; }
    public int ReturnsCount { get; set; }
    public decimal ReturnsTotal { get; set; }
    public decimal ReturnsCash { get; set; }
    public decimal Discounts { get; set; }
    public int Voided { get; set; }

    public decimal PayCash { get; set; }
    public decimal PayCard { get; set; }
    public decimal PayTransfer { get; set; }
    public decimal PayInstallment { get; set; }
    public decimal PayCredit { get; set; }

    /// <summary>
    /// DrawerNet is not computed from the other Drawer amounts here, so the code that sets them
    /// must keep them consistent.
    /// </summary>
    public decimal DrawerSales { get; set; }
    public decimal DrawerReturns { get; set; }
    public decimal DrawerPayments { get; set; }
    public decimal DrawerExpenses { get; set; }
    public decimal DrawerDeposits { get; set; }
    public decimal DrawerWithdrawals { get; set; }
    public decimal DrawerVoids { get; set; }
    public decimal DrawerOther { get; set; }
    public decimal DrawerNet { get; set; }

    /// <summary>
    /// Expected is likewise stored as given, with no link here to Opening or DrawerNet.
    /// </summary>
    public decimal Expected { get; set; }
    public int InvoiceCount { get; set; }
}
