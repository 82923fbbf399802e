/*
 * An IElmeRoApi for shell tests: sign-in and /me answer with a chosen user or throw a chosen
 * ApiException, and every other call goes to the demo API.
 */
using ElmeRo.Core.Api;
using ElmeRo.Core.Demo;
using ElmeRo.Core.Models;
using ElmeRo.Core.Overview;

namespace ElmeRo.Core.Tests.Shell;

/// <summary>The demo API with a scripted sign-in: who signs in, and which call fails how.</summary>
public sealed class ScriptedApi : IElmeRoApi
{
    private readonly DemoElmeRoApi _demo = new();

    public User User { get; set; } = DemoElmeRoApi.DemoUser;
    public ApiException? LoginFails { get; set; }
    public ApiException? MeFails { get; set; }

    /// <summary>
    /// The set exception is thrown from the call itself rather than through a faulted task.
    /// </summary>
    public Task<LoginResponse> LoginAsync(string phone, string password, CancellationToken ct = default)
        => LoginFails is { } e ? throw e : Task.FromResult(new LoginResponse { Token = "t", Success = true, UserAuth = User });

    public Task<User> GetMeAsync(CancellationToken ct = default) => MeFails is { } e ? throw e : Task.FromResult(User);
    public Task LogoutAsync(CancellationToken ct = default) => Task.CompletedTask;
    public Task<int> CountAsync(string endpoint, IReadOnlyDictionary<string, string>? query = null, CancellationToken ct = default) => _demo.CountAsync(endpoint, query, ct);
    public Task<FinanceTotals> GetFinanceTotalsAsync(DateRange range, CancellationToken ct = default) => _demo.GetFinanceTotalsAsync(range, ct);
    public Task<IReadOnlyList<CardPurchase>> GetCardPurchasesAsync(DateRange range, CancellationToken ct = default) => _demo.GetCardPurchasesAsync(range, ct);
    public Task<IReadOnlyList<Card>> GetMyCardsAsync(CancellationToken ct = default) => _demo.GetMyCardsAsync(ct);

    /// <summary>
    /// The default gym id gives the staff user a gym; passing null leaves it without one.
    /// </summary>
    public static User Staff(string rule, string? gymId = "00000000-0000-4000-8000-000000000001") => new()
    {
        Id = 9, Name = "Sara Kareem", Phone = "07711111111", GymId = gymId,
        Rule = new Rule { Id = 0, Name = rule },
    };
}
