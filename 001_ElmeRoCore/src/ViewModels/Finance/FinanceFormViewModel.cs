using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Finance;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels.Finance;

public abstract partial class FinanceFormViewModel : ObservableObject
{
    private readonly Func<string, Task> _onSaved;
    private readonly Action _onCancel;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _isSaving;

    /// <summary>
    /// Avisos que no van campo a campo (saldos, garantía): el campo causante queda
    /// resaltado del mismo modo, pero el aviso lo apunta arriba en vez de
    /// inventarse un campo que no se rellenó.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFormError))]
    private string? _formError;

    protected FinanceFormViewModel(
        ILocalizer loc, Func<string, Task> onSaved, Action onCancel)
    {
        Loc = loc;
        _onSaved = onSaved;
        _onCancel = onCancel;
    }

    public ILocalizer Loc { get; }

    public bool HasFormError => !string.IsNullOrEmpty(FormError);

    public abstract string Title { get; }

    public abstract bool Validate();

    /// <summary>Envía el formulario y devuelve la clave del aviso de hecho.</summary>
    protected abstract Task<string> SubmitAsync();

    /// <summary>
    /// Reparte por campos los errores que marcó el servidor; falso si no había ninguno.
    /// </summary>
    protected abstract bool ApplyServerErrors(Exception ex);

    private bool CanSave() => !IsSaving;

    /// <summary>
    /// Valida, guarda y entrega la clave del aviso a quien abrió el formulario. Si
    /// falla, mira primero si el servidor marcó campos.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    public async Task SaveAsync()
    {
        // The previous top-of-form message is cleared on every attempt, including one that then
        // fails validation.
        FormError = null;

        // Validation failure returns before IsSaving is set, so the Save button never flickers and
        // nothing is sent.
        if (!Validate())
        {
            return;
        }

        // Disables SaveCommand through CanSave while the request is pending. This blocks a double
        // tap from submitting the same record twice.
        IsSaving = true;

        try
        {
            var done = await SubmitAsync();
            // _onSaved runs inside the try. If the caller's close-and-reload fails, that failure
            // is also reported on the form instead of escaping.
            await _onSaved(done);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Si el servidor marcó campos, lo que el usuario ve son campos
            // resaltados; si no, el aviso va arriba.
            if (!ApplyServerErrors(ex))
            {
                // Used only when the server marked no fields. That way an error already shown next
                // to a field isn't repeated at the top.
                FormError = FinanceErrors.ForWrite(ex, Loc);
            }
        }
        finally
        {
            // Re-enabled on every outcome, including a cancellation, which propagates because the
            // catch filter excludes it.
            IsSaving = false;
        }
    }

    /// <summary>
    /// Cierra sin guardar.
    /// </summary>
    [RelayCommand]
    private void Cancel() => _onCancel();

    /// <summary>
    /// Texto traducido de un error de campo, por su clave.
    /// </summary>
    protected string T(FieldError e) => FinanceErrors.Text(e, Loc);
}
