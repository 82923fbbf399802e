namespace ElmeRo.Core.Navigation;

/// <summary>
/// Asks before a page is left with unsaved input. Return <c>true</c> to let the navigation proceed.
/// </summary>
public interface ILeaveGuard
{
    /// <summary>Confirms the pending edit is safe to abandon.</summary>
    bool ConfirmLeave();
}
