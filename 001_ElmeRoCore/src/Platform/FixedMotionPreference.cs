namespace ElmeRo.Core.Platform;

/// <summary>Детерминированная настройка анимаций: тесты и
/// там, где настройка ОС не проверяется явно.</summary>
public sealed class FixedMotionPreference(bool reduceMotion) : IMotionPreference
{
   /// <summary>
   /// The value is fixed at construction and never follows the OS setting.
   /// </summary>
   public bool ReduceMotion { get; } = reduceMotion;
}
