namespace ElmeRo.Core.Platform;

/// <summary>Модаль с заранее данным ответом и протоколом — в тестах:
/// <see cref="Asked"/> — показанные вопросы в порядке показа.</summary>
public sealed class AutoPrompts(bool answer = true) : IUserPrompts
{
   public List<string> Asked { get; } = [];

   public Task<bool> ConfirmAsync(
      string title,
      string message,
      string confirmText,
      string cancelText)
   {
      // Each question is recorded before the fixed answer is returned.
      Asked.Add(message);
      return Task.FromResult(answer);
   }
}
