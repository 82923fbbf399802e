using System.Net.Http;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.ViewModels.Members;

// ============================================================
// ViewModelهای تب‌های جزئیات عضو
// بارگذاری تنبل؛ هر تب فقط بار اول که لازم شد داده‌اش رو می‌گیره.
// هر خطا → حالت خطای خودِ تب به زبان ساده، نه مقدار خام.
// ============================================================

public sealed record InvoiceRowViewModel(
    string Number, string Date, string Total, string Remaining, Badge Status);

public sealed record WeightRowViewModel(string Date, string Weight);

public sealed record DebtRowViewModel(
    string Date, string Details, string Original, string Remaining);

public sealed partial class DetailTabViewModel : ObservableObject
{
    private readonly Func<CancellationToken, Task> _load;
    private bool _loaded;

    public DetailTabViewModel(string key,
        Func<CancellationToken, Task> load)
    {
        Key = key;
        _load = load;
    }

    public string Key { get; }

    [ObservableProperty] private string _label = "";
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;
    [ObservableProperty] private bool _isEmpty;

    public bool HasError => Error != null;

    /// <summary>خطا → متن ساده برای نمایش.</summary>
    internal Func<Exception, string>? Describe { get; set; }
    /// <summary>بعد از بارگذاری بررسی می‌شه؛ true یعنی تب خالیه.</summary>
    internal Func<bool>? Empty { get; set; }

    public bool IsLoaded => _loaded;

    public async Task EnsureLoadedAsync(CancellationToken ct)
    {
        // A tab that has loaded once is never fetched again here, and a call while a load is
        // running is dropped rather than queued; only ReloadAsync forces a new fetch.
        if (_loaded || IsLoading) return;
        await ReloadAsync(ct);
    }

    public async Task ReloadAsync(CancellationToken ct)
    {
        IsLoading = true;
        Error = null;
        try
        {
            await _load(ct);
            // Set only after the load delegate finishes, so a failed or cancelled load leaves the
            // tab unloaded and the next EnsureLoadedAsync tries again.
            _loaded = true;
            // Without an Empty check the tab never reports itself empty.
            IsEmpty = Empty?.Invoke() ?? false;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Without Describe, the raw exception message is shown.
            Error = Describe?.Invoke(ex) ?? ex.Message;
        }
        finally { IsLoading = false; }
    }
}
