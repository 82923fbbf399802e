using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Content;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels.Content;

/// <summary>A music track wrapped for rows: the derived labels, its source and whether its row can be managed.</summary>
public sealed partial class MusicRowViewModel : ObservableObject
{
    public MusicRowViewModel(MusicTrack m, ILocalizer loc, bool canManage)
    {
        Model = m;
        // A blank name shows the localized dash, which PlayLabel then also uses.
        Name = string.IsNullOrWhiteSpace(m.Name) ? loc["Dash"] : m.Name;
        ImageUrl = string.IsNullOrWhiteSpace(m.ImageUrl) ? null : m.ImageUrl;
        TrackUrl = string.IsNullOrWhiteSpace(m.MusicUrl) ? null : m.MusicUrl;
        IsPlatform = MusicRules.IsPlatform(m);
        SourceText = loc[IsPlatform ? "Content_SourcePlatform" : "Content_SourceGym"];
        // Platform tracks are never editable, even for roles that can manage music.
        CanManage = canManage && !IsPlatform;
        // Actions are shown on every row for managing roles, platform rows included, while
        // CanManage decides whether they apply.
        ShowActions = canManage;
        CreatedText = ContentText.Date(m.CreatedAt);
        PlayLabel = loc.Format("Music_Play", Name);
        NoTrackText = loc["Music_NoTrack"];
    }

    public MusicTrack Model { get; }
    public string Name { get; }
    public string? ImageUrl { get; }
    public string? TrackUrl { get; }
    public bool HasTrack => TrackUrl is not null;
    public bool IsPlatform { get; }
    public string SourceText { get; }
    public bool CanManage { get; }
    public bool ShowActions { get; }
    public string CreatedText { get; }
    public string PlayLabel { get; }
    public string NoTrackText { get; }

    /// <summary>Driven by <see cref="MusicViewModel"/>: only one track plays at a time.</summary>
    [ObservableProperty] private bool _isPlaying;
}

/// <summary>Music library: the shared search/tabs/load-more with an inline audio player — tapping a row's play button toggles its track — and the add/edit form over it (<see cref="MusicFormViewModel"/>) for roles allowed to manage music.</summary>
public sealed partial class MusicViewModel : ContentListViewModel<MusicTrack, MusicRowViewModel>
{
    private readonly ContentServices _svc;
    /// <summary>
    /// Id of the playing track, or null; rows rebuilt by Wrap read it to keep their playing mark.
    /// </summary>
    private int? _playingId;

    public MusicViewModel(ContentServices svc, ISessionContext session, ILocalizer loc) : base(loc, "music")
    {
        _svc = svc;
        CanManage = ContentAccess.CanManageMusic(session.Current?.Role, svc.IsV2);
        // Unsubscribed in Dispose; the handler clears the playing mark when playback stops.
        _svc.Audio.Stopped += OnAudioStopped;
    }

    /// <summary>Derived from the session at construction, per
    /// <see cref="ContentAccess.CanManageMusic"/>.</summary>
    public bool CanManage { get; }

    /// <summary>The open music form; <c>null</c> when it's closed.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFormOpen))]
    private MusicFormViewModel? _form;

    public bool IsFormOpen => Form is not null;

    protected override Task<ContentPage<MusicTrack>> FetchAsync(ContentQuery query, CancellationToken ct)
        => _svc.Api.GetMusicAsync(query, ct);

    protected override MusicRowViewModel Wrap(MusicTrack model)
        => new(model, Loc, CanManage)
        {
            IsPlaying = model.Id == _playingId
        };

    /// <summary>Pressing the playing row's button stops it; otherwise the row's track is played and becomes the only one marked playing.</summary>
    [RelayCommand]
    private void TogglePlay(MusicRowViewModel? row)
    {
        // Rows without a track, or a null row, do nothing.
        if (row?.TrackUrl is null) return;
        if (row.IsPlaying)
        {
            _svc.Audio.Stop();
            SetPlaying(null);
        }
        else
        {
            // If Play returns false, no row is marked playing and any earlier mark is cleared.
            SetPlaying(_svc.Audio.Play(row.TrackUrl) ? row.Model.Id : null);
        }
    }

    private void SetPlaying(int? id)
    {
        _playingId = id;
        // Marks at most one row, so only one row is ever marked as playing.
        foreach (var r in Rows) r.IsPlaying = r.Model.Id == id;
    }

    private void OnAudioStopped(object? sender, EventArgs e) => SetPlaying(null);

    [RelayCommand]
    private void Add() => OpenForm(null);

    [RelayCommand]
    private void Edit(MusicRowViewModel? row) { if (row is not null && row.CanManage) OpenForm(row.Model); }

    private void OpenForm(MusicTrack? track)
    {
        // Checked here as well, so Add cannot open the form for roles without rights.
        if (!CanManage) return;
        var f = new MusicFormViewModel(_svc, Loc, track);
        // track is captured, so a new track reports create and an edited one reports update; the
        // reload is not awaited.
        f.Saved += (_, _) => { CloseForm(); ShowSuccess(track is null ? "Content_DoneCreate" : "Content_DoneUpdate"); _ = LoadAsync(); };
        f.Cancelled += (_, _) => CloseForm();
        Form = f;
    }

    /// <summary>
    /// Disposes the form before dropping it.
    /// </summary>
    private void CloseForm() { Form?.Dispose(); Form = null; }

    [RelayCommand]
    private async Task DeleteAsync(MusicRowViewModel? row)
    {
        if (row is null || !row.CanManage) return;
        if (!await _svc.Prompts.ConfirmAsync(Loc["Content_ConfirmDeleteTitle"], Loc.Format("Content_ConfirmDelete", row.Name),
                Loc["Content_Delete"], Loc["Content_Cancel"], danger: true)) return;
        try
        {
            // Stops playback before deleting so the removed track does not keep playing with no
            // row marked.
            if (row.IsPlaying) { _svc.Audio.Stop(); SetPlaying(null); }
            await _svc.Api.DeleteMusicAsync(row.Model.Id);
            ShowSuccess("Content_DoneDelete");
            await LoadAsync();
        }
        catch (Exception ex) { ShowFailure(ex); }
    }

    public override void Dispose()
    {
        _svc.Audio.Stopped -= OnAudioStopped;
        // Stops playback only if this view started a track that is still marked as playing.
        if (_playingId is not null) _svc.Audio.Stop();
        Form?.Dispose();
        base.Dispose();
    }
}
