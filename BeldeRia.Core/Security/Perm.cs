namespace BeldeRia.Core.Security;

/// <summary>
/// Permission strings stored comma-separated in Roles.Permissions. The Migrator grants some of them
/// with LIKE, so no string here may be part of another.
/// </summary>
public static class Perm
{
    public const string DashboardView = "dashboard.view";
    public const string DashboardFinancials = "dashboard.financials";
    public const string PosSell = "pos.sell";
    public const string PosBuy = "pos.buy";
    public const string PosPriceOverride = "pos.override";
    public const string InvoicesView = "invoices.view";
    public const string InvoicesVoid = "invoices.void";
    public const string PricesEdit = "prices.edit";
    public const string InventoryView = "inventory.view";
    public const string InventoryManage = "inventory.manage";
    public const string InventoryAdjust = "inventory.adjust";
    public const string InventoryCost = "inventory.cost";
    public const string CustomersManage = "customers.manage";
    public const string ExpensesView = "expenses.view";
    public const string ExpensesManage = "expenses.manage";
    public const string ReportsSales = "reports.sales";
    public const string ReportsFinancial = "reports.financial";
    public const string AccountsView = "accounts.view";
    public const string AccountsManage = "accounts.manage";
    public const string AccountingView = "accounting.view";
    public const string AccountingManage = "accounting.manage";
    public const string SuppliersLedger = "suppliers.ledger";
    public const string DepositsManage = "deposits.manage";
    public const string PawnsManage = "pawns.manage";
    public const string ShiftClose = "shift.close";
    public const string EInvoiceManage = "einvoice.manage";
    public const string UsersManage = "users.manage";
    public const string SettingsManage = "settings.manage";
    public const string BackupManage = "backup.manage";
    public const string AuditView = "audit.view";
}
