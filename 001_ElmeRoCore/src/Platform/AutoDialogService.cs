namespace ElmeRo.Core.Platform;

/// <summary>Диалог с заранее данным ответом и протоколом — в тестах:
/// <see cref="Asked"/> — показанные сообщения в порядке показа.</summary>
public sealed class AutoDialogService(bool answer = true) : IDialogService
{
   public List<string> Asked { get; } = [];

   /// <summary>
   /// The danger flag is ignored. Every call records its message and returns the same fixed answer.
   /// </summary>
   public Task<bool> ConfirmAsync(
      string title,
      string message,
      string confirmText,
      string cancelText,
      bool danger = false)
   {
      Asked.Add(message);
      return Task.FromResult(answer);
   }

   // Первый вариант — "по умолчанию выбранный": отмену в тестах
   // включает явный answer:false.
   public Task<int?> PickAsync(
      string title,
      string message,
      string fieldLabel,
      IReadOnlyList<PickOption> options,
      string confirmText,
      string cancelText)
   {
      Asked.Add(message);
      // With no options this returns null even when the answer is true, just as a cancel would.
      return Task.FromResult<int?>(answer && options.Count > 0 ? options[0].Id : null);
   }
}
