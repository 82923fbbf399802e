using CommunityToolkit.Mvvm.ComponentModel;

namespace ElmeRo.Core.ViewModels.Billing;

/// <summary>Один вариант выбора (тариф, период, способ оплаты) с признаком «выбран».
/// <paramref name="icon"/> — имя ресурса иконки карточки или <c>null</c> — без иконки.</summary>
public sealed partial class ChoiceViewModel(string key, string label, Action<ChoiceViewModel>? onSelected = null, string? icon = null)
    : ObservableObject
{
    /// <summary>
    /// Key stays fixed while Label can change, so selection and lookups should match on Key.
    /// </summary>
    public string Key { get; } = key;
    public string? Icon { get; } = icon;

    [ObservableProperty] private string _label = label;
    [ObservableProperty] private bool _isSelected;

    /// <summary>
    /// Only selection raises the callback; deselecting is silent, so a group handler can clear the
    /// other options without re-entering.
    /// </summary>
    partial void OnIsSelectedChanged(bool value)
    {
        if (value) onSelected?.Invoke(this);
    }

    /// <summary>
    /// Returns the label so controls that display items through ToString show the option text.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>Строка подтверждения: левая подпись и значение; <paramref name="LeftToRight"/> — для
/// чисел и цен; <paramref name="Strong"/> и <paramref name="Tone"/> — для строки «к оплате».</summary>
public sealed record InfoRow(string Label, string Value, bool LeftToRight = false, bool Strong = false, string? Tone = null);

/// <summary>Статистическая плитка: крупное значение и подпись под ним — реквизиты оплаты.</summary>
public sealed record InfoTile(string Label, string Value, string Icon, string Accent);

/// <summary>Плашка-бейдж статуса с семантическим тоном (<c>success</c>/<c>warning</c>/<c>error</c>/
/// <c>info</c>/<c>muted</c>) — заглавные статусы документов и заказов.</summary>
public sealed record Badge(string Text, string Tone);
