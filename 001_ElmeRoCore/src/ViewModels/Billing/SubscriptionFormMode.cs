namespace ElmeRo.Core.ViewModels.Billing;

/// <summary>How the create/renew/edit membership form behaves.</summary>
public enum SubscriptionFormMode
{
    /// <summary>Enrol a member onto a program.</summary>
    Create,

    /// <summary>Extend a member's current membership.</summary>
    Renew,

    /// <summary>Edit an existing membership.</summary>
    Edit,
}
