using CommunityToolkit.Mvvm.ComponentModel;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Overview;
using ElmeRo.Core.Statistics;

namespace ElmeRo.Core.ViewModels.Statistics;

/// <summary>
/// 即将到期 / 已到期的一条会员记录。
/// </summary>
public sealed partial class ExpiringItemViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit generates an observable IsRenewing property from this field, so the view can
    /// follow a renewal while it runs.
    /// </summary>
    [ObservableProperty]
    private bool _isRenewing;

    /// <summary>
    /// 用一条到期会员记录构建其视图模型。
    /// </summary>
    /// <param name="row">
    /// 到期会员记录。
    /// </param>
    /// <param name="loc">
    /// 国际化。
    /// </param>
    public ExpiringItemViewModel(ExpiringRow row, ILocalizer loc)
    {
        this.Row = row;

        string dash = loc["Dash"];

        this.Name = string.IsNullOrWhiteSpace(row.Player.Name) ? dash : row.Player.Name;
        // The row's own phone wins; the member's phone is used only when the row's phone is null
        // or whitespace. Phone may still end up null or empty, and HasPhone reports that.
        this.Phone = string.IsNullOrWhiteSpace(row.Phone) ? row.Player.Phone : row.Phone;
        // The null-forgiving operator is sound here because IsNullOrWhiteSpace returns true for a
        // null Card, so that branch is never taken.
        this.CardName = string.IsNullOrWhiteSpace(row.Card?.Name) ? dash : row.Card!.Name;
        this.ExpiresText = StatsDates.DisplayDate(row.ExpiresAt, dash);

        // 剩余 0 天或更少时单独给一句「今日到期」，避免「还剩 0 天」。
        this.DaysLeftText = row.DaysLeft <= 0
                ? loc["Stats_EndsToday"]
                : loc.Format("Stats_DaysLeft", Formatters.Number(row.DaysLeft));

        // DaysLeft of 1 or less, including zero and negative values, is red; 2 or 3 is orange; 4 or
        // more is yellow.
        this.Tone = row.DaysLeft <= 1
                ? DaysLeftTone.Red
                : row.DaysLeft <= 3 ? DaysLeftTone.Orange : DaysLeftTone.Yellow;
    }

    /// <summary>
    /// 到期会员记录。
    /// </summary>
    public ElmeRo.Core.Statistics.ExpiringRow Row { get; }

    /// <summary>
    /// 姓名--未填写时显示为「—」。
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// 本记录的联系电话--会员本身的电话为后备。
    /// </summary>
    public string? Phone { get; }

    /// <summary>
    /// 是否有联系电话。
    /// </summary>
    public bool HasPhone => !string.IsNullOrEmpty(this.Phone);

    /// <summary>
    /// 会员卡名称--缺失时显示为「—」。
    /// </summary>
    public string CardName { get; }

    /// <summary>
    /// 「有效期至 2025/06/30」。
    /// </summary>
    public string ExpiresText { get; }

    /// <summary>
    /// 「剩 3 天」/「今日到期」。
    /// </summary>
    public string DaysLeftText { get; }

    /// <summary>
    /// 剩余天数的色调。
    /// </summary>
    public DaysLeftTone Tone { get; }

    /// <summary>
    /// 是否可续期。
    /// </summary>
    public bool CanRenew => this.Row.CanRenew;
}
