using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Training;

namespace ElmeRo.Core.ViewModels.Training;

/// <summary>
/// Assign dialog: picks several players (up to the flavor's <see cref="CourseService.AssignMax"/>)
/// and gives each of them the course; (V2) with a period and a notification. The panel stays
/// open on the result: the count created and the players skipped with their reason.
/// </summary>
public sealed partial class AssignCourseViewModel : ViewModelBase
{
    private readonly CourseService _service;

    public AssignCourseViewModel(CourseService service, ILocalizer loc, Course course) : base(loc)
    {
        _service = service;
        Course = course;
        Players = new PlayerPickerViewModel(service, true, service.AssignMax);
        Players.PickedChanged += OnPickedChanged;
        // Fire-and-forget: the first search runs in the background.
        _ = Players.SearchAsync();
    }

    public Course Course { get; }
    public bool IsV2 => _service.IsV2;
    public PlayerPickerViewModel Players { get; }

    /// <summary>The players skipped by the last assign, with their reason.</summary>
    public ObservableCollection<SkippedRow> Skipped { get; } = new();

    /// <summary>V2 only: tell the players about their new course.</summary>
    [ObservableProperty] private bool _notify = true;
    [ObservableProperty] private DateTime? _startsOn;
    [ObservableProperty] private DateTime? _endsOn;

    [ObservableProperty] private string? _playersError;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasResult))] private string? _resultText;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))] private string? _error;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SubmitCommand))] private bool _isAssigning;

    public bool HasError => !string.IsNullOrEmpty(Error);
    public bool HasResult => !string.IsNullOrEmpty(ResultText);

    /// <summary>Raised after an assign went through, so the host can refresh.</summary>
    public Action? Finished { get; set; }

    /// <summary>Raised when the panel is closed.</summary>
    public Action? Closed { get; set; }

    private void OnPickedChanged(object? sender, EventArgs e)
    {
        if (Players.Picked.Count > 0) PlayersError = null;
    }

    private bool CanSubmit() => !IsAssigning;

    [RelayCommand(CanExecute = nameof(CanSubmit))]
    public async Task SubmitAsync()
    {
        PlayersError = Players.Picked.Count == 0 ? Loc["Tr_errors_playerRequired"] : null;
        if (PlayersError is not null) return;

        IsAssigning = true;
        Error = null;
        ResultText = null;
        Skipped.Clear();
        try
        {
            // The period and the notification only reach the server on V2; legacy ignores them.
            var result = await _service.AssignAsync(Course.Id, Players.Picked.Select(p => p.Id).ToList(),
                IsV2 && Notify, IsV2 ? TrainingErrors.FormatDate(StartsOn) : null, IsV2 ? TrainingErrors.FormatDate(EndsOn) : null);
            ResultText = Loc.Format("Tr_assign_done", result.Created.Count);
            foreach (var s in result.Skipped)
            {
                var name = Players.Picked.FirstOrDefault(p => p.Id == s.PlayerId)?.Label
                    ?? "#" + s.PlayerId.ToString(CultureInfo.InvariantCulture);
                Skipped.Add(new SkippedRow(name, Reason(s.Reason)));
            }
            Finished?.Invoke();
        }
        catch (Exception ex)
        {
            Error = TrainingErrors.Describe(ex, Loc);
        }
        finally
        {
            IsAssigning = false;
        }
    }

    /// <summary>The reason's text; a reason this client does not know is shown as sent.</summary>
    private string Reason(string? reason) => reason switch
    {
        "has_course" => Loc["Tr_assign_reasons_hasCourse"],
        "duplicate" => Loc["Tr_assign_reasons_duplicate"],
        "same_player" => Loc["Tr_assign_reasons_samePlayer"],
        "partial" => Loc["Tr_assign_reasons_partial"],
        "failed" => Loc["Tr_assign_reasons_failed"],
        _ => reason ?? "—",
    };

    [RelayCommand]
    private void Close() => Closed?.Invoke();

    public override void Dispose()
    {
        Players.PickedChanged -= OnPickedChanged;
        base.Dispose();
    }
}
