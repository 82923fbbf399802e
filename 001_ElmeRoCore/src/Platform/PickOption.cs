namespace ElmeRo.Core.Platform;

/// <summary>Вариант выбора в диалоге: идентификатор и подпись.</summary>
public sealed record PickOption(int Id, string Label);
