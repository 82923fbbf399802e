/*
 * Holds the editable state of one advertisement form, seeded from an existing Advertisement when
 * editing, or with empty text, active and "both" gender when creating. Each field is an observable
 * property bound by the view. A picked image is checked at once, and Validate rechecks every field
 * through AdRules, storing messages in Errors keyed by field name. SubmitAsync turns Values into a
 * request body with AdRules.ToBody and chooses create or update by whether an ad was passed in.
 * Gender option labels are resolved from localization keys at construction and again on a language
 * change.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Content;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels.Content;

/// <summary>
/// Add/edit an advertisement: name, type, subtitle, link, phone, gender, active flag and image.
/// </summary>
public sealed partial class AdFormViewModel : ContentFormViewModel
{
    private readonly ContentServices _svc;
    /// <summary>
    /// Null for a new ad; whether it is set decides the title, which API call SubmitAsync makes,
    /// and what ToBody receives.
    /// </summary>
    private readonly Advertisement? _editing;

    public AdFormViewModel(ContentServices svc, ILocalizer loc, Advertisement? editing)
        : base(loc, editing is not null)
    {
        _svc = svc;
        _editing = editing;
        // Each value in AdRules.Genders becomes an option with label key "Ads_Gender_" plus the
        // value; the labels themselves are filled at the end of the constructor.
        GenderOptions = AdRules.Genders.Select(g => new ContentOption(g, "Ads_Gender_" + g)).ToList();

        // Backing fields are assigned directly, so no property-change notifications fire while the
        // form is being built.
        _name = editing?.Name ?? "";
        _type = editing?.Type ?? "";
        _subtitle = editing?.Subtitle ?? "";
        _url = editing?.Url ?? "";
        _phone = editing?.Phone ?? "";
        _isActive = editing?.IsActive ?? true;
        // A new ad targets "both" genders.
        var gender = editing is null ? "both" : editing.Gender;
        // If the stored gender matches no option, Gender stays null and ValidateGender later
        // receives null.
        _gender = GenderOptions.FirstOrDefault(o => o.Value == gender);
        // A blank or whitespace URL becomes null, so the view needs only a null check to know
        // there is no current image.
        CurrentImageUrl = string.IsNullOrWhiteSpace(editing?.ImageUrl) ? null : editing!.ImageUrl;
        foreach (var option in GenderOptions) option.Label = loc[option.LabelKey];
    }

    public override string Title => Loc[IsEditing ? "Ads_Edit" : "Ads_Add"];

    public IReadOnlyList<ContentOption> GenderOptions { get; }

    /// <summary>The ad's current remote image (edit mode), or null when it has none.</summary>
    public string? CurrentImageUrl { get; }

    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private string _type;

    [ObservableProperty]
    private string _subtitle;

    [ObservableProperty]
    private string _url;

    [ObservableProperty]
    private string _phone;

    [ObservableProperty]
    private ContentOption? _gender;

    [ObservableProperty]
    private bool _isActive;

    /// <summary>
    /// ImageName and HasNewImage are computed from Image, so changing Image must also notify for
    /// them.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ImageName), nameof(HasNewImage))]
    private UploadFile? _image;

    public string? ImageName => Image?.FileName;
    public bool HasNewImage => Image is not null;

    [RelayCommand]
    private void PickImage()
    {
        var file = _svc.Prompts.PickFile(Loc["Content_PickImage"], AdRules.ImageExtensions);
        if (file is null) return;
        Image = file;
        // The file is validated as soon as it is picked, so a bad file shows its error before
        // submit; the allowed extensions, joined with ", ", are the message argument.
        Errors.Set("image", AdRules.ValidateImage(file, AdRules.ImageExtensions), string.Join(", ", AdRules.ImageExtensions));
    }

    [RelayCommand]
    private void ClearImage()
    {
        Image = null;
        // Removing the image also removes any image error left from the last pick.
        Errors.Set("image", null);
    }

    /// <summary>The form's current values.</summary>
    public AdFormValues Values => new(Name, Subtitle, Url, Phone, Type, Gender?.Value, IsActive, Image);

    protected override bool Validate()
    {
        Errors.Set("name", AdRules.ValidateName(Name));
        Errors.Set("type", AdRules.ValidateType(Type));
        Errors.Set("gender", AdRules.ValidateGender(Gender?.Value));
        Errors.Set("subtitle", AdRules.ValidateSubtitle(Subtitle));
        Errors.Set("url", AdRules.ValidateUrl(Url));
        Errors.Set("phone", AdRules.ValidatePhone(Phone));
        Errors.Set("image", AdRules.ValidateImage(Image, AdRules.ImageExtensions), string.Join(", ", AdRules.ImageExtensions));
        // Errors.Any counts every entry, so an error under a key other than these seven, such as a
        // relayed server message, also blocks submission.
        return !Errors.Any;
    }

    protected override Task SubmitAsync(CancellationToken ct)
    {
        var body = AdRules.ToBody(Values, _editing);
        return _editing is null
            ? _svc.Api.CreateAdvertisementAsync(body, ct)
            : _svc.Api.UpdateAdvertisementAsync(_editing.Id, body, ct);
    }

    protected override void OnLanguageChanged()
    {
        foreach (var option in GenderOptions) option.Label = Loc[option.LabelKey];
        // The gender labels are plain values set once, so they must be reassigned here for a
        // language switch to reach them.
        base.OnLanguageChanged();
    }
}
