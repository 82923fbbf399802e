namespace ElmeRo.Core.Platform;

using System.Threading.Tasks;

/// <summary>
/// A Yes/No confirmation with both button captions supplied by the caller.
/// </summary>
public interface IUserPrompts
{
    /// <summary>Shows a Yes/No and resolves to the answer.</summary>
    Task<bool> ConfirmAsync(string title, string message, string confirmText, string cancelText);
}
