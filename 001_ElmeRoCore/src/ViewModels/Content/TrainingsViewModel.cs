using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Content;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Platform;

namespace ElmeRo.Core.ViewModels.Content;

/// <summary>The exercise library &mdash; v2's lib_exercises, or v1 trainings
/// (which has no Edit/Delete).
/// <para>
/// One class serves both versions, with the legacy/v2 difference carried by
/// the <see cref="LibraryService"/> it wraps and the capability flags exposed
/// as properties.
/// </para></summary>
public sealed partial class TrainingsViewModel
    : ContentListViewModel<LibraryRow, ExerciseRowViewModel>
{
    private readonly ContentServices _svc;
    private readonly IExternalLauncher? _launcher;

    public TrainingsViewModel(ContentServices svc, ISessionContext session,
        ILocalizer loc, IExternalLauncher? launcher = null)
        : base(loc, "trainings")
    {
        _svc = svc;
        _launcher = launcher;
        IsV2 = svc.IsV2;
        CanManage = LibraryAccess.CanManageTraining(session.Current?.Role);
    }

    /// <summary>True on v2 &mdash; drives multi-image, video and equipment
    /// columns.</summary>
    public bool IsV2 { get; }

    /// <summary>Derived from the session's role.</summary>
    public bool CanManage { get; }

    /// <summary>v2 and manageable.</summary>
    public bool CanEdit => IsV2 && CanManage;

    /// <summary>Importing from the platform catalogue, also v2 and manageable.</summary>
    public bool CanImport => IsV2 && CanManage;

    public bool IsFormOpen => Form != null;

    protected override Task<ContentPage<LibraryRow>> FetchAsync(
        ContentQuery query, CancellationToken ct)
        => _svc.Library.GetExercisesAsync(query, ct);

    protected override ExerciseRowViewModel Wrap(LibraryRow model)
        => new(model, Loc, CanManage, CanEdit, IsV2);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFormOpen))]
    private ViewModelBase? _form;

    [RelayCommand]
    private void Add() => OpenForm(null);

    [RelayCommand]
    private void Edit(ExerciseRowViewModel? row)
    {
        // v1 lists are read-only.
        if (row != null && CanEdit)
            OpenForm(row.Model);
    }

    private void OpenForm(LibraryRow? editing)
    {
        // CanManage is per user, not per platform version, so it gates both
        // versions; the v2-only parts of the form are gated inside it.
        if (!CanManage)
            return;

        var form = new ExerciseFormViewModel(_svc, Loc, editing);
        // Saved is raised after the submit finishes: close and dispose the form first, then show
        // which action completed, and reload so the new or changed row is listed.
        form.Saved += (_, _) =>
        {
            CloseForm();
            ShowSuccess(editing == null ? "Content_DoneCreate" : "Content_DoneUpdate");
            // The reload is fire-and-forget; a failure in it stays inside LoadAsync and never
            // reaches the form.
            _ = LoadAsync();
        };
        form.Cancelled += (_, _) => CloseForm();
        Form = form;
        // Not awaited, so the form opens at once with its seeded muscle entries and the list is
        // swapped in when the call returns.
        _ = form.LoadMusclesAsync();
    }

    [RelayCommand]
    private void ImportPlatform()
    {
        if (!CanImport)
            return;

        var form = new PlatformImportViewModel(_svc, Loc);
        form.Imported += (_, _) =>
        {
            CloseForm();
            ShowSuccess("Content_DoneCreate");
            _ = LoadAsync();
        };
        form.Cancelled += (_, _) => CloseForm();
        Form = form;
        // Fire-and-forget like the exercise form's muscle load; the import form opens before its
        // catalogue arrives.
        _ = form.LoadAsync();
    }

    private void CloseForm()
    {
        // Both Add and Import write Form, and this is the only place the old one is disposed, so
        // closing must go through here.
        Form?.Dispose();
        Form = null;
    }

    [RelayCommand]
    private void OpenVideo(ExerciseRowViewModel? row)
    {
        if (row?.VideoUrl is { } url)
            _launcher?.Open(url);
    }

    [RelayCommand]
    private Task DeleteAsync(ExerciseRowViewModel? row)
    {
        // Rows are wrapped with CanManage, but the command can still be invoked directly, so the
        // role is checked again here.
        if (row == null || !CanManage)
            return Task.CompletedTask;

        // The force flag belongs to LibraryDelete; only the row's id and the flag reach the
        // service, and IsV2 is passed so that helper can tell the versions apart.
        return LibraryDelete.RunAsync(_svc, Loc, row.Model.Name, IsV2,
            force => _svc.Library.DeleteExerciseAsync(row.Model.Id, force),
            async () => { ShowSuccess("Content_DoneDelete"); await LoadAsync(); },
            ShowFailure);
    }

    public override void Dispose()
    {
        // An open form is disposed along with the list so its handlers and pending work do not
        // outlive the screen.
        Form?.Dispose();
        base.Dispose();
    }
}

/// <summary>A muscle for the dropdown. <paramref name="Id"/> null = "Not
/// Selected".</summary>
public sealed record MuscleOption(int? Id, string Label);

/// <summary>Add/edit an exercise. v1 sends one image and no video, equipment
/// or muscle; those fields are v2-only.</summary>
public sealed partial class ExerciseFormViewModel : ContentFormViewModel
{
    private readonly ContentServices _svc;
    private readonly LibraryRow? _editing;

    public ExerciseFormViewModel(ContentServices svc, ILocalizer loc, LibraryRow? editing)
        : base(loc, isEditing: editing != null)
    {
        _svc = svc;
        _editing = editing;
        IsV2 = svc.IsV2;

        _name = editing?.Name ?? "";
        _details = editing?.Details ?? "";
        _videoUrl = editing?.VideoUrl ?? "";
        _equipment = editing?.Equipment ?? "";
        // Whitespace-only URLs become null so the view falls back to "no current image" instead of
        // a blank picture.
        CurrentImageUrl = string.IsNullOrWhiteSpace(editing?.ImageUrl) ? null : editing.ImageUrl;

        // Until LoadMusclesAsync lands, just the entries the edit row
        // implies &mdash; "Not Selected", and its own muscle, which the
        // dropdown must be able to show.
        Muscles.Add(new MuscleOption(null, loc["Dash"]));
        if (editing?.MuscleId is { } id)
            Muscles.Add(new MuscleOption(id, $"#{id}"));
        // Picks the last seeded entry, which is the row's own muscle when it has one and "Not
        // Selected" otherwise.
        _muscle = Muscles[^1];
    }

    /// <summary>True on v2 &mdash; drives the video/equipment/muscle fields
    /// and the v2 validation.</summary>
    public bool IsV2 { get; }

    public override string Title => Loc[IsEditing ? "Tr_trainings_edit" : "Tr_trainings_add"];

    // ---- Fields. ----

    [ObservableProperty] private string _name;
    [ObservableProperty] private string _details;
    [ObservableProperty] private string _videoUrl;
    [ObservableProperty] private string _equipment;
    [ObservableProperty] private MuscleOption _muscle;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ImageName), nameof(HasNewImage))]
    private UploadFile? _image;

    /// <summary>Existing image shown in edit mode; null when there is
    /// none.</summary>
    public string? CurrentImageUrl { get; }

    public string? ImageName => Image?.FileName;

    /// <summary>True once a new file has been chosen.</summary>
    public bool HasNewImage => Image != null;

    /// <summary>The dropdown's items &mdash; "Not Selected" plus the
    /// account's muscles. Seeded by the constructor, so the form works with
    /// or without the listing call.</summary>
    public ObservableCollection<MuscleOption> Muscles { get; } = new();

    /// <summary>Loads the account's muscles; a failure leaves
    /// <see cref="Muscles"/> as the constructor seeded it.</summary>
    public async Task LoadMusclesAsync()
    {
        if (!IsV2) // The muscle field is v2-only.
            return;

        try
        {
            var rows = await _svc.Library.GetMuscleOptionsAsync();
            // Read before Clear: clearing the list can reset the bound selection, and the old id
            // is needed to pick the same entry again.
            var picked = Muscle?.Id;
            Muscles.Clear();
            Muscles.Add(new MuscleOption(null, Loc["Dash"]));
            foreach (var r in rows)
                Muscles.Add(new MuscleOption(r.Id, string.IsNullOrWhiteSpace(r.Name) ? $"#{r.Id}" : r.Name));
            // The picked muscle may not be in the account's own list &mdash;
            // keep it shown.
            if (picked is { } id && Muscles.All(m => m.Id != id))
                Muscles.Add(new MuscleOption(id, $"#{id}"));
            // Never throws: picked is either null, which matches the "Not Selected" entry, or an
            // id that the step above made sure is listed.
            Muscle = Muscles.First(m => m.Id == picked);
        }
        catch (Exception)
        {
            // Keep the seeded entries.
        }
    }

    [RelayCommand]
    private void PickImage()
    {
        var file = _svc.Prompts.PickFile(
            Loc["Tr_placeholders_image"], LibraryRules.ImageExtensions);
        if (file == null)
            return;

        Image = file;
        SetImageError();
    }

    [RelayCommand]
    private void ClearImage()
    {
        Image = null;
        // Clears only the image error; any other field's error is left as it is.
        Errors.Set("image", null, Array.Empty<object>());
    }

    /// <summary>
    /// The argument 2 is passed along as the message's format value, just as 255 and 500 are for
    /// name and video URL.
    /// </summary>
    private void SetImageError()
        => Errors.Set("image", LibraryRules.ValidateImage(Image),
            new object[] { 2 });

    // ---- Submit. ----

    public ExerciseValues Values => new(
        Name, Details, Image, VideoUrl, Muscle?.Id, Equipment);

    protected override bool Validate()
    {
        Errors.Set("name", LibraryRules.ValidateName(Name),
            new object[] { LibraryRules.MaxText });
        // The image is checked again on submit because an error set by PickImage may have been
        // cleared.
        SetImageError();
        // v1 does not send a video, so its URL is validated only on v2.
        if (IsV2)
        {
            Errors.Set("video_url", LibraryRules.ValidateVideoUrl(VideoUrl),
                new object[] { LibraryRules.MaxVideoUrl });
        }
        // Validation reads the whole error set, so an error left on any field blocks the submit,
        // including ones that were set outside this method.
        return !Errors.Any;
    }

    protected override Task SubmitAsync(CancellationToken ct)
    {
        var body = LibraryRules.ToBody(Values, IsV2);
        // An edit always updates the row the form was opened with, even if the name was changed.
        return _editing != null
            ? _svc.Library.UpdateExerciseAsync(_editing.Id, body, ct)
            : _svc.Library.CreateExerciseAsync(body, ct);
    }
}
