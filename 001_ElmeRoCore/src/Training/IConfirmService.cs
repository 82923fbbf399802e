namespace ElmeRo.Core.Training;

/// <summary>
/// A yes/no confirmation before a destructive action.
/// </summary>
public interface IConfirmService
{
    /// <summary>Blocks until the operator answers.</summary>
    bool Confirm(string title, string message, string confirmText, string cancelText, bool destructive = false);
}
