using ElmeRo.Core.Models;

namespace ElmeRo.Core.Api;

/// <summary>
/// Subscriptions — and, through the subscription, the player's cards and invoices.
/// </summary>
public interface IBillingApi
{
    // ----- Subscriptions (legacy) -----

    /// <summary>Page of subscriptions joined to their player and card — <c>subscriptionsList</c>.</summary>
    Task<PageOf<Subscription>> GetSubscriptionsLegacyAsync(
        LegacySubscriptionQuery query, CancellationToken ct = default);

    /// <summary>Players whose membership already lapsed — the renewal candidates.</summary>
    Task<PageOf<ExpiredPlayer>> GetExpiredPlayersAsync(int page, int take, CancellationToken ct = default);

    /// <summary>
    /// True when the player has had a membership before — the hint that a renewal starts on
    /// the day after the old one ended rather than today.
    /// </summary>
    Task<bool> HasPreviousSubscriptionAsync(int playerId, CancellationToken ct = default);

    /// <summary>
    /// Register a payment — <c>registerPayment</c>: start a membership and collect the cash.
    /// The endpoint is a public <c>ui/..</c> path, so the caller sends gym_id and trainer_id.
    /// </summary>
    Task SaveSubscriptionLegacyAsync(
        string endpoint, IReadOnlyDictionary<string, object> body, CancellationToken ct = default);

    /// <summary>Edit a subscription — <c>updateSubscription: resource/subscriptions/{id}</c>.</summary>
    Task UpdateSubscriptionLegacyAsync(
        int id, IReadOnlyDictionary<string, object> body, CancellationToken ct = default);

    /// <summary>Delete a subscription.</summary>
    Task DeleteSubscriptionLegacyAsync(int id, CancellationToken ct = default);

    /// <summary>Page of the gym's memberships — <c>myGymSubscriptions</c>, a flat paginated array.</summary>
    Task<PageOf<LegacyGymSubscription>> GetMyGymSubscriptionsAsync(
        int page, int take, CancellationToken ct = default);

    // ----- Shared pickers -----

    /// <summary>
    /// Players for an autocomplete. <paramref name="v2"/> picks the path generation —
    /// the platform scope offers an “all” value only there.
    /// </summary>
    Task<IReadOnlyList<PlayerOption>> SearchPlayersAsync(
        string search, bool v2, CancellationToken ct = default);

    /// <summary>The gym's card catalogue, for the subscribe pickers.</summary>
    Task<IReadOnlyList<CardOption>> GetCardOptionsAsync(bool v2, CancellationToken ct = default);

    // ----- Subscriptions v2 -----

    /// <summary>Page of subscriptions joined to their player and card — <c>api/v2/ui/subscriptions/list</c>.</summary>
    Task<PageOf<SubscriptionV2>> GetSubscriptionsV2Async(V2SubscriptionQuery query, CancellationToken ct = default);

    /// <summary>Subscriptions expiring in the next <paramref name="days"/> days.</summary>
    Task<PageOf<SubscriptionV2>> GetExpiringSubscriptionsV2Async(int days, int page, int perPage, CancellationToken ct = default);

    /// <summary>Create a subscription — sets built server-side, so pass player_id + card_id (+ dates/price).</summary>
    Task<SubscriptionResultV2> CreateSubscriptionV2Async(IReadOnlyDictionary<string, object> body, CancellationToken ct = default);

    /// <summary>Renew a subscription — reads player_id / card_id / price off the current one.</summary>
    Task<SubscriptionResultV2> RenewSubscriptionV2Async(int id, IReadOnlyDictionary<string, object> body, CancellationToken ct = default);

    /// <summary>Update a subscription — the resource route, not a ui one.</summary>
    Task UpdateSubscriptionV2Async(int id, IReadOnlyDictionary<string, object> body, CancellationToken ct = default);

    /// <summary>Delete a subscription.</summary>
    Task DeleteSubscriptionV2Async(int id, CancellationToken ct = default);

    // ----- Invoices (v2) -----

    /// <summary>Page of invoices, with the entity and collector labels already joined.</summary>
    Task<InvoicesPage> GetInvoicesAsync(InvoiceQuery query, CancellationToken ct = default);

    /// <summary>One invoice — the detail drawer reload after a payment moves the totals.</summary>
    Task<Invoice?> GetInvoiceAsync(int id, CancellationToken ct = default);

    /// <summary>Create an invoice by hand — entity type, entity id, issue date and the item lines.</summary>
    Task<Invoice?> CreateInvoiceAsync(IReadOnlyDictionary<string, object> body, CancellationToken ct = default);

    /// <summary>Record a payment on an invoice and get it back recomputed.</summary>
    Task<Invoice?> RecordPaymentAsync(int invoiceId, IReadOnlyDictionary<string, object> body, CancellationToken ct = default);

    /// <summary>Void one payment and get the invoice back recomputed.</summary>
    Task<Invoice?> VoidPaymentAsync(int invoiceId, int paymentId, string? reason, CancellationToken ct = default);

    /// <summary>Void a whole invoice — releases a locked subscription when asked.</summary>
    Task<Invoice?> VoidInvoiceAsync(int invoiceId, string? reason, bool cancelSubscription, CancellationToken ct = default);

    /// <summary>The printed invoice or a 80mm receipt, as bytes to hand to the share sheet.</summary>
    Task<byte[]> GetInvoicePdfAsync(int invoiceId, string lang, bool receipt, CancellationToken ct = default);

    /// <summary>The filtered list as a UTF-8 CSV file body.</summary>
    Task<byte[]> ExportInvoicesCsvAsync(InvoiceQuery query, CancellationToken ct = default);
    /// <summary>The calling gym's own chain standing — api/v2/ui/gym/billing.</summary>
    Task<GymBilling?> GetMyGymBillingAsync(CancellationToken ct = default);
    /// <summary>One platform invoice rendered as a PDF — api/v2/ui/gym/invoice/{id}.</summary>
    Task<byte[]> GetPlatformInvoicePdfAsync(int invoiceId, string lang, CancellationToken ct = default);
}
