using System;
using System.Collections.Generic;
using System.ComponentModel;
using ElmeRo.Core.Localization;

namespace ElmeRo.Core.ViewModels.Content;

/// <summary>The localized validation messages of a form, one per field or the panel-level key ("").</summary>
/// <remarks>
/// RESX keys are resolved lazily, so every error remembers its arguments and resolves on access:
/// switching language re-localizes any message still shown. Views bind <c>[field]</c> for the field
/// itself (empty when it is valid).
/// </remarks>
public sealed class FieldErrors : INotifyPropertyChanged
{
    private readonly ILocalizer _loc;
    private readonly Dictionary<string, Func<string>> _errors = new();

    public FieldErrors(ILocalizer loc)
    {
        _loc = loc;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The current message for <paramref name="field"/> (null/empty when it is valid).</summary>
    public string? this[string field] => _errors.TryGetValue(field, out var resolve) ? resolve() : null;

    /// <summary>True while any field (or the panel itself) is invalid.</summary>
    public bool Any => _errors.Count > 0;

    /// <summary>The invalid fields.</summary>
    public IReadOnlyCollection<string> Fields => _errors.Keys;

    /// <summary>Sets or clears a field's localized error (<c>null</c> = valid).</summary>
    public void Set(string field, string? key, params object[] args)
    {
        // A null key removes the entry, so the field counts as valid and the indexer returns null.
        if (key is null) _errors.Remove(field);
        else _errors[field] = () => args.Length == 0 ? _loc[key] : _loc.Format(key, args);
        Changed();
    }

    /// <summary>Sets an already-localized message (a server rejection relayed verbatim).</summary>
    public void SetText(string field, string text)
    {
        // Server text is kept as sent and is never translated.
        _errors[field] = () => text;
        Changed();
    }

    /// <summary>Clears every error.</summary>
    public void Clear()
    {
        // An empty set raises no change notification.
        if (_errors.Count == 0) return;
        _errors.Clear();
        Changed();
    }

    /// <summary>Re-resolves the messages in the (possibly new) language.</summary>
    public void Refresh() => Changed();

    private void Changed()
    {
        // "Item[]" tells bindings that every indexer value may have changed, so each [field]
        // binding reads again.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Any)));
    }
}
