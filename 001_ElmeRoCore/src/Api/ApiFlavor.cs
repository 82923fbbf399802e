namespace ElmeRo.Core.Api;

/// <summary>
/// Which generation of the API the paths target — set by the server, not by the code.
/// </summary>
public enum ApiFlavor
{
    /// <summary>The functional <c>api.php</c> surface — the ui-mediated paths.</summary>
    Legacy,
    /// <summary>The <c>api/v2</c> surface — presenter endpoints and CRUD resources.</summary>
    V2,
}
