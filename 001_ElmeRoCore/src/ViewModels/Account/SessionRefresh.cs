using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;

namespace ElmeRo.Core.ViewModels.Account;

// Refreshes the cached user on the session after a mutation that touches
// the consumer's account (school change, future profile edit). Unlike
// TryRestore, this never clears the session on failure — transient
// errors shouldn't log the operator out of the cockpit. The session is
// also re-checked at apply time so an in-flight refresh from signin or
// sign-out doesn't clobber the latest state.
public static class SessionRefresh
{
    public static async Task RefreshUserAsync(IElmeRoApi api, ISessionContext session)
    {
        Session? current = session.Current;
        if (current is null)
        {
            return;
        }

        // If this throws, nothing below runs and the session stays unchanged.
        Models.User user = await api.GetMeAsync().ConfigureAwait(false);
        Session? live = session.Current;
        // Compare tokens after the await: a sign-out or new sign-in during the fetch changes the
        // token, and the fetched user must then be dropped.
        if (live is not null && live.Token == current.Token)
        {
            // Build on live, not current, to keep changes made meanwhile.
            session.Set(live.WithUser(user));
        }
    }
}
