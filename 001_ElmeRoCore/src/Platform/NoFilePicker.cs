namespace ElmeRo.Core.Platform;

using ElmeRo.Core.Models;

/// <summary>Выбор файла без платформенного диалога: всегда пустой выбор
/// (бесшумный отказ).</summary>
public sealed class NoFilePicker : IFilePicker
{
   /// <summary>
   /// Callers must treat null as a silent cancel; no dialog is shown.
   /// </summary>
   public ImageFile? PickImage(string title) => null;
}
