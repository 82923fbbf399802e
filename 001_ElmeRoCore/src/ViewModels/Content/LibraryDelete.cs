using ElmeRo.Core.Content;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels.Content;

/// <summary>
/// The name-library delete flow. On the v2 contract an entry reported in use
/// may still be removed by forcing the delete behind a stronger warning
/// (<c>Tr_library_inUse</c>).
/// </summary>
public static class LibraryDelete
{
    /// <summary>
    /// Confirms, deletes, and — when the server reports the entry in use and
    /// the contract is v2 — asks once more before forcing. Refreshing the
    /// list and reporting the outcome stay with the caller.
    /// </summary>
    public static async Task RunAsync(
        ContentServices svc,
        ILocalizer loc,
        string? name,
        bool v2,
        Func<bool, Task> delete,
        Func<Task> done,
        Action<Exception> failed)
    {
        // A blank name falls back to a generic label in the prompt.
        var subject = string.IsNullOrWhiteSpace(name) ? loc["Content_ThisItem"] : name;
        if (!await svc.Prompts.ConfirmAsync(
                loc["Content_ConfirmDeleteTitle"],
                loc.Format("Content_ConfirmDelete", subject),
                loc["Content_Delete"],
                loc["Content_Cancel"]))
            return;

        try
        {
            // The first attempt never forces.
            await delete(false);
            await done();
        }
        catch (InUseException inUse) when (v2)
        {
            if (!await svc.Prompts.ConfirmAsync(
                    loc["Content_Confirm"],
                    loc.Format("Tr_library_inUse", inUse.Count ?? 0),
                    loc["Content_Delete"],
                    loc["Content_Cancel"]))
                return;

            try
            {
                // Failures in the forced attempt or its done callback go to failed, not back into
                // the in-use handler.
                await delete(true);
                await done();
            }
            catch (Exception ex)
            {
                failed(ex);
            }
        }
        catch (Exception ex)
        {
            failed(ex);
        }
    }
}
