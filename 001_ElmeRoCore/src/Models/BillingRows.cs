namespace ElmeRo.Core.Models;

// Billing domain: v2 SubscriptionV2 is distinct from the legacy Subscription.

/// <summary>v2 Card reference in subscription/summary rows — id, name, price?, days?.</summary>
public sealed class CardRef
{
    public int Id { get; set; }

    public string? Name { get; set; }

    /// <summary>
    /// Nullable; the reference row may come without a price.
    /// </summary>
    public decimal? Price { get; set; }

    public int? Days { get; set; }
}

/// <summary>Invoice-chip reference in subscription/list rows — id + number +
/// status?/total?/balance?.</summary>
public sealed class InvoiceRef
{
    public int Id { get; set; }

    public string? Number { get; set; }

    /// <summary>
    /// Raw server status string; no known values are checked here.
    /// </summary>
    public string? Status { get; set; }

    public decimal? Total { get; set; }

    /// <summary>
    /// Remaining unpaid amount as sent by the server; nothing here computes it.
    /// </summary>
    public decimal? Balance { get; set; }
}

/// <summary>Billing v2 subscription row: id, player, card, status, start_date,
/// expires_at, days_left?, price, discount, is_sms, is_whatsapp, invoice_id?,
/// invoice, created_at.</summary>
public sealed class SubscriptionV2
{
    public int Id { get; set; }

    /// <summary>
    /// Not nullable, unlike the legacy Subscription.PlayerId.
    /// </summary>
    public int PlayerId { get; set; }

    public UserRef? Player { get; set; }

    public int? CardId { get; set; }

    public CardRef? Card { get; set; }

    /// <summary>
    /// Raw status string; nothing here derives it from dates.
    /// </summary>
    public string? Status { get; set; }

    public string? StartDate { get; set; }

    public string? ExpiresAt { get; set; }

    /// <summary>
    /// Null when the server sends no count.
    /// </summary>
    public int? DaysLeft { get; set; }

    public decimal? Price { get; set; }

    public decimal? Discount { get; set; }

    public bool IsSms { get; set; }

    public bool IsWhatsapp { get; set; }

    /// <summary>
    /// Kept next to Invoice, which may be null when only the id is present.
    /// </summary>
    public int? InvoiceId { get; set; }

    public InvoiceRef? Invoice { get; set; }

    public string? CreatedAt { get; set; }
}

/// <summary>Subscription create reply: the created subscription + its invoice.</summary>
public sealed class SubscriptionResultV2
{
    /// <summary>
    /// Null when the reply omits it.
    /// </summary>
    public SubscriptionV2? Subscription { get; set; }

    /// <summary>full detail shape</summary>
    public Invoice? Invoice { get; set; }
}

/// <summary>Invoice line — id + description + quantity?/unit_price?/total?.</summary>
public sealed class InvoiceItem
{
    public int Id { get; set; }

    /// <summary>
    /// Localized, so both the bare string and the {ar,en} form bind.
    /// </summary>
    public Localized? Description { get; set; }

    /// <summary>
    /// Decimal quantities are allowed.
    /// </summary>
    public decimal? Quantity { get; set; }

    public decimal? UnitPrice { get; set; }

    public decimal? Total { get; set; }
}

/// <summary>Invoice payment — id + amount?/method/paid_at/reference/notes/
/// received_by/voided_at/void_reason.</summary>
public sealed class InvoicePayment
{
    public int Id { get; set; }

    public decimal? Amount { get; set; }

    public string? Method { get; set; }

    public string? PaidAt { get; set; }

    public string? Reference { get; set; }

    public string? Notes { get; set; }

    public UserRef? ReceivedBy { get; set; }

    /// <summary>
    /// Non-null VoidedAt marks the payment as voided; VoidReason goes with it.
    /// </summary>
    public string? VoidedAt { get; set; }

    public string? VoidReason { get; set; }
}

/// <summary>Gym reference in payloads — uuid + name.</summary>
public sealed class GymRef
{
    public string? Uuid { get; set; }

    public string? Name { get; set; }
}

/// <summary>
/// Billing invoice (full detail shape): id, uuid, number, kind, gym, player?,
/// subscription_id?, debt_id?, currency, subtotal, discount, total,
/// paid_amount, balance, status, issued_at, due_at, period_start, period_end,
/// notes, created_by?, voided_at, void_reason, items[], payments[].
/// </summary>
public sealed class Invoice
{
    public int Id { get; set; }

    public string? Uuid { get; set; }

    public string? Number { get; set; }

    public string? Kind { get; set; }

    /// <summary>
    /// Gym by uuid and name; no numeric id here.
    /// </summary>
    public GymRef? Gym { get; set; }

    public int? PlayerId { get; set; }

    public UserRef? Player { get; set; }

    public int? SubscriptionId { get; set; }

    public int? DebtId { get; set; }

    public string? Currency { get; set; }

    public decimal? Subtotal { get; set; }

    public decimal? Discount { get; set; }

    public decimal? Total { get; set; }

    /// <summary>
    /// PaidAmount and Balance are taken from the server; they are not recomputed from Payments.
    /// </summary>
    public decimal? PaidAmount { get; set; }

    public decimal? Balance { get; set; }

    public string? Status { get; set; }

    public string? IssuedAt { get; set; }

    public string? DueAt { get; set; }

    public string? PeriodStart { get; set; }

    public string? PeriodEnd { get; set; }

    public string? Notes { get; set; }

    public UserRef? CreatedBy { get; set; }

    /// <summary>
    /// Set when the invoice is voided.
    /// </summary>
    public string? VoidedAt { get; set; }

    public string? VoidReason { get; set; }

    /// <summary>
    /// Items and Payments may be null when the reply leaves them out, not only empty.
    /// </summary>
    public List<InvoiceItem>? Items { get; set; }

    public List<InvoicePayment>? Payments { get; set; }
}

/// <summary>Invoice totals — total/paid/balance, all nullable.</summary>
public sealed class InvoiceSummary
{
    public decimal? Total { get; set; }

    public decimal? Paid { get; set; }

    public decimal? Balance { get; set; }
}

/// <summary>v2 gym plan catalog row: id, name, price, days, description,
/// max_players, max_staff.</summary>
public sealed class GymPlan
{
    public int Id { get; set; }

    public string? Name { get; set; }

    public decimal? Price { get; set; }

    public int? Days { get; set; }

    /// <summary>
    /// Localized, so either JSON form binds.
    /// </summary>
    public Localized? Description { get; set; }

    /// <summary>
    /// Null means the server sent no limit.
    /// </summary>
    public int? MaxPlayers { get; set; }

    public int? MaxStaff { get; set; }
}

/// <summary>The gym's current plan state (status, start_date, expires_at,
/// days_left?).</summary>
public sealed class GymPlanState
{
    /// <summary>
    /// Plan state without an id, unlike the GymPlanSubscription history rows.
    /// </summary>
    public string? Status { get; set; }

    public string? StartDate { get; set; }

    public string? ExpiresAt { get; set; }

    public int? DaysLeft { get; set; }
}

/// <summary>v2 gym plan subscription history row (id, status, start_date,
/// expires_at, plan, price, discount, invoice).</summary>
public sealed class GymPlanSubscription
{
    public int Id { get; set; }

    public string? Status { get; set; }

    public string? StartDate { get; set; }

    public string? ExpiresAt { get; set; }

    public GymPlan? Plan { get; set; }

    public decimal? Price { get; set; }

    public decimal? Discount { get; set; }

    public InvoiceRef? Invoice { get; set; }
}

/// <summary>v2 gym billing: plan?, subscription? (plan state), invoices[],
/// history[].</summary>
public sealed class GymBilling
{
    public GymPlan? Plan { get; set; }

    /// <summary>
    /// This is the plan state, not a GymPlanSubscription.
    /// </summary>
    public GymPlanState? Subscription { get; set; }

    /// <summary>
    /// Full invoice shape, not InvoiceRef.
    /// </summary>
    public List<Invoice>? Invoices { get; set; }

    public List<GymPlanSubscription>? History { get; set; }
}
