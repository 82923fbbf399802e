namespace ElmeRo.Core.Finance;

/// <summary>
/// The finance create/edit forms’ rules — each returns a <i>translation key</i>,
/// not a string, so the UI maps the key to its resource.
/// </summary>
public static class FinanceRules
{
    public const int DetailsMax = 255;

    public static FieldError? DebtDetails(string? details)
    {
        // Only the trimmed text counts against the limit, so padding spaces don't make it too
        // long.
        var t = (details ?? "").Trim();
        if (t.Length == 0) return new FieldError("Fin_Debts_V_DetailsRequired");
        return t.Length > DetailsMax ? new FieldError("Fin_Debts_V_DetailsMax", DetailsMax) : null;
    }

    /// <summary>
    /// These rules return null on success despite the non-nullable return type, so callers must
    /// still check for null.
    /// </summary>
    public static FieldError DebtPlayer(int? playerId) =>
        playerId is not null ? null! : new FieldError("Fin_Debts_V_PlayerRequired");

    public static FieldError DebtAmount(string? text)
    {
        var n = Amounts.Parse(text);
        if (n is null) return new FieldError("Fin_Debts_V_PriceRequired");
        return n <= 0 ? new FieldError("Fin_Debts_V_PricePositive") : null!;
    }

    public static FieldError PayPlayer(int? playerId) =>
        playerId is not null ? null! : new FieldError("Fin_Pays_V_PlayerRequired");

    public static FieldError PayDebt(int? debtId) =>
        debtId is not null ? null! : new FieldError("Fin_Pays_V_DebtRequired");

    /// <summary>
    /// A repayment may not exceed the debt’s remaining balance.
    /// </summary>
    public static FieldError PayAmount(string? text, decimal? remaining)
    {
        var n = Amounts.Parse(text);
        if (n is null) return new FieldError("Fin_Pays_V_PriceRequired");
        if (n <= 0) return new FieldError("Fin_Pays_V_PricePositive");
        // A null remaining means no upper limit; a repayment equal to the remaining is allowed.
        if (remaining is { } cap && n > cap)
            return new FieldError("Fin_Pays_V_PriceMax", Overview.Formatters.Number(remaining));
        return null!;
    }

    public static FieldError? PayNotes(string? notes) =>
        (notes ?? "").Trim().Length > DetailsMax ? new("Fin_Pays_V_DetailsMax", DetailsMax) : null;

    /// <summary>The transaction form’s details rule — its message wording differs
    /// from the debt form’s, so it has its own key.</summary>
    public static FieldError? LedgerDetails(string? details)
    {
        var t = (details ?? "").Trim();
        if (t.Length == 0) return new FieldError("Fin_Ledger_E_DetailsRequired");
        return t.Length > DetailsMax ? new FieldError("Fin_Ledger_E_TooLong", DetailsMax) : null;
    }

    public static FieldError? LedgerPrice(string? text)
    {
        // Blank input gets the required message; anything else that is not a positive number gets
        // the invalid message.
        if (string.IsNullOrWhiteSpace(text)) return new FieldError("Fin_Ledger_E_PriceRequired");
        var n = Amounts.Parse(text);
        // A zero or negative amount is reported as invalid here, not as a separate positive-only
        // error.
        if (n is not null and > 0) return null;
        return new FieldError("Fin_Ledger_E_PriceInvalid");
    }
}
