/*
 * Maps a payroll workspace key to ten column headings, and each public accessor reads one fixed
 * position from that key's ten-element array. A key with no entry, including one differing only in
 * case, gets the overview headings instead.
 */
namespace Jalsavo.App.ViewModels;

/// <summary>
/// Column headings for the payroll list, per workspace key. The columns show a row's Reference,
/// Name, Status, SentState, PaymentState, Amount, LocalOperationalStatus, DueState, AmountDue and
/// CapabilityState in that order; each section's row builder puts different values there, so the
/// headings follow it. Keys not listed get the overview headings.
/// </summary>
internal static class PayrollListColumnLabelProvider
{
    /// <summary>
    /// The position of each heading matches the accessors, 0 through 9. Every array here has ten
    /// entries, so each accessor's index is in range for any key.
    /// </summary>
    private static readonly string[] OverviewLabels = ["Ref", "Work item", "Status", "When", "People / detail", "Amount", "Next step", "Open", "Privacy", "Mode"];

    /// <summary>
    /// Keys are matched ordinally and must include the spaces and "&amp;" exactly. For example,
    /// "payroll:employees" falls back to the overview headings.
    /// </summary>
    private static readonly Dictionary<string, string[]> Labels = new(StringComparer.Ordinal)
    {
        ["Payroll:Employees"] = ["Employee", "Name", "Status", "Start date", "Email", "Pay", "Pay template", "Bank/payment", "Last payslip", "Mode"],
        ["Payroll:Bank Accounts"] = ["Employee", "Account name", "Split", "BSB", "Account number", "Amount", "Review state", "Evidence", "Privacy", "Mode"],
        ["Payroll:Salary & Wages"] = ["Employee", "Type", "Status", "Effective date", "Pay basis", "Rate", "Frequency", "Evidence", "Privacy", "Mode"],
        ["Payroll:Leave Applications"] = ["Employee", "Leave type", "Status", "Period", "Pay-out type", "Units", "Pay run", "Evidence", "Privacy", "Mode"],
        ["Payroll:Pay Runs"] = ["Pay run", "Calendar", "Status", "Period", "Payment date", "Net", "Tax", "Super", "Net pay", "Payslips"],
        ["Payroll:Payslips"] = ["Payslip", "Pay run", "Status", "Payment date", "Tax", "Net", "Super", "Net pay", "Evidence", "Mode"],
        ["Payroll:Pay Templates"] = ["Employee", "Template", "Status", "Captured", "Earnings", "Amount", "Super", "Deductions", "Evidence", "Mode"],
        ["Payroll:Pay Items"] = ["Pay item", "Name", "Type", "Category", "Rate type", "Amount", "Evidence", "Open", "Privacy", "Mode"],
        ["Payroll:Next Pay Day"] = ["Calendar", "Next pay date", "Status", "Payment date", "Employees", "Amount", "Projection", "Pay run", "Privacy", "Mode"],
        ["Payroll:Timesheets"] = ["Employee", "Type", "Status", "Period", "Hours", "Hours", "Evidence", "Pay run", "Privacy", "Mode"],
        ["Payroll:Calendars"] = ["Calendar", "Frequency", "Status", "Next pay date", "Employees", "Amount", "State", "Evidence", "Privacy", "Mode"],
        ["Payroll:Super Funds"] = ["Fund", "Name", "Status", "ABN / USI", "Employee usage", "Amount", "Evidence", "Open", "Privacy", "Mode"],
        ["Payroll:Payroll Settings"] = ["Setting", "Name", "Status", "Captured", "Value", "Amount", "Evidence", "Open", "Privacy", "Mode"],
        ["Payroll:Payroll Reports"] = ["Report", "Name", "State", "Applies", "Kind", "Source rows", "Projection", "Harness", "Privacy", "Capability"]
    };

    /// <summary>
    /// Each accessor passes its fixed column index; Reference is position 0 and Mode is position 9.
    /// </summary>
    public static string Reference(string workspaceKey) => Label(workspaceKey, 0);

    public static string Primary(string workspaceKey) => Label(workspaceKey, 1);

    public static string Status(string workspaceKey) => Label(workspaceKey, 2);

    public static string When(string workspaceKey) => Label(workspaceKey, 3);

    public static string Detail(string workspaceKey) => Label(workspaceKey, 4);

    public static string Amount(string workspaceKey) => Label(workspaceKey, 5);

    public static string Next(string workspaceKey) => Label(workspaceKey, 6);

    public static string Open(string workspaceKey) => Label(workspaceKey, 7);

    public static string Privacy(string workspaceKey) => Label(workspaceKey, 8);

    public static string Mode(string workspaceKey) => Label(workspaceKey, 9);

    /// <summary>
    /// The lookup falls back to the overview array before indexing, so an unknown key never throws.
    /// </summary>
    private static string Label(string workspaceKey, int column) =>
        (Labels.TryGetValue(workspaceKey, out var labels) ? labels : OverviewLabels)[column];
}
