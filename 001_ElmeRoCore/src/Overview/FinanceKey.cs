namespace ElmeRo.Core.Overview;

/// <summary>Which headline finance card a dashboard range applies to.</summary>
public enum FinanceKey
{
    /// <summary>Membership renewals.</summary>
    Subscription,

    /// <summary>Sales invoices.</summary>
    Sales,

    /// <summary>Purchases.</summary>
    Purchase,

    /// <summary>Courses.</summary>
    Course,

    /// <summary>Debts.</summary>
    Debts,
}
