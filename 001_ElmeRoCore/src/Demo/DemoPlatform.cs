using ElmeRo.Core.Models;
using ElmeRo.Core.Platform;

namespace ElmeRo.Core.Demo;

/// <summary>
/// The platform services of demo mode: every confirmation is accepted, no file is picked, a save
/// succeeds without touching the disk, and there is no position.
/// </summary>
public sealed class DemoPlatform : IConfirmService, IFileService, ILocationService
{
    public Task<bool> ConfirmAsync(string title, string message, string confirmText, bool destructive = true) => Task.FromResult(true);

    public Task<FileUpload?> PickImageAsync() => Task.FromResult<FileUpload?>(null);

    public Task<bool> SaveAsync(string suggestedName, byte[] content) => Task.FromResult(true);

    public Task<(double Latitude, double Longitude)?> GetCurrentAsync(CancellationToken ct = default)
        => Task.FromResult<(double Latitude, double Longitude)?>(null);
}
