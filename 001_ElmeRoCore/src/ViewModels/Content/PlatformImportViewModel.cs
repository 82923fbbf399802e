/*
 * Loads platform exercises that match the search text into Rows, lets the user pick several, then
 * sends all picked ids in one import call and raises Imported on success. Each row's
 * PropertyChanged is watched, so any pick change refreshes the count, the caption and whether the
 * import command can run. Errors are kept as a factory, not as text, so they can be rebuilt when
 * the language changes.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Content;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels.Content;

/// <summary>The platform exercise catalogue in search mode with multi-pick, then a bulk copy of the picked rows into the member's library. <see cref="PlatformExerciseViewModel"/> models a platform row.</summary>
public sealed partial class PlatformImportViewModel : ViewModelBase
{
    private readonly ContentServices _svc;
    /// <summary>
    /// Rebuilds ErrorText on a language change; null means there is no error.
    /// </summary>
    private Func<string>? _errorFactory;

    public ObservableCollection<PlatformExerciseViewModel> Rows { get; } = [];

    [ObservableProperty] private string _search = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _isLoading;
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(ImportCommand))] private bool _isImporting;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasError))] private string? _errorText;

    public PlatformImportViewModel(ContentServices svc, ILocalizer loc) : base(loc) => _svc = svc;

    public event EventHandler? Imported;
    public event EventHandler? Cancelled;

    public bool HasError => !string.IsNullOrEmpty(ErrorText);
    public bool IsEmpty => !IsLoading && Rows.Count == 0 && !HasError;
    public int PickedCount => Rows.Count(r => r.IsPicked);

    /// <summary>The import button's caption, with the picked count (driven by <c>PickedChanged</c>).</summary>
    public string ImportText => Loc.Format("Tr_library_importCount", PickedCount);

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsLoading = true;
        SetError(null);
        try
        {
            var page = await _svc.Library.GetPlatformExercisesAsync(Search);
            // Handlers are taken off the old rows before clearing, so rows that are dropped no
            // longer call PickedChanged.
            foreach (var r in Rows) r.PropertyChanged -= OnRowChanged;
            Rows.Clear();
            foreach (var m in page)
            {
                var row = new PlatformExerciseViewModel(m);
                row.PropertyChanged += OnRowChanged;
                Rows.Add(row);
            }
        }
        catch (Exception ex)
        {
            Rows.Clear();
            SetError(() => Loc.Format("Content_LoadError", ContentErrors.Describe(ex, Loc)));
        }
        finally
        {
            IsLoading = false;
            // A reload drops all picks, so the count and caption are refreshed even when the load
            // failed and Rows was emptied.
            PickedChanged();
            // IsEmpty also depends on HasError, and a change to the error does not notify IsEmpty
            // on its own.
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    private void OnRowChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PlatformExerciseViewModel.IsPicked)) PickedChanged();
    }

    private void PickedChanged()
    {
        OnPropertyChanged(nameof(PickedCount));
        OnPropertyChanged(nameof(ImportText));
        ImportCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void Toggle(PlatformExerciseViewModel? row)
    {
        if (row is not null) row.IsPicked = !row.IsPicked;
    }

    /// <summary>
    /// For example, with three rows and none picked this is false; picking one makes PickedCount 1,
    /// and PickedChanged asks the command to check this again.
    /// </summary>
    private bool CanImport() => !IsImporting && PickedCount > 0;

    [RelayCommand(CanExecute = nameof(CanImport))]
    private async Task ImportAsync()
    {
        IsImporting = true;
        SetError(null);
        try
        {
            // ToList is called before the request is sent, so the ids are the picks as they stood
            // when import was pressed.
            await _svc.Library.ImportExercisesAsync(Rows.Where(r => r.IsPicked).Select(r => r.Model.Id).ToList());
            Imported?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            SetError(() => ContentErrors.Describe(ex, Loc));
        }
        finally
        {
            // Clearing IsImporting notifies the import command, so the button becomes usable again
            // after a failure.
            IsImporting = false;
        }
    }

    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke(this, EventArgs.Empty);

    private void SetError(Func<string>? f)
    {
        _errorFactory = f;
        ErrorText = f?.Invoke();
    }

    protected override void OnLanguageChanged()
    {
        ErrorText = _errorFactory?.Invoke();
        OnPropertyChanged(nameof(ImportText));
    }
}
