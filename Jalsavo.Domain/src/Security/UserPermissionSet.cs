/*
 * Maps each user role to a fixed set of eleven yes/no permissions. ForRole starts most roles from
 * one of two baselines, FullAccess or ReadOnlyAccess, and overrides single flags with a
 * with-expression. Bookkeeper is the exception and spells out every flag. OrganisationMembership
 * reads its permissions through ForRole.
 */
namespace Jalsavo.Domain.Security;

/// <summary>
/// Role-derived permission summary.
/// </summary>
public sealed record UserPermissionSet(
    bool CanViewInvoices,
    bool CanCreateInvoiceDraft,
    bool CanEditInvoiceDraft,
    bool CanPostInvoice,
    bool CanVoidInvoice,
    bool CanRecordPayment,
    bool CanManageContacts,
    bool CanRunReports,
    bool CanManageCompanyFile,
    bool CanManageSync,
    bool CanManageUsers)
{
    /// <summary>
    /// Admin's override sets CanManageCompanyFile to true, which FullAccess already grants, so
    /// Admin ends up equal to Owner. Accountant gets everything except company file and user
    /// management. Bookkeeper can draft, edit, manage contacts and run reports, but cannot post,
    /// void or record payments. Auditor and ReadOnly also end up equal. Any unlisted enum value
    /// falls back to read-only.
    /// </summary>
    public static UserPermissionSet ForRole(JalsavoUserRole role) => role switch
    {
        JalsavoUserRole.Owner => FullAccess(),
        JalsavoUserRole.Admin => FullAccess() with { CanManageCompanyFile = true },
        JalsavoUserRole.Accountant => FullAccess() with { CanManageCompanyFile = false, CanManageUsers = false },
        JalsavoUserRole.Bookkeeper => new(
            CanViewInvoices: true,
            CanCreateInvoiceDraft: true,
            CanEditInvoiceDraft: true,
            CanPostInvoice: false,
            CanVoidInvoice: false,
            CanRecordPayment: false,
            CanManageContacts: true,
            CanRunReports: true,
            CanManageCompanyFile: false,
            CanManageSync: false,
            CanManageUsers: false),
        JalsavoUserRole.Auditor => ReadOnlyAccess() with { CanRunReports = true },
        JalsavoUserRole.ReadOnly => ReadOnlyAccess(),
        _ => ReadOnlyAccess(),
    };

    /// <summary>
    /// Sets every flag to true and is the baseline for Owner, Admin and Accountant.
    /// </summary>
    public static UserPermissionSet FullAccess() => new(
        CanViewInvoices: true,
        CanCreateInvoiceDraft: true,
        CanEditInvoiceDraft: true,
        CanPostInvoice: true,
        CanVoidInvoice: true,
        CanRecordPayment: true,
        CanManageContacts: true,
        CanRunReports: true,
        CanManageCompanyFile: true,
        CanManageSync: true,
        CanManageUsers: true);

    /// <summary>
    /// Allows only viewing invoices and running reports, and is the baseline for Auditor, ReadOnly
    /// and any unlisted role.
    /// </summary>
    public static UserPermissionSet ReadOnlyAccess() => new(
        CanViewInvoices: true,
        CanCreateInvoiceDraft: false,
        CanEditInvoiceDraft: false,
        CanPostInvoice: false,
        CanVoidInvoice: false,
        CanRecordPayment: false,
        CanManageContacts: false,
        CanRunReports: true,
        CanManageCompanyFile: false,
        CanManageSync: false,
        CanManageUsers: false);
}
