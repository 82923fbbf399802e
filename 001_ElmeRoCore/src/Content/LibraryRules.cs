/*
 * Checks the exercise form fields and builds the form body sent for it. Each Validate method
 * returns a localization key for the first rule the value breaks, or null when it passes. ToBody
 * trims the text fields and adds the video, muscle and equipment fields only for the full library.
 */
using System.Collections.Immutable;
using System.Linq;

namespace ElmeRo.Core.Content;

public static class LibraryRules
{
    /// <summary>Image file extensions accepted for an exercise.</summary>
    public static readonly IReadOnlyList<string> ImageExtensions = ["jpeg", "png", "jpg", "gif", "svg"];

    public const int MaxText = 255;
    public const int MaxVideoUrl = 500;
    public const int MaxEquipment = 60;
    /// <summary>The size limit for one picked file.</summary>
    public const long MaxImageBytes = 2 * 1024 * 1024;

    /// <summary>
    /// Length is measured after trimming, so a name of only spaces fails as required.
    /// </summary>
    public static string? ValidateName(string v)
        => v.Trim().Length == 0 ? "Tr_errors_nameRequired"
         : v.Trim().Length > MaxText ? "Tr_errors_tooLong" : null;

    public static string? ValidateImage(UploadFile? f)
    {
        if (f is null) return null;
        // The extension must match a listed entry exactly, because default string equality is
        // case-sensitive.
        if (!ImageExtensions.Contains(f.Extension)) return "Tr_errors_imageType";
        return f.Length > MaxImageBytes ? "Tr_errors_imageSize" : null;
    }

    public static string? ValidateVideoUrl(string value)
    {
        var v = value.Trim();
        // A blank URL passes. Only a non-empty one must be an absolute http or https address.
        if (v.Length == 0) return null;
        if (v.Length > MaxVideoUrl) return "Tr_errors_tooLong";
        return Uri.TryCreate(v, UriKind.Absolute, out var uri)
               && uri.Scheme is "http" or "https"
            ? null : "Tr_errors_videoUrl";
    }

    public static FormBody ToBody(ExerciseValues v, bool forFullLibrary)
    {
        var body = new FormBody().Text("name", v.Name.Trim());
        var details = v.Details.Trim();
        if (details.Length > 0) body.Text("details", details);
        if (v.Image is not null) body.File("image", v.Image);
        if (forFullLibrary)
        {
            // Blank video_url and equipment are still sent here, while blank details are left out.
            body.Text("video_url", v.VideoUrl.Trim());
            if (v.MuscleId is { } muscle)
                body.Text("muscle_id", muscle.ToString(System.Globalization.CultureInfo.InvariantCulture));
            body.Text("equipment", v.Equipment.Trim());
        }
        return body;
    }
}
