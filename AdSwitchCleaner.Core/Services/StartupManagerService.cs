/*
 * Lists, disables and restores logon autostart entries that are stored as string values in the
 * HKCU and HKLM Run keys. GetAllManagedStartups reads the live values through ReadRunKey, labels
 * each one with Classify and GetDisplayDetails, and merges in the backups held by SnapshotStore so
 * that removed entries still appear. SetStartupEnabled checks the protected flag and the allowed
 * Run path, checks the license gate only when disabling, and then calls DisableStartup or
 * EnableStartup. Both of these run inside SnapshotStore.ExecuteLocked and match items to backups
 * by the case-insensitive ItemKey that ReadRunKey builds, so an entry can be restored only after
 * it has been disabled and backed up.
 */
using System.Security.Principal;
using AdSwitchCleaner.Core.Models;
using AdSwitchCleaner.Core.Scanners;
using Microsoft.Win32;

namespace AdSwitchCleaner.Core.Services;

/// <summary>
/// 首页「开机自启」开关清单 + 一键关闭/恢复（核心需求：开机自启为要点，轻量化省资源）。
/// - 枚举 HKCU/HKLM Run 下所有用户级项（带来源标签、是否双视图命中）
/// - 系统保护项（安全/音频/反作弊/驱动）硬编码防误关，开关置灰且提示原因
/// - 关闭前把原始命令/值类型写入快照备份；关闭动作收敛在本服务单一入口
/// - 恢复：读快照中的原始备份 PUT 回 Run，恢复成败并存，不破坏既有快照
///
/// 注：此处处理 Run 键（run-on-logon）；任务计划程序的自启与「任务管理器」里手动禁用的状态
/// 仍由用户在系统设置中处理；恢复成败会提示并在「一键恢复」时建议同步到启动项设置。
/// </summary>
public sealed class StartupManagerService
{
    /// <summary>
    /// These two paths differ only in letter case, and every comparison against them is
    /// OrdinalIgnoreCase, so either string matches either hive.
    /// </summary>
    private const string HkcuRunSubKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string HklmRunSubKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>硬编码保护清单：名称/命令路径特征命中即置灰，保护系统安全、音频、反作弊、驱动组件。</summary>
    private static readonly string[] ProtectedNames = new[]
    {
        "SecurityHealth", "WindowsDefender", "RtkAudUService", "ACE-Tray"
    };

    /// <summary>
    /// Each fragment is matched as a case-insensitive substring anywhere in the command, so any
    /// command that points into one of these folders is locked.
    /// </summary>
    private static readonly string[] ProtectedCommandPaths = new[]
    {
        "\\Windows\\System32\\SecurityHealthSystray.exe",
        "\\Windows\\System32\\DriverStore\\",
        "\\AntiCheatExpert\\"
    };

    /// <summary>高关注类型（任务推送/弹窗提醒）关键词，分类展示优先级高于第三方。</summary>
    private static readonly string[] HighAttentionKeywords = new[]
    {
        "360Desktop", "HaloDesktop", "masterwallpaper", "MiniPage", "Popup", "Promote", "WpsUpdate", "QuarkUpdater", "MicrosoftEdgeAutoLaunch"
    };

    /// <summary>
    /// GetDisplayDetails takes the first rule in array order that matches. Rules with MatchPrefix
    /// set match any value name that starts with Name, and the others need an exact
    /// case-insensitive match.
    /// </summary>
    private static readonly StartupDisplayRule[] StartupDisplayRules =
    {
        new("MicrosoftEdgeAutoLaunch", "Edge 浏览器开机后台启动", "关闭后，开机时不会预加载 Edge，可节省内存，首次打开 Edge 可能稍慢。", true),
        new("QuarkUpdater", "夸克自动更新组件", UpdaterImpact, true),
        new("GoogleUpdater", "Chrome 自动更新组件", UpdaterImpact, true),
        new("GoogleUpdate", "Chrome 自动更新组件", UpdaterImpact, true),
        new("WpsUpdate", "WPS 自动更新组件", UpdaterImpact, true),
        new("360Desktop", "360 桌面助手", "关闭后，桌面整理和推荐提醒不会随开机加载，打开桌面助手后可继续使用。"),
        new("HaloDesktop", "360 桌面助手", "关闭后，桌面整理和推荐提醒不会随开机加载，打开桌面助手后可继续使用。"),
        new("masterwallpaper", "大师壁纸", "关闭后，开机时不会自动切换壁纸或加载动态壁纸，打开大师壁纸后可继续使用。"),
        new("QQNT", "QQ", "关闭后，QQ 不会随开机启动，打开 QQ 后才会接收新消息提醒。"),
        new("Steam", "Steam 游戏平台", "关闭后，Steam 不会随开机启动，游戏下载和更新会等到你打开 Steam 后再继续。"),
        new("Gemini", "Gemini 桌面启动器", "关闭后，Gemini 启动器不会随开机打开，需要时可手动打开。"),
        new("CrossPet", "CrossPet 桌面宠物", "关闭后，桌面宠物不会随开机出现，打开 CrossPet 后会重新显示。"),
    };

    /// <summary>
    /// MatchPrefix defaults to false, so a rule built with three arguments matches only the exact
    /// value name.
    /// </summary>
    private sealed record StartupDisplayRule(
        string Name,
        string DisplayName,
        string Impact,
        bool MatchPrefix = false);

    /// <summary>
    /// This is the single backup store shared by enumeration, disable and restore. The license gate
    /// is consulted only before a disable.
    /// </summary>
    private readonly SnapshotStore _snapshotStore;
    private readonly ILicenseGate _licenseGate;

    /// <summary>
    /// A const is compiled in as a literal, so the static rule table above can use it even though
    /// it is declared further down.
    /// </summary>
    private const string UpdaterImpact = "关闭后，开机时不会自动检查更新，需要时可手动打开软件检查更新。";

    public StartupManagerService(SnapshotStore snapshotStore, ILicenseGate licenseGate)
    {
        _snapshotStore = snapshotStore;
        _licenseGate = licenseGate;
    }

    /// <summary>
    /// 枚举所有开机自启用户项（含 HKCU + HKLM 双视图 + 快照中已关闭的备份项）。
    /// </summary>
    public List<ManagedStartupItem> GetAllManagedStartups()
    {
        var map = new Dictionary<string, ManagedStartupItem>(StringComparer.OrdinalIgnoreCase);

        // On a 64-bit OS the HKCU key is read through the 64-bit view. On a 32-bit OS every read
        // uses the 32-bit view.
        var runView = Environment.Is64BitOperatingSystem
            ? RegistryViewKind.Registry64
            : RegistryViewKind.Registry32;
        ReadRunKey(RegistryHiveKind.HKCU, runView, HkcuRunSubKey, "当前用户自启", map);
        // On a 64-bit OS both HKLM views are read separately. Because the view is part of the
        // ItemKey, one value name found in both views yields two list items.
        if (Environment.Is64BitOperatingSystem)
        {
            ReadRunKey(RegistryHiveKind.HKLM, RegistryViewKind.Registry64, HklmRunSubKey, "本机自启 (64位)", map);
            ReadRunKey(RegistryHiveKind.HKLM, RegistryViewKind.Registry32, HklmRunSubKey, "本机自启 (32位)", map);
        }
        else
        {
            ReadRunKey(RegistryHiveKind.HKLM, RegistryViewKind.Registry32, HklmRunSubKey, "本机自启", map);
        }

        // Backups are merged after the live reads so that they can find and annotate items that
        // already exist in the map.
        var snapshot = _snapshotStore.LoadForDisplay();
        foreach (var disabled in snapshot.DisabledStartups)
        {
            // A backup whose value is live again keeps the live item, which stays enabled, and
            // only changes its badge and note. The backup record itself is kept, so a later
            // disable reuses it.
            if (map.TryGetValue(disabled.ItemKey, out var existing))
            {
                map[disabled.ItemKey] = existing with
                {
                    StatusBadge = "已被软件重新添加",
                    Note = "此前已关闭，但软件更新/启动后重新写入了开机自启，可再次关闭。"
                };
            }
            else
            {
                // Without a live match the item is rebuilt from the backup alone. It is marked
                // disabled and togglable, and it is never flagged protected, even when Classify
                // returns the protected class.
                var classification = Classify(disabled.ValueName, disabled.OriginalCommand);
                var (friendlyName, exePath, impact) = GetDisplayDetails(disabled.ValueName, disabled.OriginalCommand, classification);
                map[disabled.ItemKey] = new ManagedStartupItem
                {
                    ItemKey = disabled.ItemKey,
                    Name = disabled.ValueName,
                    FriendlyDisplayName = friendlyName,
                    ExecutablePath = exePath,
                    DisableImpactNote = impact,
                    Command = disabled.OriginalCommand,
                    SourceLabel = disabled.SourceLabel,
                    Hive = disabled.Hive,
                    View = disabled.View,
                    SubKey = disabled.SubKey,
                    ValueKind = disabled.OriginalValueKind,
                    IsEnabled = false,
                    IsProtected = false,
                    CanToggleDirectly = true,
                    RequiresAdmin = disabled.Hive == RegistryHiveKind.HKLM,
                    Classification = classification,
                    StatusBadge = "已移除 Run 启动项",
                    Note = $"已于 {disabled.DisabledAt.ToLocalTime():MM-dd HH:mm} 关闭（已备份原命令，滑动可随时恢复）。"
                };
            }
        }

        // Sort buckets are high-attention 0, general 1 and protected 2, with ties ordered by value
        // name. For example, a protected item sorts after every other item, whatever its name.
        return map.Values
            .OrderBy(i => i.IsProtected ? 2 : (i.Classification == StartupClassification.HighAttentionPromoOrAutoLaunch ? 0 : 1))
            .ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// 关闭或恢复一个 Run 启动项。
    /// 核心需求：用户可见——所有操作结果必须给视觉反馈，失败时其余状态（备份/快照）不被污染。
    /// </summary>
    public OperationResult SetStartupEnabled(ManagedStartupItem item, bool enable)
    {
        // This check uses the flag carried on the item passed in, so it relies on items coming
        // from GetAllManagedStartups.
        if (item.IsProtected)
        {
            return new OperationResult(false, $"「{item.Name}」属于系统安全或核心驱动组件，已锁定保护禁止关闭。", false);
        }

        // 构造时已由枚举器固定，这里再做一次防御性校验（防误操作/后续扩展）
        if (!IsAllowedRunTarget(item.Hive, item.SubKey))
        {
            return new OperationResult(false, "安全拦截：目标路径不在允许的开机自启 Run 注册表范围内。", false);
        }

        // 关闭（停用自启）需已授权；恢复（重新开启）不受授权限制。
        if (!enable && !_licenseGate.IsActivated)
        {
            return new OperationResult(false, "请先在「密钥与一键还原」页面输入有效授权密钥解锁开关控制功能。", false);
        }

        // Disable is chosen when enable is false. No other method in this class calls
        // DisableStartup.
        return enable ? EnableStartup(item) : DisableStartup(item);
    }

    /// <summary>
    /// 批量恢复所有已关闭的 Run 启动项（仅用于「一键恢复」路径）。
    /// </summary>
    public List<OperationResult> RestoreAllDisabledStartups()
    {
        // Batch restore uses the strict load. If it fails, one failure result is returned and
        // nothing in the registry is touched.
        var (loaded, snapshot, error) = _snapshotStore.TryLoadStrict();
        if (!loaded)
        {
            return [new OperationResult(false, $"读取自启备份失败：{error}", false)];
        }

        // Each backup gets its own EnableStartup call, and a failure on one does not stop the
        // others. The results list keeps the backup order.
        var backups = snapshot.DisabledStartups.ToList();
        var results = new List<OperationResult>(backups.Count);
        foreach (var snap in backups)
        {
            // EnableStartup reads only ItemKey, plus Name for its not-found message, from this
            // item. The values it restores come from the backup it looks up again under the lock.
            var item = new ManagedStartupItem
            {
                ItemKey = snap.ItemKey,
                Name = snap.ValueName,
                Command = snap.OriginalCommand,
                SourceLabel = snap.SourceLabel,
                Hive = snap.Hive,
                View = snap.View,
                SubKey = snap.SubKey,
                ValueKind = snap.OriginalValueKind,
                IsEnabled = false,
                IsProtected = false,
                CanToggleDirectly = true,
                RequiresAdmin = snap.Hive == RegistryHiveKind.HKLM,
                Classification = StartupClassification.GeneralThirdParty,
                StatusBadge = "已移除 Run 启动项"
            };
            results.Add(EnableStartup(item));
        }

        return results;
    }

    public static void OpenWindowsStartupSettings()
    {
        // Opens the startup apps page in Windows Settings. UseShellExecute is required to launch a
        // URI scheme instead of an executable file.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:startupapps") { UseShellExecute = true });
    }

    /// <summary>
    /// Under the snapshot lock this method saves a backup when none exists, deletes the Run value,
    /// and then reopens the key read-only to confirm the value is gone.
    /// </summary>
    private OperationResult DisableStartup(ManagedStartupItem item)
    {
        try
        {
            return _snapshotStore.ExecuteLocked(state =>
            {
                // 必须在锁内：避免并发关闭同一项时重复写入备份
                var existingBackup = state.DisabledStartups.FirstOrDefault(
                    d => string.Equals(d.ItemKey, item.ItemKey, StringComparison.OrdinalIgnoreCase));
                // An existing backup for this ItemKey is kept as is, so disabling an item that
                // software re-added never overwrites the first saved command. The value kind is
                // the one ReadRunKey found, and EnableStartup writes it back with that kind.
                if (existingBackup is null)
                {
                    // 写入前先落盘备份（含原始值类型），失败则不动注册表；同步落盘必须成功
                    // （核心需求：备份值与恢复值一致）
                    state.DisabledStartups.Add(new DisabledStartupSnapshot
                    {
                        ItemKey = item.ItemKey,
                        ValueName = item.Name,
                        OriginalCommand = item.Command,
                        OriginalValueKind = item.ValueKind,
                        SourceLabel = item.SourceLabel,
                        Hive = item.Hive,
                        View = item.View,
                        SubKey = item.SubKey,
                        UserSid = WindowsIdentity.GetCurrent().User?.Value ?? string.Empty,
                        DisabledAt = DateTimeOffset.Now
                    });
                    // The backup is saved before any registry write, so a failed save returns here
                    // with the Run value untouched.
                    var (saved, saveError) = _snapshotStore.TrySaveAndSync(state);
                    if (!saved)
                    {
                        return (false, new OperationResult(false,
                            $"「{item.Name}」已停止操作：关闭前的快照备份未能落盘（{saveError}），注册表未被改动。", false));
                    }
                }

                // Without admin rights, HKLM throws here. The value is then still in place, so a
                // backup added above is dropped again and the state is saved without it.
                try
                {
                    // The hive and view come from the item, so the delete targets the same view
                    // the item was enumerated from.
                    using var hiveKey = RegistryKey.OpenBaseKey(
                        item.Hive == RegistryHiveKind.HKLM ? RegistryHive.LocalMachine : RegistryHive.CurrentUser,
                        MapView(item.View));
                    // 与 Enable 对称：无权限（HKLM）会抛 UnauthorizedAccessException。
                    using var key = hiveKey.CreateSubKey(item.SubKey, true)
                        ?? throw new IOException($"无法打开注册表键：{item.SubKey}");
                    // A value that is already missing is not an error here. The verification step
                    // below then reports it as removed.
                    key.DeleteValue(item.Name, throwOnMissingValue: false);
                }
                catch (Exception ex)
                {
                    if (existingBackup is null)
                    {
                        state.DisabledStartups.RemoveAll(d => string.Equals(d.ItemKey, item.ItemKey, StringComparison.OrdinalIgnoreCase));
                    }

                    // The third argument is true only for access errors, which marks results that
                    // need the program to be run as administrator.
                    var needsAdmin = ex is UnauthorizedAccessException || ex is System.Security.SecurityException;
                    return (true, new OperationResult(false, needsAdmin ? $"关闭「{item.Name}」需要以管理员身份运行软件。" : $"关闭开机自启失败：{ex.Message}", needsAdmin));
                }

                // 校验注册表已真正删除（核心需求：用户可见结果必须真实）
                bool stillPresent = false;
                {
                    // 验证时使用与枚举一致的注册表视图。
                    using var verifyHive = RegistryKey.OpenBaseKey(
                        item.Hive == RegistryHiveKind.HKLM ? RegistryHive.LocalMachine : RegistryHive.CurrentUser,
                        MapView(item.View));
                    // A Run key that cannot be opened leaves stillPresent false and counts as
                    // removed.
                    using var verifyKey = verifyHive.OpenSubKey(item.SubKey, false);
                    if (verifyKey is not null)
                    {
                        // GetValue returns null for a missing value, so any non-null result means
                        // the delete did not take.
                        stillPresent = verifyKey.GetValue(item.Name) is not null;
                    }
                }
                return !stillPresent
                    ? (true, new OperationResult(true, $"已彻底删除「{item.Name}」的开机自启（任务管理器不会再显示该项；原始启动命令已备份，可随时滑动恢复）。", false))
                    : (false, new OperationResult(false, $"已删除 Run 注册表项，但未能校验「{item.Name}」是否彻底移除，请重新打开「开机自启」检查。", false));
            });
        }
        catch (Exception ex)
        {
            // Failures from the lock, the state file or the removal check come back as a result;
            // any backup saved before the failure remains.
            return new OperationResult(false, ex.Message, false);
        }
    }

    /// <summary>
    /// Restores one backup under the snapshot lock. It checks the Run path and, for HKCU, the
    /// Windows account on the backup, then writes the saved command only when the value is absent.
    /// The backup is dropped only after the value is written or found identical.
    /// </summary>
    private OperationResult EnableStartup(ManagedStartupItem item)
    {
        try
        {
            return _snapshotStore.ExecuteLocked(state =>
            {
                // The hive, view, subkey, name and command used from here on all come from this
                // backup, not from the caller's item.
                var snap = state.DisabledStartups.FirstOrDefault(
                    d => string.Equals(d.ItemKey, item.ItemKey, StringComparison.OrdinalIgnoreCase));
                if (snap is null)
                {
                    return (false, new OperationResult(false, $"没有找到「{item.Name}」的原始备份记录，无法自动恢复。", false));
                }

                // 纵深防御校验：固定目标必须处于 Run 自启范围内
                if (!IsAllowedRunTarget(snap.Hive, snap.SubKey))
                {
                    return (false, new OperationResult(false, "安全拦截：备份目标路径不在允许的 Run 键范围内。", false));
                }

                // 拦截跨用户恢复（HKCU 快照绑定创建时的 Windows 账户）
                var currentSid = WindowsIdentity.GetCurrent().User?.Value ?? "UNKNOWN";
                if (snap.Hive == RegistryHiveKind.HKCU
                    && !string.IsNullOrWhiteSpace(snap.UserSid)
                    && !string.Equals(snap.UserSid, currentSid, StringComparison.OrdinalIgnoreCase))
                {
                    return (false, new OperationResult(false,
                        "安全拦截：该自启备份属于其他 Windows 用户账户，已拒绝跨用户恢复。", false));
                }

                try
                {
                    using var hiveKey = RegistryKey.OpenBaseKey(
                        snap.Hive == RegistryHiveKind.HKLM ? RegistryHive.LocalMachine : RegistryHive.CurrentUser,
                        MapView(snap.View));
                    using var key = hiveKey.CreateSubKey(snap.SubKey, true)
                        ?? throw new IOException($"无法打开注册表键：{snap.SubKey}");
                    // Reading without expansion lets a command such as %ProgramFiles%\x.exe
                    // compare equal to the raw text that was backed up.
                    var current = key.GetValue(snap.ValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    if (current is null)
                    {
                        // The value is written back as ExpandString only when that kind was
                        // recorded. Any other recorded kind is written as a plain String.
                        var restoreKind = string.Equals(snap.OriginalValueKind, "ExpandString", StringComparison.OrdinalIgnoreCase)
                            ? RegistryValueKind.ExpandString
                            : RegistryValueKind.String;
                        key.SetValue(snap.ValueName, snap.OriginalCommand, restoreKind);
                    }
                    else if (!string.Equals(current.ToString() ?? string.Empty, snap.OriginalCommand, StringComparison.Ordinal))
                    {
                        // 外部已被另一程序写入新值，为避免覆盖用户/其它程序的变更而中止恢复
                        return (false, new OperationResult(false,
                            $"「{snap.ValueName}」已在外部写入了新的启动命令，为防止覆盖冲突已中止恢复。", false, true));
                    }

                    // 仅移除 snap 对应项（按备份身份键精确匹配，见 DisabledStartupSnapshot.ItemKey）
                    state.DisabledStartups.RemoveAll(d => string.Equals(d.ItemKey, snap.ItemKey, StringComparison.OrdinalIgnoreCase));
                    return (true, new OperationResult(true, $"已恢复「{snap.ValueName}」的 Run 启动项（若曾在任务管理器禁用，请同步在系统启动设置中启用）。", false));
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
                {
                    return (false, new OperationResult(false, $"恢复「{snap.ValueName}」需要以管理员身份运行软件。", true));
                }
                catch (Exception ex)
                {
                    return (false, new OperationResult(false, $"恢复开机自启失败：{ex.Message}", false));
                }
            });
        }
        catch (Exception ex)
        {
            return new OperationResult(false, ex.Message, false);
        }
    }

    /// <summary>
    /// Only the Run subkey, compared case-insensitively, is accepted for each hive. Any other hive
    /// value or subkey is rejected.
    /// </summary>
    private static bool IsAllowedRunTarget(RegistryHiveKind hive, string subKey) =>
        (hive == RegistryHiveKind.HKCU && string.Equals(subKey, HkcuRunSubKey, StringComparison.OrdinalIgnoreCase))
        || (hive == RegistryHiveKind.HKLM && string.Equals(subKey, HklmRunSubKey, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Adds one item per non-blank String or ExpandString value, keyed by ItemKey. Any exception
    /// stops the read quietly, and items added before the failure stay in the map.
    /// </summary>
    private static void ReadRunKey(
        RegistryHiveKind hive,
        RegistryViewKind view,
        string subKey,
        string sourceLabel,
        Dictionary<string, ManagedStartupItem> items)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive == RegistryHiveKind.HKLM ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, MapView(view));
            using var key = baseKey.OpenSubKey(subKey, false);
            if (key is null)
            {
                return;
            }

            foreach (var valueName in key.GetValueNames())
            {
                var valueKind = key.GetValueKind(valueName);
                // Binary, DWORD and other value kinds cannot hold a command line, so they are
                // skipped.
                if (valueKind != RegistryValueKind.String && valueKind != RegistryValueKind.ExpandString)
                {
                    continue;
                }

                var value = key.GetValue(valueName, string.Empty, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue; // 空命令项跳过，不生成管理项
                }

                // For example, HKCU, Registry64, the Run path and a value named Foo give
                // "HKCU|Registry64|Software\Microsoft\Windows\CurrentVersion\Run|Foo". Backups are
                // found by this same key.
                var itemKey = $"{hive}|{view}|{subKey}|{valueName}";
                var classification = Classify(valueName, value);
                var isProtected = classification == StartupClassification.ProtectedSystemComponent;
                var (friendlyName, exePath, impact) = GetDisplayDetails(valueName, value, classification);
                items[itemKey] = new ManagedStartupItem
                {
                    ItemKey = itemKey,
                    Name = valueName,
                    FriendlyDisplayName = friendlyName,
                    ExecutablePath = exePath,
                    DisableImpactNote = impact,
                    Command = value,
                    SourceLabel = sourceLabel,
                    Hive = hive,
                    View = view,
                    SubKey = subKey,
                    ValueKind = valueKind.ToString(),
                    IsEnabled = true,
                    IsProtected = isProtected,
                    CanToggleDirectly = !isProtected,
                    RequiresAdmin = hive == RegistryHiveKind.HKLM,
                    Classification = classification,
                    StatusBadge = isProtected ? "系统保护项" : (classification == StartupClassification.HighAttentionPromoOrAutoLaunch ? "建议关闭" : "已登记开机自启"),
                    Note = isProtected ? "系统安全/音频/反作弊组件，已自动锁定防误关。" : value
                };
            }
        }
        catch
        {
            // Run 键不存在/无权限时静默跳过
        }
    }

    /// <summary>
    /// The protected class wins over the high-attention class. The name is tested by
    /// case-insensitive prefix, and the command by substring against the protected paths.
    /// </summary>
    private static StartupClassification Classify(string name, string command)
    {
        if (ProtectedNames.Any(p => name.Equals(p, StringComparison.OrdinalIgnoreCase) || name.StartsWith(p, StringComparison.OrdinalIgnoreCase))
            || ProtectedCommandPaths.Any(p => command.Contains(p, StringComparison.OrdinalIgnoreCase)))
        {
            return StartupClassification.ProtectedSystemComponent;
        }

        // High-attention keywords are searched in the name and the command joined by a space, so a
        // keyword in either part matches.
        var combined = $"{name} {command}";
        if (HighAttentionKeywords.Any(k => combined.Contains(k, StringComparison.OrdinalIgnoreCase)))
        {
            return StartupClassification.HighAttentionPromoOrAutoLaunch;
        }

        return StartupClassification.GeneralThirdParty;
    }

    /// <summary>
    /// Any unmapped view value falls back to RegistryView.Default.
    /// </summary>
    private static RegistryView MapView(RegistryViewKind view) => view switch
    {
        RegistryViewKind.Registry64 => RegistryView.Registry64,
        RegistryViewKind.Registry32 => RegistryView.Registry32,
        _ => RegistryView.Default,
    };

    /// <summary>
    /// The friendly name is the first matching rule's display name, then the file's version
    /// description or product name, then the raw value name. The impact note is locked text for
    /// protected items, otherwise the rule's note, the updater note, the high-attention note or the
    /// generic note, in that order.
    /// </summary>
    internal static (string FriendlyDisplayName, string? ExecutablePath, string DisableImpactNote) GetDisplayDetails(
        string name, string command, StartupClassification classification)
    {
        var exePath = ExtractLocalExePath(command);
        var rule = StartupDisplayRules.FirstOrDefault(rule => rule.MatchPrefix
            ? name.StartsWith(rule.Name, StringComparison.OrdinalIgnoreCase)
            : name.Equals(rule.Name, StringComparison.OrdinalIgnoreCase));
        var friendlyName = rule?.DisplayName ?? ReadFriendlyProductName(exePath) ?? name;

        if (classification == StartupClassification.ProtectedSystemComponent)
        {
            return (friendlyName, exePath, "此项关联 Windows 安全或设备功能，已锁定保护。");
        }

        // A null path gives null here, which becomes an empty string, so only the value name can
        // then mark an updater.
        var fileName = Path.GetFileNameWithoutExtension(exePath) ?? string.Empty;
        // The word "update" also matches names that contain "Updater", because the test is a
        // case-insensitive substring.
        var isUpdater = name.Contains("update", StringComparison.OrdinalIgnoreCase)
            || fileName.Contains("update", StringComparison.OrdinalIgnoreCase)
            || name.Contains("自动更新", StringComparison.Ordinal);

        var impact = rule?.Impact ?? (isUpdater
            ? UpdaterImpact
            : (classification == StartupClassification.HighAttentionPromoOrAutoLaunch
            ? "关闭后，此组件的后台任务或推荐提醒不会随开机启动，需要时可手动打开对应软件。"
            : "关闭后，此程序不会随开机启动，相关后台功能可能要等到手动打开程序后才会启用。"));

        return (friendlyName, exePath, impact);
    }

    /// <summary>
    /// Finds the executable in a command after expanding environment variables, in one of two ways.
    /// A quoted command yields "C:\A B\app.exe" from "\"C:\A B\app.exe\" -x". An unquoted command
    /// yields the text up to the first ".exe" that is followed by whitespace or the end of the
    /// string.
    /// </summary>
    private static string? ExtractLocalExePath(string command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return null;
        }

        var expanded = Environment.ExpandEnvironmentVariables(command).Trim();
        if (expanded.StartsWith('"'))
        {
            var end = expanded.IndexOf('"', 1);
            // An end of -1 (no closing quote) or 1 (empty quotes) fails this test. It also fails
            // when the closing quote is followed by something other than whitespace.
            if (end <= 1 || (end + 1 < expanded.Length && !char.IsWhiteSpace(expanded[end + 1])))
            {
                return null;
            }

            var quoted = expanded[1..end];
            return quoted.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? SafeFileHelper.GetExistingLocalFilePath(quoted)
                : null;
        }

        // In "C:\x.exetool\y.exe -m" the first ".exe" is followed by "t", so the search moves on
        // and returns "C:\x.exetool\y.exe".
        var exeIndex = expanded.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        while (exeIndex >= 0)
        {
            var exeEnd = exeIndex + 4;
            if (exeEnd == expanded.Length || char.IsWhiteSpace(expanded[exeEnd]))
            {
                return SafeFileHelper.GetExistingLocalFilePath(expanded[..exeEnd]);
            }

            exeIndex = expanded.IndexOf(".exe", exeEnd, StringComparison.OrdinalIgnoreCase);
        }

        return null;
    }

    /// <summary>
    /// The file description is preferred over the product name, and blank values count as missing.
    /// Any exception while reading version info gives null, so the caller falls back to the raw
    /// value name.
    /// </summary>
    private static string? ReadFriendlyProductName(string? exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath))
        {
            return null;
        }

        try
        {
            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath);
            var description = info.FileDescription?.Trim();
            if (!string.IsNullOrWhiteSpace(description))
            {
                return description;
            }

            var product = info.ProductName?.Trim();
            return string.IsNullOrWhiteSpace(product) ? null : product;
        }
        catch
        {
            return null;
        }
    }
}
