/*
 * Backs a form that adds or edits one music track: its name, a choice between an uploaded mp3 file
 * and a link, the chosen file and an optional image. The constructor seeds these fields from the
 * track being edited, and each pick command stores the chosen file and checks it right away.
 * Validate records an error per field, and SubmitAsync sends the built body to create a new track
 * or to update the edited one by its id.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Content;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels.Content;

public sealed partial class MusicFormViewModel : ContentFormViewModel
{
    private readonly ContentServices _svc;
    private readonly MusicTrack? _editing;

    public MusicFormViewModel(ContentServices svc, ILocalizer loc, MusicTrack? editing)
        : base(loc, editing is not null)
    {
        _svc = svc;
        _editing = editing;

        IsUploadedTrack = editing is not null && MusicRules.IsUploaded(editing);

        // A link counts only when the track has no uploaded file, so an uploaded track that also
        // has a URL still opens in file mode.
        var hasLink = editing is not null
            && !string.IsNullOrEmpty(editing.MusicUrl)
            && !IsUploadedTrack;

        _name = editing?.Name ?? "";
        // When adding a new track, hasLink is false, so the form starts in file mode with an empty
        // URL.
        _fromFile = !hasLink;
        _url = hasLink ? editing!.MusicUrl! : "";
    }

    public override string Title => Loc[IsEditing ? "Music_Edit" : "Music_Add"];

    /// <summary>True when the track already has an uploaded file that has to stay.</summary>
    public bool IsUploadedTrack { get; }

    public bool CanUseLink => !IsUploadedTrack;

    [ObservableProperty]
    private string _name;

    // The file-or-link toggle: a track is either an uploaded file or a hotlink.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FromLink))]
    private bool _fromFile;

    public bool FromLink
    {
        get => !FromFile;
        // For an uploaded track, FromFile stays true even when FromLink is set to true, which
        // keeps file mode locked.
        set => FromFile = !value || IsUploadedTrack;
    }

    [ObservableProperty]
    private string _url;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MusicFileName))]
    private UploadFile? _musicFile;

    public string? MusicFileName => MusicFile?.FileName;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ImageName))]
    private UploadFile? _image;

    public string? ImageName => Image?.FileName;

    [RelayCommand]
    private void PickMusic()
    {
        var file = _svc.Prompts.PickFile(Loc["Music_PickFile"], ["mp3"]);
        // A cancelled pick keeps the earlier file and its error as they were.
        if (file is null)
        {
            return;
        }

        MusicFile = file;
        Errors.Set("music", MusicRules.ValidateFile(file, fromFile: true, IsEditing));
    }

    [RelayCommand]
    private void PickImage()
    {
        var file = _svc.Prompts.PickFile(Loc["Content_PickImage"], MusicRules.ImageExtensions);
        if (file is null)
        {
            return;
        }

        Image = file;
        Errors.Set("image", AdRules.ValidateImage(file, MusicRules.ImageExtensions),
            string.Join(", ", MusicRules.ImageExtensions));
    }

    protected override bool Validate()
    {
        Errors.Set("name", MusicRules.ValidateName(Name));
        Errors.Set("music", MusicRules.ValidateFile(MusicFile, FromFile, IsEditing));
        Errors.Set("url", MusicRules.ValidateUrl(Url, FromFile, IsEditing));
        Errors.Set("image",
            AdRules.ValidateImage(Image, MusicRules.ImageExtensions),
            string.Join(", ", MusicRules.ImageExtensions));

        // Returns true only when no field has an error after all four checks.
        return !Errors.Any;
    }

    /// <summary>
    /// The body is rebuilt from the current fields each time it is read.
    /// </summary>
    public FormBody Body => MusicRules.ToBody(Name, FromFile, MusicFile, Url, Image);

    protected override Task SubmitAsync(CancellationToken ct) =>
        _editing is null
            ? _svc.Api.CreateMusicAsync(Body, ct)
            : _svc.Api.UpdateMusicAsync(_editing.Id, Body, ct);
}
