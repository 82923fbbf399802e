namespace ElmeRo.Core.Training;

/// <summary>
/// <see cref="IConfirmService"/> that answers the same every time and records
/// the messages it was asked, so a test can check both the outcome and that the
/// confirmation was (or was not) raised.
/// </summary>
public sealed class FixedConfirmService : IConfirmService
{
    public FixedConfirmService(bool answer = true) => Answer = answer;

    public bool Answer { get; set; }
    public List<string> Asked { get; } = new();

    /// <summary>
    /// Every message is recorded before the answer is returned, so Asked stays empty when no
    /// confirmation was raised; title, button texts and danger are not recorded.
    /// </summary>
    public bool Confirm(string title, string message, string confirmText, string cancelText, bool danger = false)
    {
        Asked.Add(message);
        return Answer;
    }
}
