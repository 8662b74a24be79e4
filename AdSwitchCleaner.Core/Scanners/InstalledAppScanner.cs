/*
 * Lists installed programs from the Windows uninstall registry keys and flags those whose display
 * name matches a built-in keyword table. ScanInstalledApps runs ScanUninstallHive over three hive
 * and view pairs, all adding to one shared list, then merges duplicates and sorts the result by
 * name. Each entry gets a disk-evidence flag from VerifyLocalDiskEvidence. The first matching
 * keyword supplies the entry's category and guidance text.
 */
using Microsoft.Win32;
using AdSwitchCleaner.Core.Models;

namespace AdSwitchCleaner.Core.Scanners;

public sealed class InstalledAppScanner
{
    /// <summary>
    /// The table is searched in list order, and the first keyword found anywhere in a display name,
    /// ignoring case, wins. A name containing two keywords takes the earlier entry's category and
    /// guidance. A digits-only keyword matches any name containing those digits.
    /// </summary>
    private static readonly List<AttentionPattern> AttentionPatterns =
    [
        new("WPS Office", "高频办公弹窗软件",
            "新版 WPS (12.x) 的 oem.ini 已加密签名；请通过 WPS 配置工具 -> 其他选项 关闭热点推送/广告，并结合更新任务评估。"),
        new("360", "安全/桌面助手类",
            "360 安全卫士与 360 桌面助手自带官方弹窗/焦点资讯开关，请结合版本核对设置入口，避免暴力删文件引发自我保护拦截。"),
        new("大师壁纸", "壁纸/桌面美化类",
            "此类软件常附带开机自启与桌面推荐弹窗，建议核查软件设置及开机自启项。"),
        new("夸克", "国产浏览器/网盘",
            "检测到夸克客户端，已扫描其浏览器通知配置；资讯流与自启更新任务需单独核对。"),
        new("搜狗", "输入法/工具类",
            "搜狗输入法常开启智慧版/皮肤推荐/热点弹窗开关，可在属性设置->高级中关闭。"),
        new("百度网盘", "网盘下载类",
            "常含推荐弹窗与开机自启，可在设置->提醒/基本中关闭。"),
        new("迅雷", "下载工具类",
            "常含资讯弹窗与桌面提醒，可在设置中心关闭消息与推荐。"),
        new("鲁大师", "硬件检测类",
            "常含热点弹窗与桌面助手，需在设置中逐项关闭。"),
        new("2345", "高风险推广软件",
            "2345 系软件高频包含资讯弹窗与主页推荐，建议评估是否保留。"),
        new("WeGame", "游戏平台类",
            "常含登录弹窗与活动推荐，可在设置中关闭开机自启与消息推送。"),
        new("Steam", "游戏平台类",
            "可在 Steam 设置 -> 界面中关闭“启动时显示新闻和促销窗口”。"),
        new("UU加速器", "网络加速类",
            "可在设置中关闭开机自启与活动弹窗提醒。"),
        new("Adobe Acrobat", "PDF 办公软件",
            "已内置官方 FeatureLockDown 升级推销开关检测。"),
    ];

    public List<InstalledAppInfo> ScanInstalledApps()
    {
        var results = new List<InstalledAppInfo>();

        // The order of these scans decides ties in the merge below, because the first entry seen
        // is kept. So 64-bit machine entries beat 32-bit machine entries, which beat per-user
        // entries. Per-user keys are read only through the 64-bit view.
        ScanUninstallHive(RegistryHive.LocalMachine, RegistryView.Registry64, "HKLM", "Registry64", results);
        ScanUninstallHive(RegistryHive.LocalMachine, RegistryView.Registry32, "HKLM", "Registry32", results);
        ScanUninstallHive(RegistryHive.CurrentUser, RegistryView.Registry64, "HKCU", "Registry64", results);

        // 跨 Hive 合并去重，优先保留具备磁盘证据的条目。
        var deduped = new Dictionary<string, InstalledAppInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var app in results)
        {
            // A null version or publisher becomes empty, so null and "" collapse to the same key,
            // and the dictionary compares keys ignoring case.
            var key = $"{app.DisplayName}|{app.DisplayVersion ?? ""}|{app.Publisher ?? ""}";
            if (!deduped.TryGetValue(key, out var existing))
            {
                deduped[key] = app;
            }
            else if (!existing.DiskEvidenceVerified && app.DiskEvidenceVerified)
            {
                // A later duplicate replaces the kept entry only when it has disk evidence and the
                // kept entry lacks it. Two verified or two unverified copies keep the first.
                deduped[key] = app;
            }
        }

        return deduped.Values
            .OrderBy(a => a.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static void ScanUninstallHive(
        RegistryHive hive,
        RegistryView view,
        string hiveLabel,
        string viewLabel,
        List<InstalledAppInfo> results)
    {
        try
        {
            // A failure opening this hive or view ends only this scan and leaves whatever earlier
            // scans added in the shared list.
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var uninstallKey = baseKey.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", writable: false);
            if (uninstallKey is null) return;

            foreach (var subKeyName in uninstallKey.GetSubKeyNames())
            {
                try
                {
                    using var appKey = uninstallKey.OpenSubKey(subKeyName, writable: false);
                    if (appKey is null) continue;

                    var displayName = appKey.GetValue("DisplayName")?.ToString()?.Trim();
                    // Entries without a usable display name never reach the results.
                    if (string.IsNullOrWhiteSpace(displayName)) continue;

                    var version = appKey.GetValue("DisplayVersion")?.ToString()?.Trim();
                    var publisher = appKey.GetValue("Publisher")?.ToString()?.Trim();
                    var installLocation = appKey.GetValue("InstallLocation")?.ToString()?.Trim();
                    var displayIcon = appKey.GetValue("DisplayIcon")?.ToString()?.Trim();

                    // 仅基于本地存在的安装物理磁盘路径（InstallLocation 目录
                    // 或 DisplayIcon 直接指向的可执行文件）确立磁盘证据。
                    bool verified = VerifyLocalDiskEvidence(installLocation, displayIcon);

                    var knowledge = AttentionPatterns.FirstOrDefault(p =>
                        displayName.Contains(p.Keyword, StringComparison.OrdinalIgnoreCase));

                    results.Add(new InstalledAppInfo
                    {
                        DisplayName = displayName,
                        DisplayVersion = version,
                        Publisher = publisher,
                        InstallLocation = installLocation,
                        SourceHive = hiveLabel,
                        SourceView = viewLabel,
                        DiskEvidenceVerified = verified,
                        IsAttentionApp = knowledge is not null,
                        AttentionCategory = knowledge?.Category,
                        GuidanceNote = knowledge?.Guidance,
                    });
                }
                catch
                {
                    // Single-entry failure must not abort the complete scan.
                }
            }
        }
        catch
        {
            // Hive access failure (e.g., Registry32 unavailable) is tolerated.
        }
    }

    /// <summary>
    /// Returns true on the first evidence found: an existing directory or file at InstallLocation,
    /// otherwise an existing file named by DisplayIcon. Each path must first pass the helper's
    /// local, absolute, non-UNC check, and every other case returns false.
    /// </summary>
    private static bool VerifyLocalDiskEvidence(string? installLocation, string? displayIcon)
    {
        // 优先判断安装目录 InstallLocation 的本地绝对路径存在性
        if (!string.IsNullOrWhiteSpace(installLocation))
        {
            var cleanLocation = installLocation.Trim('"', ' ');
            if (SafeFileHelper.IsLocalAbsoluteNonUncPath(cleanLocation))
            {
                if (Directory.Exists(cleanLocation) || File.Exists(cleanLocation))
                {
                    return true;
                }
            }
        }

        // 其次判断 DisplayIcon 指向的本地文件（如 C:\Program Files\App\app.exe,0）
        if (!string.IsNullOrWhiteSpace(displayIcon))
        {
            var iconPath = displayIcon.Trim();
            // 过滤图标尾部资源索引（逗号接数字）
            int commaIndex = iconPath.LastIndexOf(',');
            // For example, "C:\App\app.exe",0 is cut at its last comma to "C:\App\app.exe", and
            // the quote trim below leaves C:\App\app.exe. A comma at index 0 is not treated as an
            // index separator.
            if (commaIndex > 0)
            {
                iconPath = iconPath[..commaIndex];
            }
            iconPath = iconPath.Trim('"', ' ');

            if (SafeFileHelper.IsLocalAbsoluteNonUncPath(iconPath))
            {
                // Only a file counts here, unlike InstallLocation, which also accepts a directory.
                if (File.Exists(iconPath))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Keyword is matched as a substring of DisplayName, and Category and Guidance are copied onto
    /// the matching InstalledAppInfo.
    /// </summary>
    private sealed record AttentionPattern(string Keyword, string Category, string Guidance);
}
