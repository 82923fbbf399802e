using ElmeRo.Core.Api;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.Finance;

/// <summary>How a debt relates to the cash taken so far.</summary>
public enum DebtStatus
{
    /// <summary>Nothing left to pay.</summary>
    Paid,
    /// <summary>Some payments, not all.</summary>
    Partial,
    /// <summary>Nothing paid yet.</summary>
    Unpaid,
}
