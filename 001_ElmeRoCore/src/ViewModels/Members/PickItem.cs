namespace ElmeRo.Core.ViewModels.Members;

/// <summary>
/// 下拉/检索框项：对应 Session 里的 label 与 VM 传参值。
/// </summary>
public sealed partial class PickItem(string value, string label) : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// Fixed at construction; only the label can change and raise notifications.
    /// </summary>
    public string Value { get; } = value;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _label = label;

    /// <summary>
    /// Controls that show an item as text display its current label.
    /// </summary>
    public override string ToString() => Label;
}
