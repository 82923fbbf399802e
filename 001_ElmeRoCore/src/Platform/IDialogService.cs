namespace ElmeRo.Core.Platform;

using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// The generic dialog surface. Platform-specific so the shell stays unaware of UI types.
/// </summary>
public interface IDialogService
{
    /// <summary>Shows a Yes/No dialog and resolves to the answer.</summary>
    Task<bool> ConfirmAsync(string title, string message, string confirmText, string cancelText, bool danger = false);

    /// <summary>Shows a single-choice dialog and resolves to the selected <see cref="PickOption.Id"/>, or null when dismissed.</summary>
    Task<int?> PickAsync(string title, string message, string fieldLabel, IReadOnlyList<PickOption> options, string confirmText, string cancelText);
}
