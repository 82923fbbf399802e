namespace ElmeRo.Core.Billing;

/// <summary>First-payment state for create and renewal. The amount stays a
/// string until <see cref="BillingMath.PaymentPart"/> parses it, so the form
/// keeps exactly what the cashier typed.</summary>
public sealed record PayNow(bool Enabled, string Amount, string Method = "cash", string? Reference = null);
