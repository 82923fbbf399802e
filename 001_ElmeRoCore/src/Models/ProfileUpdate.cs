namespace ElmeRo.Core.Models;

/// <summary>A file picked from the device, ready to upload.</summary>
public sealed record FileUpload(string FileName, byte[] Content, string ContentType)
{
    /// <summary>
    /// Only the extension decides the type, compared case-insensitively; unknown or missing
    /// extensions fall back to the generic binary type.
    /// </summary>
    public static string MimeOf(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".png"  => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif"  => "image/gif",
        ".svg"  => "image/svg+xml",
        _       => "application/octet-stream",
    };
}

/// <summary>
/// Legacy gym update: the name, city and an optional logo.
/// </summary>
public sealed record LegacyGymUpdate(
    string? Name = null,
    int?    CityId = null,
    FileUpload? Logo = null)
{
    /// <summary>True when nothing was filled in.</summary>
    public bool IsEmpty => Name is null && CityId is null && Logo is null;
}

/// <summary>Update of the signed-in user's own gym, with an optional logo.</summary>
public sealed record MyGymUpdate(
    string Name,
    int? CityId,
    string Gender,
    double? Lat,
    double? Long,
    FileUpload? Logo = null);

/// <summary>The signed-in user's own profile (name / phone / password / image).</summary>
public sealed record ProfileUpdate(
    string? Name = null,
    string? Phone = null,
    string? Password = null,
    FileUpload? Image = null)
{
    /// <summary>True when nothing was filled in.</summary>
    public bool IsEmpty => Name is null && Phone is null && Password is null && Image is null;
}
