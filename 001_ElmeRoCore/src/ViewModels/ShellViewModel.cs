using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ElmeRo.Core.Api;
using ElmeRo.Core.Auth;
using ElmeRo.Core.Localization;
using ElmeRo.Core.Navigation;
using ElmeRo.Core.Platform;
using ElmeRo.Core.Settings;

namespace ElmeRo.Core.ViewModels;

/// <summary>
/// Host cửa sổ chính: sidebar điều hướng nhóm + thanh trên + trang hiện tại.
/// Điều hướng trả về màn hình ngoài shell (đăng nhập, chọn gym) thì đi qua
/// <see cref="Navigation.INavigator"/> — shell này chỉ lo phần <strong>bên trong</strong>.
/// </summary>
public sealed partial class ShellViewModel : ViewModelBase
{
    private readonly ISessionContext _session;
    private readonly IAuthService _auth;
    private readonly ISettingsStore _settings;
    private readonly IThemeService _theme;
    private readonly IPageFactory _pages;
    private readonly INavigator _navigator;

    /// <summary>Trang đang hiển thị trong vùng nội dung.</summary>
    [ObservableProperty] private object? _currentPage;
    /// <summary>Mục điều hướng đang được chọn.</summary>
    [ObservableProperty] private NavItemViewModel? _selectedItem;
    /// <summary>Sidebar đang thu gọn (chỉ còn biểu tượng).</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SidebarToggleText))]
    private bool _isSidebarCollapsed;
    /// <summary>Đang ở chế độ offline.</summary>
    [ObservableProperty] private bool _isOffline;
    /// <summary>
    /// Changing this flag re-queries LogoutCommand's CanExecute, so the command is disabled while a
    /// logout is in flight and cannot run twice at once.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(LogoutCommand))]
    private bool _isSigningOut;

    public ShellViewModel(
        ISessionContext session,
        IAuthService auth,
        ILocalizer loc,
        ISettingsStore settings,
        IThemeService theme,
        FeatureFlags flags,
        IPageFactory pages,
        INavigator navigator,
        bool offline = false) : base(loc)
    {
        _session = session;
        _auth = auth;
        _settings = settings;
        _theme = theme;
        _pages = pages;
        _navigator = navigator;
        IsOffline = offline;

        IsV2 = flags.IsV2;
        Role = session.Current?.Role;
        // Nhóm đặc biệt — hồ sơ cá nhân: bên ngoài sidebar, ghim dưới cùng.
        ProfileItem = NavCatalog.Allows(NavCatalog.Profile, Role, flags.IsV2)
            ? new NavItemViewModel(NavCatalog.Profile)
            : null;
        // This assigns the backing field directly, so no change notification is raised during
        // construction. The stored value comes back as it was saved, and nothing is written to
        // settings.
        _isSidebarCollapsed = settings.Current.SidebarCollapsed;
        Sections = new ObservableCollection<NavSectionViewModel>(NavCatalog.For(Role, flags.IsV2)
            .Select(s => new NavSectionViewModel(
                s.Key,
                s.Items.Select(i => new NavItemViewModel(i)))));
        // Labels must be set before the first navigation, because PageTitle reads
        // SelectedItem.Label.
        Translate();

        // Dispose removes this handler again.
        _session.Changed += OnSessionChanged;

        // Vào thẳng mục đầu tiên thay vì một trang trống.
        var first = AllItems.FirstOrDefault();
        if (first is not null)
        {
            Navigate(first);
        }
    }

    /// <summary>
    /// Mục điều hướng riêng đặt ở chân menu (hồ sơ) — <see langword="null"/> nếu vai
    /// hiện tại không được dùng. Tách ra khỏi <see cref="Sections"/>
    /// vì nó không thuộc nhóm nào và phải ghim dưới cùng.
    /// </summary>
    public NavItemViewModel? ProfileItem { get; }

    /// <summary>Có nút hồ sơ riêng ở chân menu hay không.</summary>
    public bool HasProfile => ProfileItem is not null;

    /// <summary>Mở hồ sơ cá nhân.</summary>
    [RelayCommand]
    private void OpenProfile()
    {
        if (ProfileItem is not null)
        {
            Navigate(ProfileItem);
        }
    }

    private void OnSessionChanged(object? sender, EventArgs e)
    {
        // These values are computed from the session, so they must be re-raised whenever it
        // changes.
        OnPropertyChanged(nameof(UserName));
        OnPropertyChanged(nameof(GymName));
        OnPropertyChanged(nameof(Initials));
        OnPropertyChanged(nameof(RoleLabel));
    }

    private void OnPageNavigationRequested(object? sender, PageRequest request)
    {
        if (!NavigateTo(request.Key)) return;
        // The argument is given to whatever CurrentPage is after NavigateTo, and only if that page
        // implements IAcceptsArgument.
        if (request.Argument is not null && CurrentPage is IAcceptsArgument accepts)
        {
            accepts.Apply(request.Argument);
        }
    }

    /// <summary>Vai trò đang đăng nhập. <c>null</c> = không nhận được danh tính.</summary>
    public Role? Role { get; }

    /// <summary>Gateway v2 đã bật.</summary>
    public bool IsV2 { get; }

    /// <summary>Các nhóm điều hướng.</summary>
    public ObservableCollection<NavSectionViewModel> Sections { get; }

    /// <summary>Mọi mục, phẳng — dùng để tìm trang theo từ khóa.</summary>
    public IEnumerable<NavItemViewModel> AllItems => Sections.SelectMany(s => s.Items);

    /// <summary>Tên của người đang đăng nhập.</summary>
    public string UserName => _session.Current?.User.Name ?? "";

    /// <summary>Phòng tập đang thao tác — <c>null</c> nếu không có.</summary>
    public string? GymName => _session.Current?.User.Gym?.Name;

    /// <summary>Hai chữ cái đầu (hoặc chữ đầu) của tên.</summary>
    public string Initials
    {
        get
        {
            var parts = UserName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Example: "nguyen van an" gives "NV", "an" gives "A", and an empty or all-space name
            // gives "?". Runs of spaces are ignored because empty entries are removed.
            return parts.Length switch
            {
                0 => "?",
                1 => parts[0][..1].ToUpperInvariant(),
                _ => (parts[0][..1] + parts[1][..1]).ToUpperInvariant(),
            };
        }
    }

    /// <summary>Vai trò viết sẵn bằng ngôn ngữ giao diện đang chọn — rỗng nếu không có vai trò.</summary>
    public string RoleLabel => (_session.Current?.RealRole ?? Role) is { } role
        ? Loc[$"Role_{role.ToString().ToLowerInvariant()}"]
        : "";

    /// <summary>Có thể đổi phòng tập không.</summary>
    public bool CanSwitchGym => _auth.CanSwitchGym;

    /// <summary>
    /// Bỏ phòng tập đang chọn rồi mở lại shell — không cần đăng xuất.
    /// Trang đang sửa dở thì hỏi trước khi thoát.
    /// </summary>
    [RelayCommand]
    private void SwitchGym()
    {
        if (!CanSwitchGym) return;
        // The guard is checked before the gym is cleared, so declining keeps both the current gym
        // and the current page.
        if (CurrentPage is ILeaveGuard guard && !guard.ConfirmLeave()) return;
        // Passing null clears the chosen gym before the shell is reopened.
        _auth.PickGym(null);
        _navigator.ShowShell(false);
    }

    /// <summary>Tên ứng dụng trên thanh trên.</summary>
    public string Title => Loc["AppName"];

    /// <summary>Nhãn nút đổi ngôn ngữ — hiển thị tên ngôn ngữ <b>sẽ chuyển sang</b>.</summary>
    public string LanguageButtonText => Loc["OtherLanguageName"];

    /// <summary>Tiêu đề của trang đang chọn.</summary>
    public string PageTitle => SelectedItem?.Label ?? "";

    partial void OnSelectedItemChanged(NavItemViewModel? value) => OnPropertyChanged(nameof(PageTitle));

    /// <summary>Từ khóa tìm trang trên menu. Rỗng = hiện tất cả.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMenuSearch), nameof(MenuSearchIsEmpty))]
    private string _menuSearch = "";

    partial void OnMenuSearchChanged(string value) => ApplyMenuSearch();

    /// <summary>Có đang lọc hay không.</summary>
    public bool HasMenuSearch => !string.IsNullOrWhiteSpace(MenuSearch);

    /// <summary>Lọc xong mà không còn mục nào — UI hiện "không có trang phù hợp".</summary>
    public bool MenuSearchIsEmpty => HasMenuSearch && AllItems.All(i => !i.IsVisible);

    /// <summary>
    /// Bật/tắt hiển thị từng mục theo từ khóa. Khớp theo tên đã dịch <i>hiện tại</i>.
    /// </summary>
    private void ApplyMenuSearch()
    {
        var key = MenuSearch.Trim();
        foreach (var section in Sections)
        {
            foreach (var item in section.Items)
            {
                // The key is trimmed, so "  gym " matches like "gym". An empty key shows every
                // item. Matching is case-insensitive under the current culture.
                item.IsVisible = key.Length == 0
                    || item.Label.Contains(key, StringComparison.CurrentCultureIgnoreCase);
            }
            // A section with no visible items is hidden entirely.
            section.IsVisible = section.Items.Any(i => i.IsVisible);
        }
        // This is raised explicitly because item visibility changes do not pass through the
        // MenuSearch setter.
        OnPropertyChanged(nameof(MenuSearchIsEmpty));
    }

    /// <summary>Xóa ô tìm, hiện lại tất cả.</summary>
    [RelayCommand]
    private void ClearMenuSearch() => MenuSearch = "";

    /// <summary>Mở trang khớp đầu tiên — cho gõ xong bấm Enter thay vì phải nhìn lại danh sách.</summary>
    [RelayCommand]
    private void OpenFirstMenuMatch()
    {
        if (!HasMenuSearch) return;
        var first = AllItems.FirstOrDefault(i => i.IsVisible);
        if (first is null) return;
        Navigate(first);
        // The search is cleared after navigating, which makes every item visible again.
        MenuSearch = "";
    }

    /// <summary>Nhãn cho nút thu gọn/mở sidebar.</summary>
    public string SidebarToggleText => IsSidebarCollapsed ? Loc["SidebarExpand"] : Loc["SidebarCollapse"];

    /// <summary>
    /// Điều hướng tới một mục — kiểm tra <see cref="ILeaveGuard"/> của trang đang
    /// rời trước, để không bỏ mất dữ liệu đang nhập dở.
    /// </summary>
    [RelayCommand]
    public void Navigate(NavItemViewModel? item)
    {
        // Bấm đúng mục đang chọn mà trang vẫn còn đó thì không làm gì; nếu trang
        // đã mất thì bấm lại cùng mục sẽ tạo lại trang.
        if (item is null || (ReferenceEquals(item, SelectedItem) && CurrentPage is not null)) return;
        // Declining here leaves the selection, the flags and the current page exactly as they
        // were.
        if (CurrentPage is ILeaveGuard guard && !guard.ConfirmLeave()) return;

        foreach (var section in Sections)
        {
            foreach (var other in section.Items)
            {
                // Selection is exclusive across every section. Passing an item from outside
                // Sections clears the selection on all section items.
                other.IsSelected = ReferenceEquals(other, item);
            }
        }
        // Hồ sơ không nằm trong Sections nên phải bật/tắt chọn riêng.
        if (ProfileItem is not null)
        {
            ProfileItem.IsSelected = ReferenceEquals(ProfileItem, item);
        }

        // SelectedItem changes before CurrentPage. OnSelectedItemChanged therefore raises
        // PageTitle while the old page is still in place.
        SelectedItem = item;
        // Gỡ đăng ký trên trang cũ trước khi tạo trang mới, rồi mới dọn trang cũ.
        var oldPage = CurrentPage;
        // All three handlers are unsubscribed from the old page before the new one is created. The
        // old page is disposed only after CurrentPage points to the replacement, so nothing is
        // disposed while it is still on screen.
        if (oldPage is INavigationSource oldSrc) oldSrc.NavigateRequested -= OnPageNavigateRequested;
        if (oldPage is IOpensPages oldOpens) oldOpens.OpenPage -= OnOpenPage;
        if (oldPage is IRequestsNavigation oldRequests) oldRequests.NavigationRequested -= OnPageNavigationRequested;
        CurrentPage = _pages.Create(item.Item);
        if (CurrentPage is INavigationSource src) src.NavigateRequested += OnPageNavigateRequested;
        if (CurrentPage is IOpensPages opens) opens.OpenPage += OnOpenPage;
        if (CurrentPage is IRequestsNavigation requests) requests.NavigationRequested += OnPageNavigationRequested;
        (oldPage as IDisposable)?.Dispose();
    }

    /// <summary>Trang con yêu cầu điều hướng theo key.</summary>
    private void OnPageNavigateRequested(object? sender, string key)
    {
        NavigateTo(key);
    }

    /// <summary>Mở một trang con theo key.</summary>
    private void OnOpenPage(object? sender, string key)
    {
        NavigateTo(key);
    }

    /// <summary>
    /// Mở một mục theo key — tra trong menu, rồi tới hồ sơ cá nhân.
    /// <b>false</b> khi key không có trong cả hai, hoặc khi trang đang mở không cho rời đi.
    /// </summary>
    public bool NavigateTo(string key)
    {
        var item = AllItems.FirstOrDefault(i => i.Key == key);
        // Hồ sơ cá nhân ghim dưới sidebar (xem ProfileItem) — chọn cũng phải mở được.
        item ??= ProfileItem is not null && ProfileItem.Key == key ? ProfileItem : null;
        if (item is null) return false;
        Navigate(item);
        return ReferenceEquals(SelectedItem, item);
    }

    /// <summary>Thu gọn/mở sidebar. Trạng thái được lưu lại qua khởi động.</summary>
    [RelayCommand]
    private void ToggleSidebar()
    {
        IsSidebarCollapsed = !IsSidebarCollapsed;
        // The setting is saved on every toggle so the state survives a restart.
        _settings.Current.SidebarCollapsed = IsSidebarCollapsed;
        _settings.Save();
    }

    /// <summary>Đổi ngôn ngữ giữa tiếng Ả Rập và tiếng Anh rồi lưu.</summary>
    [RelayCommand]
    private void ToggleLanguage()
    {
        // Any language other than "ar" switches to "ar", and "ar" switches to "en".
        var next = Loc.Language == "ar" ? "en" : "ar";
        // The choice is saved before SetLanguage applies it.
        _settings.Current.Language = next;
        _settings.Save();
        Loc.SetLanguage(next);
    }

    /// <summary>Chuyển giữa nền sáng và nền tối, lưu lại qua khởi động.</summary>
    [RelayCommand]
    private void ToggleTheme()
    {
        // The next mode is derived from the theme service's current state rather than from
        // settings.
        var next = _theme.IsDark ? ThemeMode.Light : ThemeMode.Dark;
        _theme.Apply(next);
        _settings.Current.Theme = next;
        _settings.Save();
    }

    private bool CanLogout() => !IsSigningOut;

    /// <summary>
    /// Đăng xuất: hỏi <see cref="ILeaveGuard"/> của trang đang mở trước, gọi
    /// <see cref="Auth.IAuthService.LogoutAsync"/> rồi quay về màn hình đăng nhập.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanLogout))]
    private async Task LogoutAsync()
    {
        // The guard is asked before any state changes. If the user declines, the session and
        // IsSigningOut are left as they were.
        if (CurrentPage is ILeaveGuard guard && !guard.ConfirmLeave()) return;

        IsSigningOut = true;
        try
        {
            await _auth.LogoutAsync();
        }
        finally
        {
            // The flag is reset even if LogoutAsync throws. In that case the exception propagates
            // and ShowLogin is never reached.
            IsSigningOut = false;
        }
        // The login screen is shown only after LogoutAsync has completed without throwing.
        _navigator.ShowLogin();
    }

    /// <summary>Dịch lại tiêu đề nhóm và nhãn các mục theo ngôn ngữ hiện tại.</summary>
    private void Translate()
    {
        foreach (var section in Sections)
        {
            section.Title = Loc[$"Nav_Section_{section.Key}"];
            foreach (var item in section.Items)
            {
                item.Label = Loc[$"Nav_{item.Key}"];
            }
        }

        if (ProfileItem is not null)
        {
            ProfileItem.Label = Loc[$"Nav_{ProfileItem.Key}"];
        }
        // Matching runs against translated labels, so the filter is reapplied after a language
        // change.
        ApplyMenuSearch();
    }

    protected override void OnLanguageChanged()
    {
        Translate();
        // Nhãn tổng hợp phía dưới (tiêu đề trang, vai trò) giữ nguyên trị tại thời điểm
        // tính — phải báo đổi riêng, nếu không đổi ngôn ngữ xong vẫn bám ngôn ngữ cũ.
        OnPropertyChanged(nameof(PageTitle));
        OnPropertyChanged(nameof(RoleLabel));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(LanguageButtonText));
        OnPropertyChanged(nameof(SidebarToggleText));
    }

    public override void Dispose()
    {
        _session.Changed -= OnSessionChanged;
        // Only the current page's NavigationRequested subscription is removed here, before the
        // page is disposed.
        if (CurrentPage is IRequestsNavigation requests) requests.NavigationRequested -= OnPageNavigationRequested;
        (CurrentPage as IDisposable)?.Dispose();
        base.Dispose();
    }
}
