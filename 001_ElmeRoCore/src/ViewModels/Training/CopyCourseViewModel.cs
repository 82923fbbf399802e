/*
 * Validates a new title and, unless a V2 template copy is chosen, a selected player, then asks the
 * course service to copy the source course. A successful or partial copy is reported through
 * Copied, and any other failure becomes a localized Error message. While the call runs, IsCopying
 * disables the submit command. Cancel only raises Cancelled.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Training;

namespace ElmeRo.Core.ViewModels.Training;

/// <summary>
/// Copy dialog: new title + (V2) template toggle or (V1) another player.
/// </summary>
public sealed partial class CopyCourseViewModel : ViewModelBase
{
    private readonly CourseService _service;

    public CopyCourseViewModel(CourseService service, ILocalizer loc, Course source) : base(loc)
    {
        _service = service;
        Source = source;
        _title = TrainingText.CopyTitle(source.Title, loc["Tr_copy_suffix"]);
        Player = new PlayerPickerViewModel(service, false, 1, null);
        // The player search is started without being awaited, so the constructor returns at once.
        Player.SearchAsync();
    }

    public Course Source { get; }
    public bool IsV2 => _service.IsV2;
    public PlayerPickerViewModel Player { get; }

    [ObservableProperty] private string _title = null!;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowPlayer))]
    private bool _asTemplate;
    [ObservableProperty] private string? _titleError;
    [ObservableProperty] private string? _playerError;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SubmitCommand))]
    private bool _isCopying;

    public bool HasError => !string.IsNullOrEmpty(Error);
    /// <summary>
    /// On V1 the picker is always shown; on V2 it is hidden only while AsTemplate is set.
    /// </summary>
    public bool ShowPlayer => !IsV2 || !AsTemplate;

    public Action<CopyResult>? Copied { get; set; }
    public Action? Cancelled { get; set; }

    private bool CanSubmit() => !IsCopying;

    [RelayCommand(CanExecute = nameof(CanSubmit))]
    public async Task SubmitAsync()
    {
        string title = Title.Trim();
        // The title is trimmed first, so a title of only spaces counts as empty, and a
        // 256-character trimmed title gets the too-long error.
        TitleError = title.Length == 0 ? Loc["Tr_errors_titleRequired"]
                   : title.Length > 255 ? Loc.Format("Tr_errors_tooLong", 255)
                   : null;
        bool template = IsV2 && AsTemplate;
        PlayerError = !template && Player.Selected is null ? Loc["Tr_errors_playerRequired"] : null;
        // Both errors are set before returning, so the dialog shows both at once.
        if (TitleError != null || PlayerError != null) return;

        IsCopying = true;
        Error = null;
        try
        {
            var result = await _service.CopyAsync(Source.Id, title, template,
                template ? (int?)null : Player.Selected?.Id);
            Copied?.Invoke(result);
        }
        catch (PartialCopyException pce)
        {
            // A partial copy is still reported as copied, built from the exception's course id.
            Copied?.Invoke(new CopyResult(pce.CourseId, 0, true));
        }
        catch (Exception ex)
        {
            Error = Loc["Tr_errors_copyFailed"] + " — " + TrainingErrors.Describe(ex, Loc);
        }
        finally
        {
            // This runs after both success and failure, so the submit command is always
            // re-enabled.
            IsCopying = false;
        }
    }

    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke();
}
