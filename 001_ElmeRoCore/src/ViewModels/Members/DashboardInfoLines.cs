namespace ElmeRo.Core.ViewModels.Members;

/// <summary>
/// A labelled info-box line, pre-formatted in the active language.
/// <paramref name="Ltr"/> pins a value to left-to-right even inside a right-to-left list (e.g. for IBANs).
/// </summary>
public sealed record InfoLine(string Label, string Value, bool Ltr = false);

/// <summary>A subscription row in the user dashboard – dates pre-formatted.</summary>
public sealed record SubscriptionRowViewModel(string Card, string Start, string End, Badge Status);
