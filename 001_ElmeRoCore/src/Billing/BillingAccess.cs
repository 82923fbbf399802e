using ElmeRo.Core.Auth;

namespace ElmeRo.Core.Billing;

/// <summary>Adding a plan takes super_admin or admin, every other plan change
/// also allows manager.</summary>
public static class BillingAccess
{
    /// <summary>
    /// Null, meaning no role, fails every check in this class.
    /// </summary>
    private static bool IsAdmin(Role? r) => r is Role.Dev or Role.Admin;

    /// <summary>
    /// Identical to CanIssueInvoices today; both allow manager as well as the admins.
    /// </summary>
    public static bool CanManageSubscriptions(Role? r) => r is Role.Admin or Role.Captain or Role.Dev;

    /// <summary>Used to gate the buttons: adding needs an admin, while every
    /// other change also allows a manager.</summary>
    public static bool CanModifySubscriptions(Role? r, bool adding)
        => adding ? IsAdmin(r) : CanManageSubscriptions(r);

    public static bool CanIssueInvoices(Role? r) => r is Role.Admin or Role.Captain or Role.Dev;

    /// <summary>
    /// Taking payments follows the invoice-issuing roles, so changing one changes both.
    /// </summary>
    public static bool CanTakePayments(Role? r) => CanIssueInvoices(r);

    /// <summary>Reversing money is an admin action.</summary>
    public static bool CanVoid(Role? r) => IsAdmin(r);

    /// <summary>
    /// Export is restricted to admins, like voids.
    /// </summary>
    public static bool CanExportInvoices(Role? r) => IsAdmin(r);

    /// <summary>Only an admin sees the gym's own plan.</summary>
    public static bool CanSeeMyPlan(Role? r) => IsAdmin(r);
}
