namespace ElmeRo.Core.Platform;

/// <summary>Параметрический переход на экран: ключ экрана и необязательный
/// <see cref="Argument"/>.</summary>
public sealed record PageRequest(string Key, object? Argument = null);
