namespace ElmeRo.Core.Content;

/// <summary>The host's audio player, for previewing promo music.</summary>
public interface IAudioPlayer
{
    /// <summary>Start playing <paramref name="url"/>; false when playback could not start.</summary>
    bool Play(string url);

    /// <summary>Stop the current playback.</summary>
    void Stop();

    /// <summary>Playback stopped.</summary>
    event EventHandler Stopped;
}
