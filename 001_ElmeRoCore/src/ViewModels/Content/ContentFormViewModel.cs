using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ElmeRo.Core.ViewModels.Content;

/// <summary>Base for Create/Edit sheets: a save busy-state flag, a cancel relay, the Saved/Cancelled events and the shared save-error handling.</summary>
public abstract partial class ContentFormViewModel : ViewModelBase
{
    /// <summary>Produces the current form-level message in the active language; re-run on language changes.</summary>
    private Func<string>? _formErrorFactory;

    /// <summary>True while a save request is awaited; gates SaveCommand.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _isSaving;

    /// <summary>Form-level error, already in the active language, or null when there is none.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasFormError))]
    private string? _formErrorText;

    protected ContentFormViewModel(ElmeRo.Core.Localization.ILocalizer loc, bool isEditing) : base(loc)
    {
        IsEditing = isEditing;
        Errors = new FieldErrors(loc);
    }

    /// <summary>Sheet title; each concrete ViewModel supplies its own.</summary>
    public abstract string Title { get; }

    protected abstract bool Validate();

    protected abstract Task SubmitAsync(CancellationToken ct);

    public bool IsEditing { get; }

    /// <summary>Field-level save error state.</summary>
    public FieldErrors Errors { get; }

    /// <summary>True when a form-level error currently exists — the binding predicate for the banner's visibility.</summary>
    public bool HasFormError => !string.IsNullOrEmpty(FormErrorText);

    /// <summary>Raised after a successful save.</summary>
    public event EventHandler? Saved;

    public event EventHandler? Cancelled;

    private bool CanSave() => !IsSaving;

    /// <summary>Validate everything first; submit only when validation passes; Saved on success. Already saving ⇒ no-op. Exceptions are caught and shown as a form-level error.</summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    public async Task SaveAsync()
    {
        // The command's CanExecute already blocks re-entry, but a direct call to SaveAsync
        // bypasses it, so this guard stops overlapping submits.
        if (IsSaving) return;
        IsSaving = true;
        FormErrorText = null;
        // Clear the factory along with the text, or a later language change would bring back the
        // previous attempt's error.
        _formErrorFactory = null;
        // Drop field errors from the previous attempt before Validate reports fresh ones.
        Errors.Clear();
        try
        {
            // When validation fails, nothing is submitted and Saved is not raised.
            if (Validate())
            {
                // The submit gets no cancellation token, so an in-flight save cannot be cancelled
                // from here.
                await SubmitAsync(default);
                Saved?.Invoke(this, EventArgs.Empty);
            }
        }
        catch (ElmeRo.Core.Api.ApiException ex)
        {
            // The lambda keeps the exception, so the message can be rebuilt in the new language by
            // OnLanguageChanged.
            SetFormError(() => ContentErrors.Describe(ex, Loc));
        }
        catch (Exception ex)
        {
            SetFormError(() => ContentErrors.Describe(ex, Loc));
        }
        finally { IsSaving = false; }
    }

    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke(this, EventArgs.Empty);

    /// <summary>Sets a form-level error whose message is re-rendered on language changes.</summary>
    protected void SetFormError(Func<string> f)
    {
        _formErrorFactory = f;
        // A null factory clears the banner instead of throwing.
        FormErrorText = f is not null ? f() : null;
    }

    protected override void OnLanguageChanged()
    {
        OnPropertyChanged(nameof(Title));
        Errors.Refresh();
        // With no factory this sets null, so the banner stays hidden.
        FormErrorText = _formErrorFactory?.Invoke();
    }
}
