namespace ElmeRo.Core.Platform;

/// <summary>
/// Whether the OS has asked apps to reduce UI motion. An accessibility preference, not a
/// performance switch.
/// </summary>
public interface IMotionPreference
{
    /// <summary>True when the OS asks for no non-essential motion.</summary>
    bool ReduceMotion { get; }
}
