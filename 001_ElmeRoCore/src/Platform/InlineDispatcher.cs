namespace ElmeRo.Core.Platform;

/// <summary>Синхронная диспетчеризация: действие выполняется сразу, в тестах —
/// детерминированный порядок.</summary>
public sealed class InlineDispatcher : IUiDispatcher
{
   /// <summary>
   /// The action runs on the caller's thread before Post returns.
   /// </summary>
   public void Post(Action action) => action();
}
