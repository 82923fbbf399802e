namespace ElmeRo.Core.Platform;

using System.Threading.Tasks;

/// <summary>
/// Yes/No before a destructive action. A ViewModel calls this and waits for the answer; the
/// platform shows the control.
/// </summary>
public interface IConfirmService
{
    /// <summary>
    /// Shows a dialog and resolves to the user's answer. <paramref name="destructive"/> renders the
    /// confirm control as destructive.
    /// </summary>
    Task<bool> ConfirmAsync(string title, string message, string confirmText, bool destructive = true);
}
