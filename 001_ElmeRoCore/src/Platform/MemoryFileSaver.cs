namespace ElmeRo.Core.Platform;

/// <summary>Детерминированное сохранение в тестах: выбранное имя — предложенное,
/// содержимое протоколируется в <see cref="Saved"/>, открытые пути — в <see cref="Opened"/>.
/// <see cref="Cancel"/> = отмена диалога выбора (null).</summary>
public sealed class MemoryFileSaver : IFileSaver
{
   public List<(string Name, byte[] Bytes)> Saved { get; } = [];
   public List<string> Opened { get; } = [];
   public bool Cancel { get; set; }

   public Task<string?> SaveAsync(byte[] content, string suggestedName, string filterLabel, string extension)
   {
      // A cancel returns null and leaves Saved unchanged.
      if (Cancel) return Task.FromResult<string?>(null);
      Saved.Add((suggestedName, content));
      // The returned path is the suggested name, so Open receives that name as the path.
      return Task.FromResult<string?>(suggestedName);
   }

   public void Open(string path) => Opened.Add(path);
}
