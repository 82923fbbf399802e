namespace ElmeRo.Core.Api;

/// <summary>What kind of failure a call ended with — lets pages branch without parsing text.</summary>
public enum ApiErrorKind
{
    /// <summary>No internet — the host cannot be resolved or the connection failed.</summary>
    Offline,
    /// <summary>The server could not be reached (DNS / TLS / socket / refused).</summary>
    Unreachable,
    /// <summary>The request ran out of time.</summary>
    Timeout,
    /// <summary>Not signed in, expired or wrong credentials — the session is closed.</summary>
    Unauthorized,
    /// <summary>Signed in but not allowed this action — or the account is not permitted here.</summary>
    Forbidden,
    /// <summary>The data was not accepted — hide the spinner and show the reasons.</summary>
    Validation,
    /// <summary>That record does not exist.</summary>
    NotFound,
    /// <summary>The change clashes with the record's current state.</summary>
    Conflict,
    /// <summary>Too many requests in a short time.</summary>
    TooManyRequests,
    /// <summary>The server failed on its side.</summary>
    Server,
    /// <summary>The server answered but the shape was not a JSON tree.</summary>
    BadResponse,
    /// <summary>Anything else.</summary>
    Unknown,
}
