namespace ElmeRo.Core.Models;

/// <summary>Which side of a ledger a record belongs to, for the shared debts screen.</summary>
public enum LedgerKind
{
    /// <summary>Sales side — incoming.</summary>
    Sales,

    /// <summary>Purchases side — outgoing.</summary>
    Purchases,
}
