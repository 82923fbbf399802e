/*
 * Models one permission page as a tri-state select-all over its action rows. Each row invokes
 * Changed whenever its check state flips. The page's AllChecked counts only unlocked rows. Setting
 * AllChecked bulk-writes those rows with _syncing raised, so Refresh stays quiet until one final
 * notification, and then Touched fires.
 */
using System.Linq;
using ElmeRo.Core.Models;

namespace ElmeRo.Core.ViewModels.Members;

/// <summary>
/// 权限页的一条操作：勾选行 + “操作（name）”标签。
/// </summary>
public sealed partial class PermissionItemViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public PermissionItemViewModel(CatalogPermission permission, bool locked)
    {
        Permission = permission;
        IsLocked = locked;
    }

    public CatalogPermission Permission { get; }

    public string Name => Permission.Name;

    public string Action => Permission.Action;

    /// <summary>置灰行：不可选。</summary>
    public bool IsLocked { get; }

    public bool IsEnabled => !IsLocked;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _label = "";

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isChecked;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isVisible = true;

    /// <summary>勾选状态变化时的回调。</summary>
    internal System.Action<PermissionItemViewModel>? Changed { get; set; }

    /// <summary>
    /// Runs on every flip, including bulk writes from AllChecked, where the owning page's Syncing
    /// is true.
    /// </summary>
    partial void OnIsCheckedChanged(bool value) => Changed?.Invoke(this);
}

/// <summary>
/// 权限页：一个页面及其操作行。
/// </summary>
public sealed partial class PermissionPageViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _label = "";

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isVisible = true;

    /// <summary>
    /// True only while the AllChecked setter loops over rows, and read by Refresh and Syncing.
    /// </summary>
    private bool _syncing;

    public PermissionPageViewModel(CatalogPage page, System.Collections.Generic.IEnumerable<PermissionItemViewModel> items)
    {
        Page = page;
        Items = new System.Collections.ObjectModel.ObservableCollection<PermissionItemViewModel>(items);
    }

    public CatalogPage Page { get; }

    public System.Collections.ObjectModel.ObservableCollection<PermissionItemViewModel> Items { get; }

    /// <summary>
    /// 全选列的状态：行是否全部/部分/没有被勾选。中间态不能原样再选一次，所以点一次把全选定下来、再点才清空。
    /// 置灰行不参与切换。
    /// </summary>
    public bool? AllChecked
    {
        get
        {
            // Counts only unlocked rows, so locked rows do not affect the tri-state.
            var target = Items.Where(i => !i.IsLocked).ToList();
            var checkedCount = target.Count(i => i.IsChecked);
            if (checkedCount == 0)
            {
                return false;
            }
            // With 3 unlocked rows, 1 checked gives null and 3 gives true; no unlocked rows gives
            // checkedCount 0 and so false.
            return checkedCount == target.Count ? true : null;
        }
        set
        {
            var target = Items.Where(i => !i.IsLocked).ToList();
            // The assigned value is ignored: a partial or empty selection checks every unlocked
            // row, and a full one clears them all; with no unlocked rows All is true, so nothing
            // changes.
            var check = !target.All(i => i.IsChecked);
            _syncing = true;
            foreach (var item in target)
            {
                item.IsChecked = check;
            }
            _syncing = false;
            // The single notification for the whole batch, sent after _syncing drops back to
            // false.
            OnPropertyChanged(nameof(AllChecked));
            Touched?.Invoke();
        }
    }

    /// <summary>本页总开关被点过。</summary>
    internal System.Action? Touched { get; set; }

    /// <summary>刷新总开关（批量写入期间跳过）。</summary>
    internal void Refresh()
    {
        if (!_syncing)
        {
            OnPropertyChanged(nameof(AllChecked));
        }
    }

    /// <summary>是否正在批量写入本页行状态。</summary>
    internal bool Syncing => _syncing;
}
