namespace Jalsavo.Application.Composition;

/// <summary>
/// Stable product-owned route and capability keys.
/// </summary>
public enum JalsavoModule
{
    /// <summary>
    /// These are stable keys, so existing members must not be renamed or reordered.
    /// </summary>
    Dashboard,
    Sales,
    Purchases,
    Banking,
    Contacts,
    Items,
    Projects,
    FixedAssets,
    Payroll,
    Ledger,
    Evidence,
    Reports,
    Sync,
    Settings,
    Employees,
    Timesheets,
    Inventory = Items
}
