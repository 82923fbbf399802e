using System.Text.Json.Serialization;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.Auth;

/// <summary>
/// The authenticated session — token, user, and the gym the user is
/// currently working in. Resolves the role the UI renders against.
/// </summary>
public sealed record Session(string Token, User User, Gym? PickedGym = null)
{
    /// <summary>The role as the server granted it, before any platform override.</summary>
    [JsonIgnore]
    public Role? RealRole => RoleResolver.Resolve(User);

    /// <summary>
    /// The role the UI renders against: a platform account with a picked gym
    /// renders and acts as Admin.
    /// </summary>
    [JsonIgnore]
    public Role? Role => IsPlatform && PickedGym is not null ? Auth.Role.Admin : RealRole;

    /// <summary>True for a platform account.</summary>
    [JsonIgnore]
    public bool IsPlatform => GymAccess.IsPlatformAccount(RealRole);

    /// <summary>Copy with a refreshed user, preserving the gym override for platform accounts.</summary>
    public Session WithUser(User user) => this with
    {
        User = InGym(user, IsPlatformUser(user) ? PickedGym : null),
        PickedGym = IsPlatformUser(user) ? PickedGym : null,
    };

    /// <summary>
    /// Copy under a new gym choice. <see langword="null"/> clears the override,
    /// and the user's gym stamp when a gym had been picked.
    /// </summary>
    public Session Pick(Gym? gym)
    {
        // Clearing the override also strips the gym stamp, but only when a gym had been picked; a
        // user whose own record carries a gym keeps it.
        if (gym is null)
        {
            // Copied first so the record being replaced is never mutated, since other sessions may
            // still share that User instance.
            var user = User.Copy();
            if (PickedGym is not null)
            {
                user.Gym = null;
                user.GymId = null;
            }

            return this with { User = user, PickedGym = null };
        }

        // The user is restamped with the picked gym, so code reading User.GymId sees the same gym
        // as PickedGym.
        return this with { User = InGym(User, gym), PickedGym = gym };
    }

    private static bool IsPlatformUser(User user) => GymAccess.IsPlatformAccount(RoleResolver.Resolve(user));

    /// <summary>
    /// A null gym returns the same instance uncopied; only a real gym produces a new User.
    /// </summary>
    private static User InGym(User user, Gym? gym)
    {
        if (gym is null)
        {
            return user;
        }

        // Copy before stamping: assigning Gym and GymId on the shared user would leak into the
        // previous session.
        var copy = user.Copy();
        copy.Gym = gym;
        copy.GymId = gym.Uuid;
        return copy;
    }
}
