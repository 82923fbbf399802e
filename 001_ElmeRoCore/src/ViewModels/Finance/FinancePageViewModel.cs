using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Finance;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;
using ElmeRo.Core.Navigation;

namespace ElmeRo.Core.ViewModels.Finance;

/// <summary>
/// <para>
/// ViewModel base de las cuatro pantallas de CRUD financiero (gastos, ingresos,
/// deudas y pagos): carga paginada con ordenación, y el estado que las pintan
/// (cargando, error, vacío y «sin permiso») del §1.7.
/// </para>
/// <para>
/// <b>«Sin resultados» y «sin permiso» son cosas distintas.</b> Aquí,
/// <see cref="Total"/> cero o <see cref="IsEmpty"/> significa que la consulta se
/// hizo y no devolvió nada; mientras <see cref="IsAllowed"/> es <see
/// langword="false"/> no se hace la consulta y la vista enseña el aviso de acceso
/// denegado.
/// </para>
/// <para>
/// Los datos los da la subclase en <see cref="LoadCoreAsync"/>: los distintos
/// endpoints se cargan (y actúan) por rutas distintas, así que el envoltorio no
/// puede abstraerlo sin esconder lo que cada pantalla hace.
/// </para>
/// </summary>
public abstract partial class FinancePageViewModel : ViewModelBase, INavigationSource
{
    // Cada carga cancela la anterior: cambiar la página y cambiar el orden no
    // pueden entregar listas en el orden en que vuelven.
    private CancellationTokenSource? _loadCts;

    // El pie dice «no se ha hecho» = 0, y eso no es distinguible de «se hizo y no
    // hubo nada». Esta bandera es lo que enseña el «aún no se ha consultado».
    private bool _loadedOnce;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;

    /// <summary>
    /// Aviso de resultado de una acción (confirmación de guardado, de borrado…):
    /// informativo, distinto del error. Lo retira el usuario a mano
    /// (<see cref="DismissNoticeCommand"/>).
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNotice))]
    private string? _notice;

    /// <summary>
    /// Registro que se está creando o editando, null fuera del formulario. <see cref="object"/>
    /// porque cada subclase lo deja tipado como su modelo: así el ViewModel del
    /// formulario que la vista pinta es el suyo.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasEditor))]
    private object? _editor;

    /// <summary>Preguntas que convierten un borrado en dos toques. Null sin ella.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasConfirm))]
    private ConfirmViewModel? _confirm;

    /// <summary>Total de registros de la consulta, que llega con la respuesta paginada.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageText))]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private int _total;

    /// <summary>
    /// Marcas de las columnas: una propiedad por campo ordenable, leída por la
    /// plantilla del listado. La ordenación se hace en
    /// <c>FinancePageViewModel.SortByAsync</c>.
    /// </summary>
    public SortMarks SortMarks { get; } = new();

    /// <summary>
    /// Página actual, 1-basada. Cambiar el orden o los registros por página vuelve
    /// a 1: la página en la que estabas puede no existir con los nuevos resultados.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageText))]
    [NotifyCanExecuteChangedFor(nameof(PreviousPageCommand))]
    [NotifyCanExecuteChangedFor(nameof(NextPageCommand))]
    private int _page = 1;

    /// <summary>
    /// Registros por página. Flujo compartido por las cuatro pantallas.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageText))]
    private int _take = 25;

    /// <summary>Última página, que la rellena <see cref="ApplyPaging"/> al acabar la carga.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NextPageCommand))]
    private int _lastPage = 1;

    /// <summary>
    /// El rótulo es traducción y datos: lo arma el propio ViewModel y la vista lo
    /// pinta tal cual, sin concatenar cada plantilla sus cuatro líneas.
    /// </summary>
    public string PageText => _from is { } f
        ? Loc.Format("Fin_Table_Pagination", f, _to, Total)
        : Loc.Format("Fin_Table_Pagination", 0, 0, Total);

    /// <summary>
    /// Null when the page has no rows. PageText then shows 0 to 0 of Total, for example "0–0 of 0".
    /// </summary>
    private int? _from;
    private int? _to;

    /// <param name="listAction">
    /// La acción que autoriza ver el listado de esta pantalla (p. ej. <c>ExpenseList</c>).
    /// </param>
    protected FinancePageViewModel(ILocalizer loc, ISessionContext session, FinanceAction listAction)
        : base(loc)
    {
        // Sin sesión el rol sale nulo y no se dispara ninguna carga: no hay nada
        // legible sin estar dentro.
        Role = session.Current?.Role;
        // Computed once, when the object is built. A role change during the session does not
        // change what this screen allows.
        IsAllowed = FinancePermissions.Can(Role, listAction);
    }

    public Role? Role { get; }

    /// <summary>
    /// Falso mientras el rol no llega a la acción del listado.
    /// </summary>
    public bool IsAllowed { get; }

    /// <summary>Lo que la vista enseña: el aviso de acceso denegado en vez del CRUD.</summary>
    public bool IsNotAllowed => !IsAllowed;

    public event EventHandler<string>? NavigateRequested;

    protected void RequestNavigate(string key) => NavigateRequested?.Invoke(this, key);

    /// <summary>Si el rol de la sesión autoriza <paramref name="action"/>.</summary>
    protected bool Can(FinanceAction action) => FinancePermissions.Can(Role, action);

    /// <summary>
    /// Error de una carga.
    /// </summary>
    public bool HasError => !string.IsNullOrEmpty(Error);

    public bool HasNotice => !string.IsNullOrEmpty(Notice);

    // Flags también para el Editor y la Confirm, que los enlaza la vista.
    public bool HasEditor => Editor is not null;
    public bool HasConfirm => Confirm is not null;

    /// <summary>
    /// Se consultó y no hubo nada: distinto de «aún no se ha consultado» y de un error.
    /// </summary>
    public bool IsEmpty => _loadedOnce && Total == 0 && !HasError;

    /// <summary>
    /// Vuelca la respuesta paginada en el estado del paginador.
    /// </summary>
    protected void ApplyPaging<T>(Paginated<T> page)
    {
        // The range fields are set before Total and LastPage, so the notifications those trigger
        // already read the new range.
        _from = page.From;
        _to = page.To;
        _loadedOnce = true;
        // The server can report LastPage 0 when there are no rows. Clamping to 1 keeps Page 1
        // valid and CanNext false. For example, Total 0 gives LastPage 1 and both paging buttons
        // are disabled.
        LastPage = Math.Max(1, page.LastPage);
        Total = page.Total;

        // A CurrentPage of 0 or less is treated as not reported, and the requested Page is kept.
        // Setting Page here raises no reload, because Page has no change hook.
        if (page.CurrentPage > 0)
        {
            Page = page.CurrentPage;
        }

        // _from and _to are plain fields with no notification, so PageText has to be raised
        // explicitly. IsEmpty is raised for the same reason, since it depends on _loadedOnce.
        OnPropertyChanged(nameof(PageText));
        OnPropertyChanged(nameof(IsEmpty));
    }

    /// <summary>
    /// <para>Paginador ya acabado del formulario: página, registros por página y
    /// el total de los datos pedidos, más los dos comandos que conducen cada
    /// pantalla a recargarse.</para>
    /// <para>La subclase llama a <see cref="ApplyPaging"/> con la respuesta, que es
    /// el único sitio que mueve este estado. Ver FRONT-MAUI.md §13.8.</para>
    /// </summary>
    private bool CanPrevious() => Page > 1;

    [RelayCommand(CanExecute = nameof(CanPrevious))]
    private Task PreviousPageAsync()
    {
        // Page is moved before reloading, so the subclass reads the new page in LoadCoreAsync. The
        // Page setter also refreshes PreviousPageCommand's CanExecute.
        Page--;
        return ReloadForPagingAsync();
    }

    private bool CanNext() => Page < LastPage;

    [RelayCommand(CanExecute = nameof(CanNext))]
    private Task NextPageAsync()
    {
        Page++;
        return ReloadForPagingAsync();
    }

    partial void OnTakeChanged(int value)
    {
        // The result is discarded, but RunLoadAsync catches load failures itself and turns them
        // into Error, so nothing goes unobserved.
        Page = 1;
        _ = ReloadForPagingAsync();
    }

    /// <summary>
    /// Cambia el orden por <paramref name="field"/> y recarga en la página 1.
    ///
    /// Nace expuesto como comando porque las columnas ordenables no están en esta
    /// base —cada listado expone las suyas— y tiene que poder recibirlo cualquiera.
    /// <see cref="AsyncRelayCommand{T}"/> espera un <see cref="string"/>: el campo
    /// lo trae la cabecera de la columna por la que se pulsa (<c>CommandParameter</c>).
    /// </summary>
    [RelayCommand]
    private Task SortByAsync(string? field)
    {
        // Page goes back to 1 before the reload, because the old page number may not exist in the
        // new order's results.
        Sort = SortSpec.Toggle(Sort, field);
        Page = 1;
        return ReloadForPagingAsync();
    }

    /// <summary>Barra de orden leída por cada subclase al cargar su listado.</summary>
    public SortSpec Sort { get; protected set; }

    /// <summary>
    /// Pide datos en la página de hoja: es lo que distingue los comandos de salir y
    /// de volver a cargar la misma página de los de cambiar de página
    /// (FRONT-MAUI.md §13.8, «distinción salir / volver / paginar»).
    /// </summary>
    protected virtual Task ReloadForPagingAsync() => LoadAsync();

    /// <summary>
    /// Carga bajo demanda, con refresh y cancelación propia.
    /// </summary>
    [RelayCommand]
    public Task LoadAsync() => RunLoadAsync(refresh: true);

    /// <summary>
    /// Cuerpo común a «carga nueva» y «repetir la más reciente», que en estas
    /// pantallas hacen lo mismo.
    /// </summary>
    protected async Task RunLoadAsync(bool refresh)
    {
        // Las marcas se ponen esté o no autorizada la pantalla.
        SortMarks.Set(Sort);

        // Without permission the method returns before IsLoading, Error or ApplyPaging are
        // touched. _loadedOnce stays false, so IsEmpty stays false and only the access-denied view
        // shows.
        if (!IsAllowed)
        {
            return;
        }

        // Cancel the previous load before starting a new one. Otherwise a slow response for an old
        // page or sort could arrive after a newer one and overwrite it. The local cts keeps this
        // call's own source even after a later call replaces the field.
        _loadCts?.Cancel();
        var cts = _loadCts = new CancellationTokenSource();

        IsLoading = true;
        Error = null;

        try
        {
            await LoadCoreAsync(refresh, cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Salir de la pantalla no es un error que pintar.
        }
        catch (Exception ex)
        {
            // A failure that arrives after this load was superseded or disposed is dropped, so it
            // can't paint an error over the newer load's state.
            if (!cts.IsCancellationRequested)
            {
                Error = FinanceErrors.ForLoad(ex, Loc);
            }
        }
        finally
        {
            // Sólo quien sigue siendo la carga vigente apaga el spinner: la
            // cancelada deja el campo de la que le ha sucedido.
            if (ReferenceEquals(_loadCts, cts))
            {
                IsLoading = false;
            }

            // _loadedOnce is a plain field, so IsEmpty is raised by hand. It is raised on every
            // outcome, including cancel and error, so the empty view never lags behind Error or
            // Total.
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    /// <summary>
    /// Vía única de guardar un formulario: cerrar el editor, confirmar y actualizar
    /// el listado. La recarga va encadenada tras el guardado: una escritura seguida
    /// de una carga encaja dos respuestas en el desorden que §13.5 documenta del
    /// cliente legacy.
    /// </summary>
    protected async Task AfterWriteAsync(string doneKey)
    {
        // The editor and the confirmation are closed before the reload, so the refreshed list is
        // not shown under a stale form.
        Editor = null;
        Confirm = null;
        Notice = Loc[doneKey];
        await LoadAsync();
    }

    /// <summary>
    /// Borrado con pregunta previa (§13.17 paso 7): el borrado va en dos toques;
    /// borrar sin preguntar es lo que no se hace.
    /// </summary>
    protected void AskDelete(string message, string hint, Func<Task> delete)
    {
        // Opening a confirmation closes any open form and clears the last notice, so only one
        // overlay is active at a time.
        Editor = null;
        Notice = null;
        // If delete() throws, the lines after it don't run: Confirm stays open, no done notice is
        // set and no reload happens.
        Confirm = new ConfirmViewModel(Loc, message, hint, async () =>
        {
            await delete();
            Confirm = null;
            Notice = Loc["Fin_Done_Delete"];
            await LoadAsync();
        }, () => Confirm = null);
    }

    [RelayCommand]
    private void DismissNotice() => Notice = null;

    protected abstract Task LoadCoreAsync(bool refresh, CancellationToken ct);

    protected override void OnLanguageChanged()
    {
        OnPropertyChanged(nameof(PageText));
        Translate();
    }

    /// <summary>
    /// Traduce lo que el ViewModel arma a partir de otro: los textos que no salen
    /// de <see cref="PageText"/> ni de <see cref="Error"/>. Cada subclase engancha
    /// aquí los suyos.
    /// </summary>
    protected virtual void Translate()
    {
    }

    public override void Dispose()
    {
        // Cancels an in-flight load so it won't write state into a disposed view model. The
        // finally in RunLoadAsync then still runs for that load.
        _loadCts?.Cancel();
        base.Dispose();
    }

    /// <summary>
    /// Registros por página ofrecidos para «ver» (<c>per_page</c>).
    /// </summary>
    public static readonly IReadOnlyList<int> PageSizes = [10, 25, 50, 100];
}
