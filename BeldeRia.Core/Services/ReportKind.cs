/*
 * Names thirteen report kinds, implicitly numbered from 0 in declaration order.
 */
namespace BeldeRia.Core.Services;

public enum ReportKind
{
    /// <summary>
    /// Inserting or reordering members shifts the numeric value of every later member.
    /// </summary>
    DailySales,
    InvoicesDetail,
    SalesByKarat,
    SalesByCategory,
    SalesBySeller,
    GoldPurchases,
    ExpensesByCategory,
    ExpensesDetail,
    ProfitAndLoss,
    GoldBalance,
    InventoryValuation,
    CashClosing,
    CustomerBalances,
}
