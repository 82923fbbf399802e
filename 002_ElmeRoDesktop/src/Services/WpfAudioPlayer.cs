/*
 * Plays a track preview from an http or https URL with a WPF MediaPlayer, holding at most one
 * player at a time in _player. Play stops any current player first; the end or failure of playback
 * stops the player and raises Stopped.
 */
using System.Windows.Media;
using ElmeRo.Core.Content;
using Serilog;

namespace ElmeRo.Desktop.Services;

public sealed class WpfAudioPlayer : IAudioPlayer
{
    private MediaPlayer? _player;

    public event EventHandler? Stopped;

    public bool Play(string url)
    {
        StopCore();

        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            return false;
        }

        var player = new MediaPlayer();
        player.MediaEnded += (_, _) => Ended(player);
        player.MediaFailed += (_, e) =>
        {
            Log.Warning(e.ErrorException, "Track preview failed");
            Ended(player);
        };

        player.Open(uri);
        player.Play();
        _player = player;
        return true;
    }

    public void Stop() => StopCore();

    private void Ended(MediaPlayer player)
    {
        // Events from a player already replaced or stopped are ignored, so a late MediaEnded from
        // an old track cannot stop the new one or raise Stopped.
        if (!ReferenceEquals(player, _player))
        {
            return;
        }

        StopCore();
        Stopped?.Invoke(this, EventArgs.Empty);
    }

    private void StopCore()
    {
        MediaPlayer? player = _player;
        // Clearing the field before stopping makes any event the old player still raises fail the
        // identity check in Ended.
        _player = null;

        if (player is null)
        {
            return;
        }

        player.Stop();
        player.Close();
    }
}
