using System.Text.Json.Serialization;

namespace ElmeRo.Core.Models;

/// <summary>Login response; `userAuth` holds the signed-in user.</summary>
public sealed class LoginResponse
{
    public string? Token { get; set; }

    /// <summary>
    /// Login outcome as reported by the server, separate from Token.
    /// </summary>
    public bool Success { get; set; }

    public string? Message { get; set; }

    /// <summary>
    /// Maps the "userAuth" key explicitly onto this property.
    /// </summary>
    [JsonPropertyName("userAuth")]
    public User? UserAuth { get; set; }
}
