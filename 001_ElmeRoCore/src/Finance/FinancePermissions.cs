using ElmeRo.Core.Auth;

namespace ElmeRo.Core.Finance;

/// <summary>
/// Dev and admin may do every finance action; a captain may only list and create
/// debts and repayments; any other role may do none.
/// </summary>
public static class FinancePermissions
{
    /// <summary>
    /// Listing and creating only: a captain cannot edit or delete.
    /// </summary>
    private static readonly FinanceAction[] Captain =
    [
        FinanceAction.DebtsList, FinanceAction.DebtsCreate,
        FinanceAction.HandPaysList, FinanceAction.HandPaysCreate,
    ];

    /// <summary>
    /// A null role falls into the default branch and is denied.
    /// </summary>
    public static bool Can(Role? role, FinanceAction action) => role switch
    {
        Role.Dev or Role.Admin => true,
        Role.Captain => Captain.Contains(action),
        _ => false,
    };
}
