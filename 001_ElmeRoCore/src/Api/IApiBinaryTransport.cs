namespace ElmeRo.Core.Api;

/// <summary>A raw response handed back as bytes — for a printed invoice or a CSV file.</summary>
public interface IApiBinaryTransport
{
    /// <summary>GET a path and return the body as bytes, throwing on a failed call.</summary>
    Task<byte[]> GetBytesAsync(
        string path,
        IReadOnlyDictionary<string, string> query,
        string accept,
        CancellationToken ct = default);
}
