using System.Windows;
using System.Windows.Threading;
using ElmeRo.Core.Platform;

namespace ElmeRo.Desktop;

/// <summary>
/// Queues work on the WPF UI thread; it is built on that thread, so it takes the application's
/// dispatcher.
/// </summary>
public sealed class WpfDispatcher : IUiDispatcher
{
    private readonly Dispatcher _dispatcher = Application.Current.Dispatcher;

    public void Post(Action action) => _dispatcher.BeginInvoke(action);
}
