using System.Globalization;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ElmeRo.Core.Api;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Models;
using ElmeRo.Core.Overview;
using ElmeRo.Core.ViewModels;

namespace ElmeRo.Core.Billing;

/// <summary>How the Billing page reads amounts and dates, and the per-invoice
/// arithmetic. Amounts are typed as strings and read as whole numbers.</summary>
public static partial class BillingMath
{
    public const int MaxReason = 500;
    public const int MaxReference = 80;
    /// <summary>A sale takes at most 20 lines.</summary>
    public const int MaxItems = 20;
    public const int MaxDescription = 255;
    public const int PlanWarningDays = 14;

    [GeneratedRegex(@"^(\d{4}-\d{2}-\d{2})(?:[T ](\d{2}:\d{2}))?")]
    private static partial Regex DateTimeRx();

    /// <summary>Latin, Arabic-Indic (U+0660) and Extended Arabic-Indic (U+06F0)
    /// digits; "," the Arabic thousands separator and whitespace are dropped as
    /// grouping. Anything that is not a whole amount afterwards is null, which
    /// the form rejects instead of sending a wrong number.</summary>
    public static long? ParseAmount(string? value)
    {
        if (value is null) return null;
        var output = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            // Maps U+0660..U+0669 to '0'..'9', so "١٢٥٠" reads as 1250, the same as "1250".
            if (ch is >= (char)0x0660 and <= (char)0x0669) output.Append((char)('0' + (ch - 0x0660)));
            else if (ch is >= (char)0x06F0 and <= (char)0x06F9) output.Append((char)('0' + (ch - 0x06F0)));
            else if (ch is not (',' or (char)0x066C) && !char.IsWhiteSpace(ch)) output.Append(ch);
        }

        var canonical = output.ToString();
        // Signs, decimal points and letters survive the mapping and make the whole amount null, so
        // "-5" and "12.5" are rejected instead of misread.
        if (canonical.Length == 0 || canonical.Any(ch => ch is < '0' or > '9')) return null;
        // NumberStyles.None takes digits only; a run of digits beyond the long range fails here
        // and also yields null.
        return long.TryParse(canonical, NumberStyles.None, CultureInfo.InvariantCulture, out var number) ? number : null;
    }

    /// <summary>What a filled card still has to cover: the typed price when one
    /// was given, otherwise the rounded plan price, less the discount, never
    /// below zero.</summary>
    public static long BilledTotal(decimal? cardPrice, string? price, string? discount)
    {
        // A blank price falls back to the plan price rounded to whole units with banker's
        // rounding, so 12.5 gives 12; an unparseable typed price counts as zero.
        long own = string.IsNullOrWhiteSpace(price)
            ? (long)Math.Round(cardPrice ?? 0m)
            : ParseAmount(price) ?? 0;
        // A discount larger than the price clamps at zero, e.g. 30000 less 50000 gives 0.
        return Math.Max(0, own - (ParseAmount(discount) ?? 0));
    }

    /// <summary>What the first payment records. Turned off it records nothing.
    /// Switching it on without an amount pays the whole sale, which is the
    /// cashier's common case.</summary>
    public static long? PayNowAmount(PayNow v, long total)
        => v.Enabled ? (string.IsNullOrWhiteSpace(v.Amount) ? total : ParseAmount(v.Amount)) : null;

    /// <summary>The <c>payment</c> part of a create or renewal body, or null
    /// when no money was recorded and <paramref name="explicitPart"/> is false.
    /// With <paramref name="explicitPart"/> a zero payment part is still sent.</summary>
    public static Dictionary<string, object?>? PaymentPart(PayNow v, long total, bool explicitPart)
    {
        // A null amount (switched off, or typed text that did not parse) is treated as no payment.
        var amount = PayNowAmount(v, total) ?? 0;
        // Without an explicit part, a zero or unreadable amount sends no payment key at all.
        if (amount <= 0 && !explicitPart) return null;
        var body = new Dictionary<string, object?> { ["amount"] = Math.Max(0, amount), ["method"] = v.Method };
        // A reference is only attached to real money; a zero explicit payment carries none.
        if (amount > 0 && !string.IsNullOrWhiteSpace(v.Reference)) body["reference"] = v.Reference.Trim();
        return body;
    }

    /// <summary>The status the API must produce, used only to read a wrong
    /// server answer.</summary>
    public static string ExpectedStatus(PayNow v, long total)
    {
        var paid = PayNowAmount(v, total) ?? 0;
        // A zero-total sale counts as paid even when nothing was recorded.
        if (total <= 0 || paid >= total) return "paid";
        return paid > 0 ? "partial" : "unpaid";
    }

    /// <summary>Tested in integer currency units so a sub-unit difference does
    /// not reject an exact payment.</summary>
    public static bool PaysMoreThan(PayNow v, long total) => (PayNowAmount(v, total) ?? 0) > total;

    /// <summary>Sale lines carry quantity and unit price as strings.</summary>
    public static long LineTotal(string quantity, string unitPrice)
        => (ParseAmount(quantity) ?? 0) * (ParseAmount(unitPrice) ?? 0);

    /// <summary>The live sale total as the cashier types. The discount is
    /// clamped to the subtotal because a negative amount due is never issued.</summary>
    public static (long Subtotal, long Discount, long Total) DraftTotals(IEnumerable<(string Quantity, string UnitPrice)> lines, string discount)
    {
        // Lines with an unreadable quantity or price add zero rather than failing the whole total.
        var subtotal = lines.Sum(l => LineTotal(l.Quantity, l.UnitPrice));
        // Clamping to the subtotal keeps the total at or above zero: subtotal 8000 with discount
        // 10000 gives discount 8000 and total 0.
        var clamped = Math.Min(ParseAmount(discount) ?? 0, subtotal);
        return (subtotal, clamped, subtotal - clamped);
    }

    /// <summary>Parses the date and wall-clock separately so a locale never
    /// swaps month and day, and always shows the wall-clock time.</summary>
    public static string FormatDateTime(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "—";
        var m = DateTimeRx().Match(value);
        // A value that does not start with yyyy-MM-dd is shown as stored rather than hidden.
        if (!m.Success) return value;
        // Only the date and hh:mm are kept; seconds and any zone suffix are dropped, so
        // "2024-03-05T14:30:12Z" shows "2024-03-05 14:30".
        return m.Groups[2].Success ? m.Groups[1].Value + " " + m.Groups[2].Value : m.Groups[1].Value;
    }

    /// <summary>The date part as stored, "yyyy-MM-dd", so the grid shows exactly
    /// what the API stored.</summary>
    public static string FormatDay(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "—";
        var m = DateTimeRx().Match(value);
        return m.Success ? m.Groups[1].Value : value;
    }

    /// <summary>
    /// An unmatched value passes through FormatDay unchanged and then fails the exact parse, giving
    /// null; "—" for empty input fails the same way.
    /// </summary>
    public static DateOnly? ParseDay(string? value)
        => DateOnly.TryParseExact(FormatDay(value), "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var day) ? day : null;

    /// <summary>Whole days between <paramref name="today"/> and a stored date,
    /// zero for today and negative once expired. Null for an empty or
    /// unparseable date so the caller renders nothing.</summary>
    public static int? DaysUntil(string? date, DateOnly today)
        => ParseDay(date) is { } day ? day.DayNumber - today.DayNumber : null;

    /// <summary>A calendar day as "yyyy-MM-dd".</summary>
    public static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>The payments of one invoice that were not voided, so a reversed
    /// payment never reads as money received.</summary>
    public static IEnumerable<InvoicePayment> LivePayments(Invoice invoice)
        => (invoice.Payments ?? []).Where(p => string.IsNullOrEmpty(p.VoidedAt));

    /// <summary>A void is only offered while no live payment remains.</summary>
    public static bool CanVoidInvoice(Invoice invoice)
        => invoice.Status != "void" && !LivePayments(invoice).Any();

    /// <summary>A void invoice is final, so it never earns a Pay button.</summary>
    public static bool CanPayInvoice(Invoice invoice)
        => invoice.Status != "void" && invoice.Balance.GetValueOrDefault() > 0;

    public static string Money(decimal? value, ILocalizer loc) => Formatters.Money(value, loc);

    /// <summary>The enum catalogues rendered through their display keys, so a
    /// missing key shows the raw value instead of the key.</summary>
    public static string StatusLabel(string? status, ILocalizer loc) => Label("Billing_InvoiceStatus_", status, loc);
    public static string MethodLabel(string? method, ILocalizer loc) => Label("Billing_Method_", method, loc);
    public static string KindLabel(string? kind, ILocalizer loc) => Label("Billing_Kind_", kind, loc);
    public static string PlanStatusLabel(string? status, ILocalizer loc) => Label("Billing_PlanStatus_", status, loc);

    private static string Label(string prefix, string? value, ILocalizer loc)
    {
        if (string.IsNullOrEmpty(value)) return "—";
        var key = prefix + value;
        var text = loc[key];
        // The localizer is expected to echo the key for a missing entry, which is how a missing
        // key is detected here.
        return text == key ? value : text;
    }

    public static string InvoiceStatusTone(string? status) => status switch
    {
        "unpaid" => "Red",
        "partial" => "Orange",
        "paid" => "Teal",
        _ => "Gray",
    };

    /// <summary>The tone a plan badge uses for each status.</summary>
    public static string PlanStatusTone(string? status) => status switch
    {
        "trial" => "Violet",
        "active" => "Teal",
        "grace" => "Orange",
        "expired" => "Red",
        "suspended" => "Dark",
        _ => "Gray",
    };

    /// <summary>A known error code shows its Billing_* text, a validation or
    /// unknown error the server's first message verbatim, anything else the
    /// shared description.</summary>
    public static string ErrorMessage(Exception ex, ILocalizer loc)
    {
        if (ex is ApiException api)
        {
            // Only codes in KnownErrorCodes get a Billing_ErrorCode_ lookup, so every listed code
            // needs a matching text.
            if (api.Code is { } code && KnownErrorCodes.Contains(code)) return loc["Billing_ErrorCode_" + code];
            // Other error kinds skip the server message and use the shared description.
            if (api.Kind is ApiErrorKind.Validation or ApiErrorKind.Unknown
                && api.FirstMessage is { Length: > 0 } message) return message;
        }
        return ApiErrors.Describe(ex, loc);
    }

    /// <summary>The select and the display map come from this list.</summary>
    public static readonly IReadOnlyList<string> PaymentMethods =
        ["cash", "card", "transfer", "zaincash", "fib", "qicard", "other"];

    /// <summary>Filter menu order.</summary>
    public static readonly IReadOnlyList<string> InvoiceStatuses = ["unpaid", "partial", "paid", "void"];

    public static readonly IReadOnlyList<string> InvoiceKinds =
        ["player_subscription", "course", "sale", "debt", "manual"];

    /// <summary>Error codes with a Billing_* display. Anything else travels verbatim.</summary>
    public static readonly IReadOnlyList<string> KnownErrorCodes =
        ["has_payments", "amount_exceeds_balance", "gym_suspended", "forbidden", "gym_required", "no_gym"];
}
