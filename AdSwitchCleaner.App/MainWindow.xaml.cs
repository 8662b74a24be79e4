/*
 * Scans the machine for ad-related switches, third-party startup entries and installed apps, and
 * shows them on four pages. From there the user can switch ads off, disable startups, open
 * uninstallers, manage the license and roll earlier changes back. On Loaded, RefreshAllAsync runs
 * the read-only scans and icon extraction on a worker thread, then the Bind* methods fill the
 * lists on the UI thread. Each changing action runs through RunSerializedOperationAsync so only
 * one runs at a time. Most of them end with a RefreshAllAsync call that shows their own result
 * message in place of the scan summary. The unfiltered row lists are kept in fields so that search
 * and filter controls re-filter without rescanning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AdSwitchCleaner.App.Helpers;
using AdSwitchCleaner.Core.Licensing;
using AdSwitchCleaner.Core.Models;
using AdSwitchCleaner.Core.Rules;
using AdSwitchCleaner.Core.Scanners;
using AdSwitchCleaner.Core.Services;

namespace AdSwitchCleaner.App
{
    /// <summary>
    /// Main Window (One-Time Purchase Edition)
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Built-in rule pack, loaded once. Its rules are handed to the registry switch service and
        /// used to map scan results back to rules in BindAdSwitchRows.
        /// </summary>
        private readonly LoadedRulePack _rulePack;
        /// <summary>
        /// The probe and the snapshot store are single instances shared by the scanner and the
        /// services built in the constructor.
        /// </summary>
        private readonly WindowsRegistryProbe _registryProbe;
        private readonly FullScanOrchestrator _orchestrator;
        private readonly SnapshotStore _snapshotStore;
        private readonly Ed25519LicenseService _licenseService;
        private readonly RegistrySwitchService _registrySwitchService;
        private readonly StartupManagerService _startupManagerService;
        private readonly AppUninstallerService _uninstallerService;

        // Serializes switching, restoring, uninstalling and license actions so only one runs at a time
        private readonly SemaphoreSlim _operationGate = new(1, 1);
        /// <summary>
        /// Re-entrancy flags for RefreshAllAsync. They are only touched on the UI thread (handlers
        /// and continuations after await), so they need no lock.
        /// </summary>
        private bool _isRefreshing;
        private bool _pendingRefresh;
        /// <summary>
        /// Whether the key input panel is expanded while activated. BindLicenseUi forces it to
        /// false whenever the license is not activated.
        /// </summary>
        private bool _licenseManageExpanded;

        // Preserve complete unfiltered lists for instant client-side searching & card filtering
        private List<AdSwitchRowVm> _allAdRows = new();
        /// <summary>
        /// Both cached lists are replaced wholesale on each bind. The Apply*Filter methods only
        /// derive views from them.
        /// </summary>
        private List<UninstallRowVm> _allUninstallRows = new();

        private ScanReport? _latestReport;
        /// <summary>
        /// Stays null until the first scan finishes, and after any scan where reading the
        /// fingerprint threw. BindLicenseUi and BtnCopyMachineCode_Click both check for null.
        /// </summary>
        private MachineFingerprint? _machineFingerprint;

        public MainWindow()
        {
            InitializeComponent();

            // The services are built in dependency order. The license service keeps its state in
            // the snapshot store's StateDirectory, and is then passed to every service whose
            // actions are gated by activation.
            _rulePack = RulePackLoader.LoadBuiltin();
            _registryProbe = new WindowsRegistryProbe();
            _orchestrator = new FullScanOrchestrator(_registryProbe);
            _snapshotStore = new SnapshotStore();
            _licenseService = new Ed25519LicenseService(_snapshotStore.StateDirectory);
            _registrySwitchService = new RegistrySwitchService(_registryProbe, _snapshotStore, _licenseService, _rulePack.Pack.Rules);
            _startupManagerService = new StartupManagerService(_snapshotStore, _licenseService);
            _uninstallerService = new AppUninstallerService(_licenseService);

            // Bound before any scan so the sidebar shows license and snapshot state at once. The
            // machine code shows its fallback text until the first refresh supplies a fingerprint.
            BindLicenseUi();
            BindSnapshotRows();

            // The first scan waits for Loaded so the window appears before the slow work starts.
            // RefreshAllAsync catches its own exceptions, so this async lambda does not throw.
            Loaded += async (_, _) => await RefreshAllAsync();
        }

        // ============================
        //  Core Asynchronous Execution
        // ============================

        private async Task RefreshAllAsync(string? preserveStatusMessage = null)
        {
            // A call that arrives during a refresh only sets the flag. The running loop then makes
            // one more pass, and any number of calls during one pass collapse into that single
            // extra pass.
            if (_isRefreshing)
            {
                _pendingRefresh = true;
                return;
            }

            _isRefreshing = true;
            try
            {
                // Example: Rescan is clicked mid-scan. Pass 1 finishes and sees _pendingRefresh
                // true, so pass 2 runs with the default scanning status text.
                do
                {
                    // Cleared at the start of each pass, so only requests that arrive during this
                    // pass cause another one.
                    _pendingRefresh = false;

                    if (preserveStatusMessage == null)
                    {
                        SetStatus("正在安全扫描本机广告开关、开机自启与已装软件...");
                    }

                    // All blocking work runs on the thread pool: the rule scan, startup
                    // enumeration, uninstall scan, icon extraction and fingerprint read. The
                    // results come back as one tuple for binding on the UI thread.
                    var (report, startups, startupIcons, apps, appIcons, fp) = await Task.Run(() =>
                    {
                        NativeIconExtractor.ClearCache();
                        var scan = _orchestrator.RunReadOnlyScan(_rulePack);
                        var boots = _startupManagerService.GetAllManagedStartups();

                        var installed = _uninstallerService.ScanUninstallableApps();

                        // Icon maps are keyed case-insensitively by the same ItemKey and AppId
                        // that the bind methods look up. A duplicate key keeps the last icon, and
                        // an entry can be null when extraction gives nothing.
                        var bootIconMap = new Dictionary<string, ImageSource?>(StringComparer.OrdinalIgnoreCase);
                        foreach (var bs in boots)
                        {
                            bootIconMap[bs.ItemKey] = NativeIconExtractor.TryExtractIcon(bs.ExecutablePath, 0);
                        }

                        var appIconMap = new Dictionary<string, ImageSource?>(StringComparer.OrdinalIgnoreCase);
                        foreach (var ai in installed)
                        {
                            appIconMap[ai.AppId] = NativeIconExtractor.TryExtractIcon(ai.IconPath, ai.IconIndex);
                        }

                        // A fingerprint failure is swallowed so the rest of the scan still binds.
                        // A null here shows the "cannot read" text and makes the copy button do
                        // nothing.
                        MachineFingerprint? localFp = null;
                        try
                        {
                            localFp = MachineFingerprintProvider.GetPrimaryFingerprint();
                        }
                        catch { }

                        return (scan, boots, bootIconMap, installed, appIconMap, localFp);
                    });

                    // After the await the code is back on the UI thread, so the fields and
                    // controls below can be set directly.
                    _latestReport = report;
                    _machineFingerprint = fp;

                    // Rebound here because the fingerprint for the machine-code text is only known
                    // after the scan.
                    BindLicenseUi();
                    BindEnvironmentUi(report.Environment);
                    BindAdSwitchRows(report);
                    BindStartupRows(startups, startupIcons);
                    BindUninstallRows(apps, appIcons);
                    BindSnapshotRows();

                    // A caller's message is shown on the first pass only and then cleared. Any
                    // extra pending pass shows the normal scan summary.
                    if (preserveStatusMessage != null)
                    {
                        SetStatus(preserveStatusMessage);
                        preserveStatusMessage = null;
                    }
                    else
                    {
                        // Counts high-risk and ad-promo apps. This is the same rule as
                        // TxtUninstallCount in BindUninstallRows, so the status bar and the badge
                        // agree.
                        var riskyAppCount = apps.Count(a => a.RiskLevel == AppRiskLevel.HighRiskBloatware || a.RiskLevel == AppRiskLevel.AdPromoWarning);
                        SetStatus($"扫描完成：发现 {report.Summary.RulesExplicitOn} 项明确开启的广告开关、{startups.Count(s => s.IsEnabled && !s.IsProtected)} 项第三方开机自启、{riskyAppCount} 款高危/含广告软件。");
                    }
                }
                while (_pendingRefresh);
            }
            catch (Exception ex)
            {
                // An exception from scanning or binding ends the whole loop. Lists bound before
                // the failure keep their new content, and the rest keep the previous pass's.
                SetStatus("扫描异常：" + ex.Message);
            }
            finally
            {
                // Reset in finally so a later call can start even after a failure. A leftover
                // _pendingRefresh is cleared at the top of that next loop.
                _isRefreshing = false;
            }
        }

        /// <summary>
        /// WaitAsync(0) only tries the gate and does not wait. A second action while one is running
        /// is rejected with a status message rather than queued. The action's own awaited
        /// RefreshAllAsync runs while the gate is still held.
        /// </summary>
        private async Task RunSerializedOperationAsync(Func<Task> action)
        {
            if (!await _operationGate.WaitAsync(0))
            {
                SetStatus("上一项操作正在执行中，请稍候...");
                return;
            }

            // Only these four buttons are disabled. Toggles and other buttons stay clickable, but
            // their work is refused by the gate check above.
            BtnRescan.IsEnabled = false;
            BtnDisableAllSafeAds.IsEnabled = false;
            BtnQuickRestore.IsEnabled = false;
            BtnRestoreAllPage.IsEnabled = false;

            try
            {
                await action();
            }
            catch (Exception ex)
            {
                SetStatus("操作异常：" + ex.Message);
                MessageBox.Show($"执行过程中发生异常：{ex.Message}", "错误提示", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnRescan.IsEnabled = true;
                BtnDisableAllSafeAds.IsEnabled = true;
                // Restore buttons are re-enabled only when the snapshot store still holds entries,
                // unlike the two buttons above.
                UpdateRestoreButtonsEnabledState();
                // Released last, in finally, so the gate is freed even after an exception and the
                // buttons are already reset.
                _operationGate.Release();
            }
        }

        // ============================
        //  Binder: Environments & Headers
        // ============================

        private void BindLicenseUi()
        {
            // Reads the service's current status on every call. The callers rely on this after
            // activating, deactivating or toggling the panel.
            var status = _licenseService.CurrentStatus;
            TxtMachineCode.Text = _machineFingerprint != null
                ? $"{_machineFingerprint.DisplayCode}  ({_machineFingerprint.SourceType})"
                : "无法读取本机硬件指纹";

            // Activated: show the ok badge and offer the collapsible key panel and the local
            // deactivate button.
            if (status.IsActivated)
            {
                SidebarLicenseTitle.Text = "已激活 · 买断专业版";
                SidebarLicenseTitle.Foreground = GetBrush("BadgeOkFgBrush");
                BannerUnactivated.Visibility = Visibility.Collapsed;

                TxtLicenseBadge.Text = "已激活";
                TxtLicenseBadge.Foreground = GetBrush("BadgeOkFgBrush");
                LicenseStatusBadge.Background = GetBrush("BadgeOkBgBrush");

                BtnToggleLicenseManage.Visibility = Visibility.Visible;
                BtnToggleLicenseManage.Content = _licenseManageExpanded ? "收起管理 ▴" : "管理密钥 ▾";
                PanelLicenseInputSection.Visibility = _licenseManageExpanded ? Visibility.Visible : Visibility.Collapsed;
                BtnDeactivateLocal.Visibility = Visibility.Visible;
            }
            else
            {
                // Reset so that, after a later activation, the key panel starts collapsed. While
                // not activated the input panel is always shown and the toggle is hidden.
                _licenseManageExpanded = false;
                SidebarLicenseTitle.Text = "未激活 · 预览模式";
                SidebarLicenseTitle.Foreground = GetBrush("BadgeWarnFgBrush");
                BannerUnactivated.Visibility = Visibility.Visible;

                TxtLicenseBadge.Text = "未激活";
                TxtLicenseBadge.Foreground = GetBrush("BadgeWarnFgBrush");
                LicenseStatusBadge.Background = GetBrush("BadgeWarnBgBrush");

                BtnToggleLicenseManage.Visibility = Visibility.Collapsed;
                PanelLicenseInputSection.Visibility = Visibility.Visible;
                BtnDeactivateLocal.Visibility = Visibility.Collapsed;
            }

            // Heading and detail text come straight from the license status in both branches.
            TxtLicenseHeading.Text = status.StatusTitle;
            TxtLicenseDetail.Text = status.DetailMessage;
        }


        private void BindEnvironmentUi(SystemEnvironmentInfo env)
        {
            var modeText = env.IsElevated ? "管理员模式" : "标准用户模式";
            SidebarOsInfo.Text = $"{env.OsCaption} ({env.BuildNumber})\n{modeText}";
        }

        // ============================
        //  Binder: Page 1 - Ad Switches
        // ============================

        private void BindAdSwitchRows(ScanReport report)
        {
            // Scan results carry only a RuleId, so the full rule is looked up here, ignoring case.
            // Two rules whose ids differ only by case would make ToDictionary throw.
            var ruleById = _rulePack.Pack.Rules.ToDictionary(r => r.RuleId, StringComparer.OrdinalIgnoreCase);
            var rows = new List<AdSwitchRowVm>();

            foreach (var result in report.RuleResults)
            {
                // Skip OS version not applicable items entirely for a clean layout
                if (result.EffectiveStatus == EffectiveStatus.NotApplicable) continue;
                // Results whose rule is not in the pack get no row.
                if (!ruleById.TryGetValue(result.RuleId, out var rule)) continue;

                bool isOn = result.EffectiveStatus == EffectiveStatus.AdSwitchOn;
                bool isOff = result.EffectiveStatus == EffectiveStatus.AdSwitchOff;
                bool isFailed = result.EffectiveStatus == EffectiveStatus.ReadFailed;

                // Four outcomes: on, off, read failed, and any other status (treated as not
                // explicitly configured). Each maps to its own label and badge colours.
                string statusLabel = isOn ? "广告开启中" :
                                      isOff ? "广告已关闭" :
                                      isFailed ? "读取失败" : "未显式配置（待确认）";

                Brush capsuleBg = isOn ? GetBrush("BadgeWarnBgBrush") :
                                  isOff ? GetBrush("BadgeOkBgBrush") :
                                  isFailed ? GetBrush("DangerBgBrush") : GetBrush("BadgeMutedBgBrush");

                Brush capsuleFg = isOn ? GetBrush("BadgeWarnFgBrush") :
                                  isOff ? GetBrush("BadgeOkFgBrush") :
                                  isFailed ? GetBrush("DangerFgBrush") : GetBrush("BadgeMutedFgBrush");

                // Checked = Ad Enabled; unconfigured items count as enabled, failed reads do not.
                bool swToggleAdEnabled = isOn || (!isOff && !isFailed);
                // Observe-only rules and failed reads are shown but cannot be switched.
                bool canToggle = result.RiskLevel != RiskLevel.ObserveOnly && !isFailed;

                // Example: a StatusReason "R" with an empty SideEffectNote gives "R". With note
                // "N" it gives "R  ·  提示：N".
                var sideEffectSubNote = string.IsNullOrWhiteSpace(result.SideEffectNote)
                    ? result.StatusReason
                    : result.StatusReason + "  ·  提示：" + result.SideEffectNote;

                rows.Add(new AdSwitchRowVm
                {
                    Rule = rule,
                    ScanResult = result,
                    Title = result.Title,
                    AppName = result.AppName,
                    Description = result.PlainDescription,
                    SubNote = sideEffectSubNote,
                    SubNoteVisibility = Visibility.Visible,
                    IsAdEnabled = swToggleAdEnabled,
                    CanToggle = canToggle,
                    StatusBadgeText = statusLabel,
                    BadgeBackground = capsuleBg,
                    BadgeForeground = capsuleFg
                });
            }

            // Descending on a bool puts rows that are explicitly on first. The stable ThenBy then
            // groups each half by category and keeps scan order within a category.
            _allAdRows = rows.OrderByDescending(r => r.ScanResult.EffectiveStatus == EffectiveStatus.AdSwitchOn).ThenBy(r => r.ScanResult.Category).ToList();

            // The badge uses the report's own count of explicitly-on rules, not the number of rows
            // built above.
            TxtAdsCount.Text = report.Summary.RulesExplicitOn.ToString();
            // Re-applies the current "only on" checkbox to the fresh rows, so a rescan keeps the
            // user's filter.
            ApplyAdFilter();

            ListBrowserProfiles.ItemsSource = report.BrowserProfiles;
        }

        private void ApplyAdFilter()
        {
            bool onlyOn = ChkOnlyAdsOn.IsChecked == true;
            // When the filter is off, the cached list itself becomes the ItemsSource.
            var filtered = onlyOn
                ? _allAdRows.Where(r => r.ScanResult.EffectiveStatus == EffectiveStatus.AdSwitchOn).ToList()
                : _allAdRows;

            ListAdSwitches.ItemsSource = filtered;
            EmptyAdsCard.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The empty-card hint depends on whether the filter caused the empty list or there are
            // simply no rows.
            TxtEmptyAdsHint.Text = onlyOn
                ? "当前筛选条件下没有处于开启状态的广告开关，取消勾选“只看开启中的广告”可查看全部开关。"
                : "当前系统环境下没有需要展示的广告开关项。";
        }

        // ============================
        //  Binder: Page 2 - Startup Items
        // ============================

        private void BindStartupRows(List<ManagedStartupItem> startups, Dictionary<string, ImageSource?> iconMap)
        {
            // One row per startup item, in service order. Badge colours, title, impact text and
            // technical note are all derived here.
            var rows = startups.Select(s =>
            {
                Brush bg, fg;
                // Badge colour priority is protected, then disabled, then high attention ("建议关闭"),
                // then everything else.
                if (s.IsProtected)
                {
                    bg = GetBrush("BadgeMutedBgBrush");
                    fg = GetBrush("BadgeMutedFgBrush");
                }
                else if (!s.IsEnabled)
                {
                    bg = GetBrush("BadgeOkBgBrush");
                    fg = GetBrush("BadgeOkFgBrush");
                }
                else if (s.Classification == StartupClassification.HighAttentionPromoOrAutoLaunch)
                {
                    bg = GetBrush("BadgeAmberBgBrush");
                    fg = GetBrush("BadgeAmberFgBrush");
                }
                else
                {
                    bg = GetBrush("BadgeLowRiskBgBrush");
                    fg = GetBrush("BadgeLowRiskFgBrush");
                }

                // Falls back to the raw entry name when there is no friendly name.
                string displayTitle = string.IsNullOrWhiteSpace(s.FriendlyDisplayName) ? s.Name : s.FriendlyDisplayName;
                // Impact text falls back in order: DisableImpactNote, then Note, then a fixed
                // generic sentence.
                string impactSummary = string.IsNullOrWhiteSpace(s.DisableImpactNote)
                    ? (s.Note ?? "可根据使用习惯决定是否开机自动启动。")
                    : s.DisableImpactNote;
                // When the shown title already is the entry name, only the command is shown.
                // Otherwise the name is added so the technical identity stays visible.
                string techNote = string.Equals(displayTitle, s.Name, StringComparison.OrdinalIgnoreCase)
                    ? s.Command
                    : $"启动项标识：{s.Name}  ·  {s.Command}";

                // A missing or null icon leaves AppIcon null, and the row's FallbackInitial is
                // there for that case.
                iconMap.TryGetValue(s.ItemKey, out var icon);

                return new StartupRowVm
                {
                    Item = s,
                    DisplayTitle = displayTitle,
                    SourceLabel = s.SourceLabel,
                    StatusBadge = s.StatusBadge,
                    ImpactSummary = impactSummary,
                    TechnicalNote = techNote,
                    AppIcon = icon,
                    FallbackInitial = GetFallbackInitial(displayTitle),
                    IsEnabled = s.IsEnabled,
                    CanToggle = s.CanToggleDirectly,
                    BadgeBackground = bg,
                    BadgeForeground = fg
                };
            }).ToList();

            ListStartups.ItemsSource = rows;
            EmptyStartupCard.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Only enabled, unprotected items are counted, the same rule used in the scan summary
            // message.
            TxtStartupCount.Text = startups.Count(s => s.IsEnabled && !s.IsProtected).ToString();
        }

        // ============================
        //  Binder: Page 3 - Uninstaller
        // ============================

        private void BindUninstallRows(List<UninstallableAppItem> apps, Dictionary<string, ImageSource?> iconMap)
        {
            // Builds the full uninstall row list once per scan. Filtering happens later in
            // ApplyUninstallFilter.
            _allUninstallRows = apps.Select(a =>
            {
                Brush riskBg, riskFg;
                switch (a.RiskLevel)
                {
                    case AppRiskLevel.HighRiskBloatware:
                        riskBg = GetBrush("BadgeHighRiskBgBrush");
                        riskFg = GetBrush("BadgeHighRiskFgBrush");
                        break;
                    case AppRiskLevel.AdPromoWarning:
                        riskBg = GetBrush("BadgeAmberBgBrush");
                        riskFg = GetBrush("BadgeAmberFgBrush");
                        break;
                    case AppRiskLevel.HardwareOrDriverCaution:
                        riskBg = GetBrush("BadgeHardwareBgBrush");
                        riskFg = GetBrush("BadgeHardwareFgBrush");
                        break;
                    default:
                        riskBg = GetBrush("BadgeLowRiskBgBrush");
                        riskFg = GetBrush("BadgeLowRiskFgBrush");
                        break;
                }

                // Example: badge "B" with tag "T" gives "B · T". Without a tag it gives just "B".
                var badgeText = string.IsNullOrWhiteSpace(a.CategoryTag)
                    ? a.RiskBadgeText
                    : $"{a.RiskBadgeText} · {a.CategoryTag}";

                bool hasWarning = !string.IsNullOrWhiteSpace(a.CautionWarning);

                iconMap.TryGetValue(a.AppId, out var appIcon);

                return new UninstallRowVm
                {
                    Item = a,
                    DisplayName = a.DisplayName,
                    VersionText = string.IsNullOrWhiteSpace(a.DisplayVersion)
                        ? a.SourceLabel
                        : $"v{a.DisplayVersion} · {a.SourceLabel}",
                    RiskBadgeText = badgeText,
                    RiskBadgeBackground = riskBg,
                    RiskBadgeForeground = riskFg,
                    CautionWarningText = hasWarning ? $"⚠ {a.CautionWarning}" : string.Empty,
                    CautionWarningVisibility = hasWarning ? Visibility.Visible : Visibility.Collapsed,
                    GuidanceNote = a.GuidanceNote ?? string.Empty,
                    ActionButtonText = a.LaunchMode == UninstallLaunchMode.SystemSettingsFallback ? "在系统设置中卸载" : "打开卸载程序",
                    AppIcon = appIcon,
                    FallbackInitial = GetFallbackInitial(a.DisplayName)
                };
            }).ToList();

            TxtUninstallCount.Text = apps.Count(a => a.RiskLevel == AppRiskLevel.HighRiskBloatware || a.RiskLevel == AppRiskLevel.AdPromoWarning).ToString();

            ApplyUninstallFilter();
        }

        private void ApplyUninstallFilter()
        {
            // Null-conditional reads let this run before the controls exist. A missing box counts
            // as an empty keyword and an unchecked filter.
            var keyword = TxtSearchApps?.Text?.Trim() ?? string.Empty;
            bool onlyBloatware = ChkOnlyBloatware?.IsChecked == true;

            IEnumerable<UninstallRowVm> filtered = _allUninstallRows;

            if (onlyBloatware)
            {
                // The risk filter runs first, then the keyword. Both are lazy and are evaluated
                // once by ToList below.
                filtered = filtered.Where(x => x.Item.RiskLevel == AppRiskLevel.HighRiskBloatware || x.Item.RiskLevel == AppRiskLevel.AdPromoWarning);
            }

            if (!string.IsNullOrWhiteSpace(keyword))
            {
                // The trimmed keyword matches display name, publisher or category tag, ignoring
                // case. A null publisher or tag never matches.
                filtered = filtered.Where(x =>
                    x.DisplayName.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                    (x.Item.Publisher?.Contains(keyword, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (x.Item.CategoryTag?.Contains(keyword, StringComparison.OrdinalIgnoreCase) ?? false));
            }

            var list = filtered.ToList();
            ListUninstallApps.ItemsSource = list;

            // An empty result picks its title and hint from whether a keyword was typed and
            // whether the risk-only filter is on.
            if (list.Count == 0)
            {
                EmptyUninstallCard.Visibility = Visibility.Visible;
                if (!string.IsNullOrWhiteSpace(keyword))
                {
                    TxtEmptyUninstallTitle.Text = "没找到这个软件";
                    TxtEmptyUninstallHint.Text = onlyBloatware
                        ? $"当前勾选了“仅看高危流氓 / 含广告软件”，未匹配到“{keyword}”；取消勾选可搜索全部常规软件。"
                        : $"没有匹配“{keyword}”的已安装软件，请检查拼写或清空搜索词。";
                }
                else
                {
                    TxtEmptyUninstallTitle.Text = "未发现高危流氓或含广告软件";
                    TxtEmptyUninstallHint.Text = "取消勾选“仅看高危流氓 / 含广告软件”可查看全部已安装的常规软件。";
                }
            }
            else
            {
                EmptyUninstallCard.Visibility = Visibility.Collapsed;
            }
        }

        // ============================
        //  Binder: License & Snapshots
        // ============================

        private void BindSnapshotRows()
        {
            // A strict load is used so an unreadable state file blocks restoring rather than
            // showing a partial history.
            var (loaded, stateFile, loadError) = _snapshotStore.TryLoadStrict();
            if (!loaded)
            {
                ListSnapshots.ItemsSource = Array.Empty<SnapshotRowVm>();
                // A "!" badge and zero count disable both restore buttons until a later successful
                // load.
                TxtSnapshotCount.Text = "!";
                TxtEmptySnapshotsTitle.Text = "快照记录读取失败";
                TxtEmptySnapshotsHint.Text = $"为保护历史记录，已暂停还原（原因：{loadError}）。";
                CardNoSnapshots.Visibility = Visibility.Visible;
                UpdateRestoreButtonsEnabledState(0);
                return;
            }

            var rows = new List<SnapshotRowVm>();

            // Registry snapshots come first, newest first, then startup snapshots, newest first.
            // The two groups are not interleaved by time.
            foreach (var snap in stateFile.RegistrySnapshots.OrderByDescending(x => x.LastModifiedAt))
            {
                // Says whether a rollback will rewrite an original value or remove a value that
                // did not exist before.
                var origDesc = snap.ValueExistedBefore
                    ? $"原值={snap.OriginalRawValue} ({snap.OriginalValueKind})"
                    : "原本无此值（还原时将精准移除）";

                rows.Add(new SnapshotRowVm
                {
                    Kind = "registry",
                    Id = snap.SnapshotId,
                    Title = $"[广告开关] {snap.DisplayTitle}",
                    Detail = $"修改时间：{snap.LastModifiedAt.ToLocalTime():yyyy-MM-dd HH:mm:ss}  ·  {origDesc}  ·  最后写入={snap.LastWrittenRawValue}"
                });
            }

            foreach (var snap in stateFile.DisabledStartups.OrderByDescending(x => x.DisabledAt))
            {
                rows.Add(new SnapshotRowVm
                {
                    Kind = "startup",
                    Id = snap.ItemKey,
                    Title = $"[开机自启] {snap.ValueName}",
                    Detail = $"禁用时间：{snap.DisabledAt.ToLocalTime():yyyy-MM-dd HH:mm:ss}  ·  原命令：{snap.OriginalCommand}"
                });
            }

            ListSnapshots.ItemsSource = rows;
            TxtSnapshotCount.Text = rows.Count.ToString();
            TxtEmptySnapshotsTitle.Text = "暂无可还原的修改";
            TxtEmptySnapshotsHint.Text = "当前电脑保持原始状态；后续每次关闭广告或开机自启都会在这里留下还原快照。";
            CardNoSnapshots.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            UpdateRestoreButtonsEnabledState(rows.Count);
        }

        /// <summary>
        /// With no count given, the store is re-read through GetSnapshotCount.
        /// </summary>
        private void UpdateRestoreButtonsEnabledState(int? knownCount = null)
        {
            bool hasAny = (knownCount ?? GetSnapshotCount()) > 0;
            BtnQuickRestore.IsEnabled = hasAny;
            BtnRestoreAllPage.IsEnabled = hasAny;
        }

        /// <summary>
        /// Total of registry snapshots plus disabled startup records.
        /// </summary>
        private int GetSnapshotCount()
        {
            var file = _snapshotStore.LoadForDisplay();
            return file.RegistrySnapshots.Count + file.DisabledStartups.Count;
        }

        // ============================
        //  Atomic Event Handlers: Page 1 - Ad Switches
        // ============================

        private async void AdToggle_Click(object sender, RoutedEventArgs e)
        {
            // The Tag carries the row view model, so the handler knows which rule the checkbox
            // belongs to.
            if (sender is not CheckBox cb || cb.Tag is not AdSwitchRowVm vm) return;

            // Click fires after the checkbox has toggled, so IsChecked is already the state the
            // user wants (checked means ads on).
            bool desiredAdOn = cb.IsChecked == true;

            // Requires valid license for direct operations; otherwise reverts and routes to Activation Panel
            if (!_licenseService.IsActivated)
            {
                // SetCurrentValue puts the checkbox back to the scanned state without removing any
                // binding on IsChecked.
                cb.SetCurrentValue(CheckBox.IsCheckedProperty, vm.IsAdEnabled);
                PromptActivation();
                return;
            }

            await RunSerializedOperationAsync(async () =>
            {
                // The registry write runs on the thread pool while the UI thread awaits it.
                var result = await Task.Run(() => _registrySwitchService.SetAdSwitchState(vm.Rule, desiredAdOn));
                if (!result.Success)
                {
                    // On failure the checkbox is reverted at once. The refresh below rebinds all
                    // rows anyway.
                    cb.SetCurrentValue(CheckBox.IsCheckedProperty, vm.IsAdEnabled);
                    MessageBox.Show(result.Message, "操作提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                await RefreshAllAsync(result.Message);
            });
        }

        private async void BtnDisableAllSafeAds_Click(object sender, RoutedEventArgs e)
        {
            // Requires valid license for direct operations; prompt activation if not activated
            if (!_licenseService.IsActivated)
            {
                PromptActivation();
                return;
            }

            // Targets rules that are Safe, allowed to auto-disable and currently explicitly on.
            // They come from the unfiltered list of the last scan, not the visible filtered list.
            var targets = _allAdRows
                .Where(r => r.Rule.RiskLevel == RiskLevel.Safe && r.Rule.CanAutoDisable && r.ScanResult.EffectiveStatus == EffectiveStatus.AdSwitchOn)
                .ToList();

            if (targets.Count == 0)
            {
                SetStatus("当前没有处于开启状态的安全广告开关。");
                return;
            }

            var confirm = MessageBox.Show(
                $"即将关闭 {targets.Count} 项明确开启的安全系统广告开关。\n\n所有修改前都会自动保存原值快照，随时可在「密钥与还原」里一键复原。是否继续？",
                "一键关闭广告开关", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes) return;

            await RunSerializedOperationAsync(async () =>
            {
                var failures = new List<string>();
                var okCount = 0;

                // Targets are switched one by one on a single worker thread. okCount and failures
                // are only read after the await, so there is no concurrent access.
                await Task.Run(() =>
                {
                    foreach (var target in targets)
                    {
                        var r = _registrySwitchService.SetAdSwitchState(target.Rule, desiredAdOn: false);
                        if (r.Success) okCount++;
                        else failures.Add($"· {target.Title}：{r.Message}");
                    }
                });

                // The summary is shown in the status bar through RefreshAllAsync. The dialog
                // appears only when some items failed.
                var summary = $"批量关闭完成：成功 {okCount} 项，失败 {failures.Count} 项（均已自动留存还原快照）。";
                if (failures.Count > 0)
                {
                    MessageBox.Show(summary + "\n\n失败明细：\n" + string.Join("\n", failures), "部分项目未关闭", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                await RefreshAllAsync(summary);
            });
        }

        // ============================
        //  Atomic Event Handlers: Page 2 - Startup Items
        // ============================

        private async void StartupToggle_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox cb || cb.Tag is not StartupRowVm vm) return;

            // Checked means the startup entry should be enabled.
            bool desiredEnabled = cb.IsChecked == true;

            // Switching off requires activation; turning on is always allowed
            if (!desiredEnabled && !_licenseService.IsActivated)
            {
                cb.SetCurrentValue(CheckBox.IsCheckedProperty, vm.IsEnabled);
                PromptActivation();
                return;
            }

            await RunSerializedOperationAsync(async () =>
            {
                // A failed result reverts the checkbox, and the refresh then rebinds the list from
                // fresh data.
                var result = await Task.Run(() => _startupManagerService.SetStartupEnabled(vm.Item, desiredEnabled));
                if (!result.Success)
                {
                    cb.SetCurrentValue(CheckBox.IsCheckedProperty, vm.IsEnabled);
                    MessageBox.Show(result.Message, "开机自启提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                await RefreshAllAsync(result.Message);
            });
        }

        // ============================
        //  Atomic Event Handlers: Page 3 - Uninstaller
        // ============================

        private async void BtnUninstallApp_Click(object sender, RoutedEventArgs e)
        {
            // This is the only action here that needs activation and shows no dialog beforehand
            // for ordinary apps beyond the confirmation below.
            if (sender is not Button btn || btn.Tag is not UninstallRowVm vm) return;

            if (!_licenseService.IsActivated)
            {
                PromptActivation();
                return;
            }

            // The stronger warning needs both the hardware/driver risk level and a non-empty
            // warning text.
            bool isHardwareCritical = vm.Item.RiskLevel == AppRiskLevel.HardwareOrDriverCaution && !string.IsNullOrWhiteSpace(vm.Item.CautionWarning);

            bool isSystemAppsPage = vm.Item.LaunchMode == UninstallLaunchMode.SystemSettingsFallback;
            string actionPrefix = isSystemAppsPage ? "在 Windows「已安装的应用」中查看并卸载" : "打开官方卸载程序以卸载";

            var confirmMsg = isHardwareCritical
                ? $"⚠ 重要提醒：{vm.Item.CautionWarning}\n\n「{vm.DisplayName}」属于硬件或驱动配套组件，确认要继续{actionPrefix}吗？"
                : $"确定要{actionPrefix}「{vm.DisplayName}」吗？";

            var imgType = isHardwareCritical ? MessageBoxImage.Warning : MessageBoxImage.Question;

            // For hardware-critical items the default button is No, so pressing Enter cancels.
            var confirm = MessageBox.Show(confirmMsg, isSystemAppsPage ? "打开系统应用管理" : "打开卸载程序确认", MessageBoxButton.YesNo, imgType, 
                isHardwareCritical ? MessageBoxResult.No : MessageBoxResult.Yes);

            if (confirm != MessageBoxResult.Yes) return;

            await RunSerializedOperationAsync(async () =>
            {
                // The row's button stays disabled while the uninstaller launches, on top of the
                // gate's global disabling.
                btn.IsEnabled = false;
                SetStatus("正在打开「" + vm.DisplayName + "」的卸载程序，请在弹出窗口中确认卸载...");
                try
                {
                    // Awaited directly, not through Task.Run, since the service already exposes an
                    // async launch.
                    var result = await _uninstallerService.LaunchUninstallAsync(vm.Item);
                    if (!result.Success)
                    {
                        MessageBox.Show(result.Message, "卸载提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    await RefreshAllAsync(result.Message);
                }
                finally
                {
                    btn.IsEnabled = true;
                }
            });
        }

        private async void BtnActivateKey_Click(object sender, RoutedEventArgs e)
        {
            // The key text is read on the UI thread before the gated work moves to the thread
            // pool.
            var keyText = TxtLicenseKeyInput.Text;
            await RunSerializedOperationAsync(async () =>
            {
                SetStatus("正在验证 Ed25519 数字签名与本机硬件指纹...");
                var status = await Task.Run(() => _licenseService.ActivateWithKey(keyText));
                if (status.IsActivated)
                {
                    // On success the key box is cleared and the management panel collapsed before
                    // the UI is rebound.
                    _licenseManageExpanded = false;
                    TxtLicenseKeyInput.Clear();
                }
                BindLicenseUi();
                SetStatus(status.IsActivated ? $"激活成功！{status.StatusTitle}" : $"激活失败：{status.DetailMessage}");
                MessageBox.Show(status.DetailMessage, status.StatusTitle, MessageBoxButton.OK,
                    status.IsActivated ? MessageBoxImage.Information : MessageBoxImage.Warning);
            });
        }

        private async void BtnDeactivateLocal_Click(object sender, RoutedEventArgs e)
        {
            await RunSerializedOperationAsync(async () =>
            {
                // Deactivation triggers no rescan. Only the license area and the status bar are
                // updated.
                var result = await Task.Run(() => _licenseService.DeactivateLocal());
                BindLicenseUi();
                SetStatus(result.Message);
                if (!result.Success) MessageBox.Show(result.Message, "清除激活失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            });
        }

        private void BtnToggleLicenseManage_Click(object sender, RoutedEventArgs e)
        {
            // Only flips the expansion flag. BindLicenseUi ignores it while not activated.
            _licenseManageExpanded = !_licenseManageExpanded;
            BindLicenseUi();
        }

        private void BtnCopyMachineCode_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when no fingerprint has been read.
            if (_machineFingerprint != null)
            {
                Clipboard.SetText(_machineFingerprint.DisplayCode);
                SetStatus("已复制本机机器码：" + _machineFingerprint.DisplayCode);
            }
        }

        private async void BtnRestoreSingle_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not SnapshotRowVm vm) return;

            await RunSerializedOperationAsync(async () =>
            {
                var result = await Task.Run(() =>
                {
                    // The Kind set in BindSnapshotRows decides between a registry rollback by
                    // snapshot id and re-enabling a startup entry.
                    if (vm.Kind == "registry")
                    {
                        return _registrySwitchService.RollbackRegistrySnapshot(vm.Id);
                    }
                    else
                    {
                        // Restore disabled startup: find the managed item and enable it
                        var items = _startupManagerService.GetAllManagedStartups();
                        // Startup items are enumerated again and matched by ItemKey, ignoring
                        // case, so the current entry is re-enabled.
                        var target = items.FirstOrDefault(s => string.Equals(s.ItemKey, vm.Id, StringComparison.OrdinalIgnoreCase));
                        if (target == null)
                            return new OperationResult(false, "未找到对应的自启项备份。");
                        return _startupManagerService.SetStartupEnabled(target, true);
                    }
                });

                if (!result.Success)
                {
                    MessageBox.Show(result.Message, "还原提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                await RefreshAllAsync(result.Message);
            });
        }

        private async void BtnRestoreAll_Click(object sender, RoutedEventArgs e)
        {
            // The count is checked before confirming, outside the gate, so the dialog can show how
            // many records will be restored.
            var snapshotCount = GetSnapshotCount();
            if (snapshotCount == 0)
            {
                UpdateRestoreButtonsEnabledState(0);
                SetStatus("暂无可还原的修改。");
                return;
            }

            var confirm = MessageBox.Show($"确定要一键还原全部 {snapshotCount} 条修改记录（包括广告开关和开机自启）吗？", "一键还原确认", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            await RunSerializedOperationAsync(async () =>
            {
                var results = await Task.Run(() =>
                {
                    var combined = new List<OperationResult>();
                    // Registry rollbacks run first, then startup restores, and their results are
                    // combined into one list for the summary.
                    combined.AddRange(_registrySwitchService.RollbackAllRegistrySnapshots());
                    combined.AddRange(_startupManagerService.RestoreAllDisabledStartups());
                    return combined;
                });

                // Every result counts once: successes in ok, and the rest listed with their
                // messages in the warning dialog.
                var ok = results.Count(r => r.Success);
                var failures = results.Where(r => !r.Success).Select(r => "· " + r.Message).ToList();
                var summary = $"一键还原完成：成功 {ok} 项，失败/冲突 {failures.Count} 项。";
                if (failures.Count > 0)
                {
                    MessageBox.Show(summary + "\n\n未自动还原原因：\n" + string.Join("\n", failures), "部分项目未还原", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                await RefreshAllAsync(summary);
            });
        }

        // ============================
        //  UI Helpers & Interactions
        // ============================

        private void NavTab_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire while InitializeComponent is still building the window, before the
            // panels exist, so the handler returns early then.
            if (PanelAds == null) return;

            // Each panel's visibility follows its own nav button, so exactly the checked tab's
            // panel is visible.
            PanelAds.Visibility = NavAds.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PanelStartup.Visibility = NavStartup.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PanelUninstall.Visibility = NavUninstall.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PanelLicense.Visibility = NavLicense.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

            if (NavAds.IsChecked == true)
            {
                PageHeaderTitle.Text = "广告源头开关";
                PageHeaderSubtitle.Text = "关闭对应开关后立即生效，所有修改均自动留存快照，可随时恢复原状。";
            }
            else if (NavStartup.IsChecked == true)
            {
                PageHeaderTitle.Text = "开机自启管理";
                PageHeaderSubtitle.Text = "直观展示应用图标与中文名，关闭前写清影响；系统安全与驱动组件已锁定保护。";
            }
            else if (NavUninstall.IsChecked == true)
            {
                PageHeaderTitle.Text = "软件卸载管理";
                PageHeaderSubtitle.Text = "按高危流氓、含广告推广、常规软件和硬件/驱动警示清晰分级，点击打开对应官方卸载程序。";
            }
            else if (NavLicense.IsChecked == true)
            {
                PageHeaderTitle.Text = "正版授权与一键还原";
                PageHeaderSubtitle.Text = "查看当前授权状态，以及随时查看或一键撤销历史修改记录。";
                // The license page reloads snapshots each time it is opened, so changes made since
                // the last scan are listed.
                BindSnapshotRows();
            }
        }

        private static string GetFallbackInitial(string? text)
        {
            // Example: "  chrome" is trimmed to "chrome" and gives "C". A null or blank name gives
            // the fixed fallback character.
            if (string.IsNullOrWhiteSpace(text)) return "应";
            return text.Trim()[0].ToString().ToUpperInvariant();
        }

        private void PromptActivation()
        {
            // Checking the license tab is what switches the visible page. NavTab_Checked shows
            // panels from the nav buttons' IsChecked.
            NavLicense.IsChecked = true;
            SetStatus("请先输入授权密钥激活软件，即可自由开关广告、自启和打开卸载程序。");
        }
        private void BtnGoActivate_Click(object sender, RoutedEventArgs e) { NavLicense.IsChecked = true; }

        /// <summary>
        /// Not gated. If a scan is already running, RefreshAllAsync's pending flag folds this click
        /// into it.
        /// </summary>
        private async void BtnRescan_Click(object sender, RoutedEventArgs e) => await RefreshAllAsync();
        private void ChkOnlyAdsOn_Changed(object sender, RoutedEventArgs e) => ApplyAdFilter();
        private void UninstallFilter_Changed(object sender, RoutedEventArgs e) => ApplyUninstallFilter();
        private void TxtSearchApps_TextChanged(object sender, TextChangedEventArgs e) => ApplyUninstallFilter();

        /// <summary>
        /// These two open the system settings pages and need no activation or gate.
        /// </summary>
        private void BtnOpenWinStartup_Click(object sender, RoutedEventArgs e) => StartupManagerService.OpenWindowsStartupSettings();
        private void BtnOpenWinApps_Click(object sender, RoutedEventArgs e) => AppUninstallerService.OpenWindowsInstalledAppsSettings();

        private void SetStatus(string msg) => TxtStatusMessage.Text = msg;
        /// <summary>
        /// Brushes come from application-level resources by key. ResourceDictionary returns null
        /// for an unknown key, so the cast then yields a null brush.
        /// </summary>
        private Brush GetBrush(string key) => (Brush)Application.Current.Resources[key];
    }
}
