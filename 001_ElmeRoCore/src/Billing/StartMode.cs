using ElmeRo.Core.Models;

namespace ElmeRo.Core.Billing;

/// <summary>The subscription form's start-date picker.</summary>
public enum StartMode
{
    /// <summary>Begins today.</summary>
    Today,
    /// <summary>Begins on a picked date.</summary>
    Date,
    /// <summary>Renews a membership that lapsed.</summary>
    Last,
}
