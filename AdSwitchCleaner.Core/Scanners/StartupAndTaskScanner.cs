/*
 * Builds read-only inventories of programs that start automatically on Windows, from two sources.
 * ScanStartupItems reads the Run and RunOnce registry keys in several hive and view combinations,
 * plus the user and common Startup folders. ScanScheduledTasks walks the Task Scheduler COM tree
 * recursively from the root folder. Each found entry gets a category, label and note from fixed
 * keyword lists. Registry and folder failures are silently skipped, while task failures become
 * warning strings returned beside the results. ReleaseCom frees every COM object the task walk
 * obtains.
 */
using System.IO;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using AdSwitchCleaner.Core.Models;

namespace AdSwitchCleaner.Core.Scanners;

public sealed class StartupAndTaskScanner
{
    /// <summary>
    /// Compared only against a startup entry's name, never its command, case-insensitively and as
    /// an exact match or prefix. For example, a value named "SecurityHealthSystray" counts as
    /// protected.
    /// </summary>
    private static readonly string[] ProtectedSystemExactOrPrefixes =
    [
        "SecurityHealth",
        "WindowsDefender",
        "RtkAudUService",
        "ACE-Tray"// 反作弊平台
    ];

    /// <summary>
    /// Matched as case-insensitive substrings. ClassifyStartup tests them against name plus
    /// command, and ClassifyTask tests them against task path plus action summary.
    /// </summary>
    private static readonly string[] AdOrPromoKeywords =
    [
        "360Desktop",
        "HaloDesktop",
        "masterwallpaper",
        "MiniPage",
        "Popup",
        "Promote",
        "WpsUpdate",
        "QuarkUpdater",
        "MicrosoftEdgeAutoLaunch"
    ];

    /// <summary>
    /// Items keep the order in which sources are scanned, with no sorting. A source that is missing
    /// or unreadable simply contributes nothing.
    /// </summary>
    public List<StartupItemEntry> ScanStartupItems()
    {
        var items = new List<StartupItemEntry>();

        // 1. 当前用户注册表启动项 (HKCU)
        ScanRunKey(RegistryHive.CurrentUser, RegistryView.Registry64, @"Software\Microsoft\Windows\CurrentVersion\Run", @"HKCU\Run", items);
        // HKCU is read only through the 64-bit view, so its Run keys are not scanned a second
        // time.
        ScanRunKey(RegistryHive.CurrentUser, RegistryView.Registry64, @"Software\Microsoft\Windows\CurrentVersion\RunOnce", @"HKCU\RunOnce", items);

        // 2. 全局本机注册表启动项 (HKLM 64 位)
        ScanRunKey(RegistryHive.LocalMachine, RegistryView.Registry64, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", @"HKLM\Run(64)", items);
        ScanRunKey(RegistryHive.LocalMachine, RegistryView.Registry64, @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", @"HKLM\RunOnce(64)", items);

        // 3. 全局本机注册表启动项 (HKLM 32 位专享，在 64 位系统上查看专属节点项)
        ScanRunKey(RegistryHive.LocalMachine, RegistryView.Registry32, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", @"HKLM\Run(32)", items);
        // The 32-bit view reaches the separate key that 32-bit programs register under on 64-bit
        // Windows, so the same value name can appear twice with different Source labels.
        ScanRunKey(RegistryHive.LocalMachine, RegistryView.Registry32, @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", @"HKLM\RunOnce(32)", items);

        // 4. 启动文件夹快捷方式
        string userStartup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
        ScanStartupFolder(userStartup, "用户启动文件夹", items);

        string commonStartup = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
        ScanStartupFolder(commonStartup, "公共启动文件夹", items);

        return items;
    }

    /// <summary>
    /// Problems are returned as Warnings instead of being thrown, so callers always get a (possibly
    /// partial) task list.
    /// </summary>
    public (List<ScheduledTaskEntry> Tasks, List<string> Warnings) ScanScheduledTasks()
    {
        var tasks = new List<ScheduledTaskEntry>();
        var warnings = new List<string>();

        object? svcObj = null;
        object? rootFolder = null;

        try
        {
            // Returns null when the ProgID is not registered. That case is reported as a warning
            // instead of an exception.
            Type? t = Type.GetTypeFromProgID("Schedule.Service");
            if (t == null)
            {
                warnings.Add("无法加载 Windows Task Scheduler COM 接口（Schedule.Service）。");
                return (tasks, warnings);
            }

            svcObj = Activator.CreateInstance(t);
            if (svcObj == null)
            {
                warnings.Add("创建 Task Scheduler 实例失败。");
                return (tasks, warnings);
            }

            dynamic svc = svcObj;
            // Connect with no arguments targets the local machine under the current user's
            // credentials.
            svc.Connect();
            rootFolder = svc.GetFolder(@"\");

            EnumerateTaskFolder(rootFolder!, tasks, warnings);
        }
        catch (Exception ex)
        {
            warnings.Add($"计划任务枚举异常：{ex.Message}");
        }
        finally
        {
            // Released in the finally block so that cleanup runs even after an exception. The
            // folder is released before the service it came from.
            ReleaseCom(rootFolder);
            ReleaseCom(svcObj);
        }

        // Sorting makes the output order independent of folder recursion order.
        return (tasks.OrderBy(t => t.FullTaskPath, StringComparer.OrdinalIgnoreCase).ToList(), warnings);
    }

    /// <summary>
    /// Depth-first: the folder's own tasks are handled first, then each subfolder recursively. The
    /// results and warnings lists are shared across the whole recursion.
    /// </summary>
    private static void EnumerateTaskFolder(dynamic folderObj, List<ScheduledTaskEntry> results, List<string> warnings)
    {
        string path;
        try
        {
            path = folderObj.Path ?? @"\";
        }
        catch (Exception ex)
        {
            warnings.Add($"读取计划任务目录路径失败：{ex.Message}");
            return;
        }

        // 过滤最内置微软经典系统任务目录 \Microsoft\Windows，以防显示过于零碎
        if (path.StartsWith(@"\Microsoft\Windows\", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(path, @"\Microsoft\Windows", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        dynamic? tasks = null;
        try
        {
            // Flag 1 is TASK_ENUM_HIDDEN, which includes hidden tasks in the enumeration.
            tasks = folderObj.GetTasks(1);
            int count = (int)tasks.Count;

            // Task Scheduler collections are 1-based, hence i runs from 1 to count.
            for (int i = 1; i <= count; i++)
            {
                dynamic? task = null;
                dynamic? definition = null;
                dynamic? settings = null;
                dynamic? actions = null;
                try
                {
                    task = tasks.Item(i);
                    bool enabled = (bool)task.Enabled;
                    
                    // The continue still runs the finally block, so the task is released. Every
                    // added entry therefore has IsEnabled true.
                    if (!enabled) continue; // 已禁止的任务提前跳过以减压

                    string name = (string)(task.Name ?? string.Empty);
                    string taskPath = (string)(task.Path ?? CombineTaskPath(path, name));

                    bool? isHidden = null;
                    List<string> actionStrings = [];
                    string actionKind = "Unknown";

                    // A failure while reading the definition does not drop the task. It is still
                    // listed with actionKind "ReadError", and isHidden stays null if Hidden was
                    // never read.
                    try
                    {
                        definition = task.Definition;
                        settings = definition.Settings;
                        isHidden = (bool)settings.Hidden;

                        actions = definition.Actions;
                        int actionCount = (int)actions.Count;

                        if (actionCount == 0)
                        {
                            actionKind = "None";
                        }
                        else
                        {
                            // The set records each kind only once. For example, two Exec actions
                            // and one COM handler produce the kinds Exec and ComHandler once each.
                            var kinds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            for (int a = 1; a <= actionCount; a++)
                            {
                                dynamic? act = null;
                                try
                                {
                                    act = actions.Item(a);
                                    int type = (int)act.Type;
                                    // Only Exec and COM handler actions produce readable strings.
                                    // Any other type is recorded only as "Type(n)" in the kind
                                    // list.
                                    if (type == 0) // TASK_ACTION_EXEC
                                    {
                                        kinds.Add("Exec");
                                        string exePath = (string)(act.Path ?? string.Empty);
                                        string arguments = (string)(act.Arguments ?? string.Empty);
                                        actionStrings.Add(string.IsNullOrWhiteSpace(arguments) ? exePath : $"{exePath} {arguments}");
                                    }
                                    else if (type == 5) // TASK_ACTION_COM_HANDLER
                                    {
                                        kinds.Add("ComHandler");
                                        string classId = (string)(act.ClassId ?? string.Empty);
                                        actionStrings.Add($"COM:{classId}");
                                    }
                                    else
                                    {
                                        kinds.Add($"Type({type})");
                                    }
                                }
                                finally
                                {
                                    ReleaseCom(act);
                                }
                            }
                            actionKind = string.Join(",", kinds);
                        }
                    }
                    catch
                    {
                        actionKind = "ReadError";
                    }

                    // Precedence: the collected action strings joined by " | ". If there are none,
                    // a read-failure text when definition reading failed. Otherwise the kind in
                    // parentheses, such as "(None)".
                    string actionsSummary = actionStrings.Count > 0 ? string.Join(" | ", actionStrings) : (actionKind == "ReadError" ? "(读取动作定义失败)" : $"({actionKind})");

                    // Classification uses the containing folder path, not the task's own path, for
                    // the SoftLanding check.
                    var classification = ClassifyTask(path, taskPath, name, actionsSummary);

                    results.Add(new ScheduledTaskEntry
                    {
                        FullTaskPath = taskPath,
                        FolderPath = path,
                        TaskName = name,
                        IsEnabled = enabled,
                        IsHidden = isHidden,
                        ActionKind = actionKind,
                        ActionsSummary = actionsSummary,
                        Classification = classification.Classification,
                        ClassificationLabel = classification.Label,
                        Note = classification.Note
                    });
                }
                catch (Exception ex)
                {
                    // i here is the 1-based collection index of the failing task.
                    warnings.Add($"读取目录 {path} 中第 {i} 个计划任务失败：{ex.Message}");
                }
                finally
                {
                    // Children are released before the parent objects they were obtained from.
                    ReleaseCom(actions);
                    ReleaseCom(settings);
                    ReleaseCom(definition);
                    ReleaseCom(task);
                }
            }
        }
        catch (Exception ex)
        {
            warnings.Add($"枚举目录 {path} 计划任务失败：{ex.Message}");
        }
        finally
        {
            ReleaseCom(tasks);
        }

        // 递归扫描所有子文件夹
        dynamic? subFolders = null;
        try
        {
            // Flags for GetFolders are passed as 0.
            subFolders = folderObj.GetFolders(0);
            int fCount = (int)subFolders.Count;
            for (int fi = 1; fi <= fCount; fi++)
            {
                dynamic? sub = null;
                try
                {
                    sub = subFolders.Item(fi);
                    // Each subfolder is released only after its entire subtree has been walked.
                    EnumerateTaskFolder(sub, results, warnings);
                }
                catch (Exception ex)
                {
                    warnings.Add($"遍历计划任务子目录失败：{ex.Message}");
                }
                finally
                {
                    ReleaseCom(sub);
                }
            }
        }
        catch (Exception ex)
        {
            warnings.Add($"获取目录 {path} 的子目录失败：{ex.Message}");
        }
        finally
        {
            ReleaseCom(subFolders);
        }
    }

    /// <summary>
    /// Examples: ("\", "Foo") gives "\Foo", ("", "X") gives "\X", and ("\A\", "\B") gives "\A\B".
    /// The result always has exactly one separator between folder and name.
    /// </summary>
    public static string CombineTaskPath(string folderPath, string taskName)
    {
        if (string.IsNullOrEmpty(folderPath) || folderPath == @"\")
        {
            return @"\" + taskName.TrimStart('\\');
        }
        return folderPath.TrimEnd('\\') + @"\" + taskName.TrimStart('\\');
    }

    /// <summary>
    /// The first matching rule wins. For example, a task named "WpsUpdateDaily" hits the WPS rule
    /// before the generic update rule. Any name merely containing "Update" is classed as an updater
    /// before the keyword list is consulted.
    /// </summary>
    private static (TaskClassification Classification, string Label, string Note) ClassifyTask(string folderPath, string fullTaskPath, string name, string actionsSummary)
    {
        if (folderPath.StartsWith(@"\SoftLanding\", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(folderPath, @"\SoftLanding", StringComparison.OrdinalIgnoreCase))
        {
            return (
                TaskClassification.SystemTipsDelivery,
                "系统提示推送任务（可关注）",
                "Windows 提示与技巧内容刷新任务，建议配合关闭系统 SoftLanding 开关。"
            );
        }

        if (name.StartsWith("WpsUpdate", StringComparison.OrdinalIgnoreCase))
        {
            return (
                TaskClassification.HybridUpdaterOrResident,
                "混合更新/常驻任务（需谨慎）",
                "WPS 更新与常驻触发任务，禁用会影响自动更新，建议先在 WPS 自身关闭广告开关。"
            );
        }

        if (name.Contains("Updater", StringComparison.OrdinalIgnoreCase) || name.Contains("Update", StringComparison.OrdinalIgnoreCase))
        {
            return (
                TaskClassification.ThirdPartyUpdaterObserveOnly,
                "第三方更新任务（仅观测）",
                "含软件更新职责，不建议一刀切当广告禁用。"
            );
        }

        // For tasks, keywords are tested against the task path plus the action summary, not the
        // name alone.
        string combined = fullTaskPath + " " + actionsSummary;
        if (AdOrPromoKeywords.Any(k => combined.Contains(k, StringComparison.OrdinalIgnoreCase)))
        {
            return (
                TaskClassification.SuspectedPromoNeedsVerification,
                "疑似推广/常驻任务（待核实）",
                "匹配到高频推送/桌面助手特征，建议人工核对后决定是否禁用。"
            );
        }

        return (
            TaskClassification.GeneralThirdPartyObserveOnly,
            "第三方计划任务（仅观测）",
            "非微软核心任务，仅作资产清单展示。"
        );
    }

    /// <summary>
    /// The key is opened read-only. Any exception ends the scan of this key, but entries already
    /// added to items remain.
    /// </summary>
    private static void ScanRunKey(RegistryHive hive, RegistryView view, string subKey, string sourceLabel, List<StartupItemEntry> items)
    {
        try
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view);
            using RegistryKey? key = baseKey.OpenSubKey(subKey, false);
            if (key == null) return;

            var valueNames = key.GetValueNames();
            foreach (var name in valueNames)
            {
                // The raw unexpanded text is kept as Command. Environment variables are expanded
                // only inside ExtractExecutablePath.
                var rawValue = key.GetValue(name, string.Empty, RegistryValueOptions.DoNotExpandEnvironmentNames);
                string command = rawValue?.ToString() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(command)) continue;

                // 尝试提取启动可执行文件，处理带双引号和命令行参数的形式
                string? exePath = ExtractExecutablePath(command);
                bool? exists = null;
                if (!string.IsNullOrWhiteSpace(exePath))
                {
                    // Left null (unknown) unless SafeFileHelper.IsLocalAbsoluteNonUncPath accepts
                    // the extracted path.
                    exists = SafeFileHelper.IsLocalAbsoluteNonUncPath(exePath) ? File.Exists(exePath) : null;
                }

                var classification = ClassifyStartup(name, command);
                items.Add(new StartupItemEntry
                {
                    Source = sourceLabel,
                    Name = name,
                    Command = command,
                    ExecutablePath = exePath,
                    TargetExistsLocally = exists,
                    Classification = classification.Classification,
                    ClassificationLabel = classification.Label,
                    Note = classification.Note
                });
            }
        }
        catch
        {
            // 忽略权限或键不存在的报错
        }
    }

    private static void ScanStartupFolder(string folderPath, string sourceLabel, List<StartupItemEntry> items)
    {
        // An empty path, which GetFolderPath can return, or a missing folder is skipped.
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath)) return;

        try
        {
            // Lists top-level files only. Enumeration is lazy, so errors raised while iterating
            // are also caught below.
            var files = Directory.EnumerateFiles(folderPath);
            foreach (var fileFullPath in files)
            {
                string fileName = Path.GetFileName(fileFullPath);
                if (string.Equals(fileName, "desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;

                bool isLnk = fileName.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase);
                // For folder entries, the file name serves as the name and the full path serves as
                // the command for keyword matching.
                var classification = ClassifyStartup(fileName, fileFullPath);
                
                string note = classification.Note;
                if (isLnk)
                {
                    note += "（启动目录快捷方式，其实际指向程序需在写入阶段进一步核对）";
                }

                items.Add(new StartupItemEntry
                {
                    Source = sourceLabel,
                    Name = fileName,
                    Command = fileFullPath,
                    ExecutablePath = isLnk ? null : fileFullPath, // 普通 exe 释放在此处直接进入检查
                    TargetExistsLocally = isLnk ? null : File.Exists(fileFullPath),
                    Classification = classification.Classification,
                    ClassificationLabel = classification.Label,
                    Note = note
                });
            }
        }
        catch
        {
            // 忽略权限波动
        }
    }

    /// <summary>
    /// Protection is checked first, so a protected name that also contains a promo keyword stays
    /// protected.
    /// </summary>
    private static (StartupClassification Classification, string Label, string Note) ClassifyStartup(string name, string command)
    {
        // 受保护的核心驱动/安全组件名单（精确或前缀匹配）
        if (ProtectedSystemExactOrPrefixes.Any(p =>
            name.Equals(p, StringComparison.OrdinalIgnoreCase) || 
            name.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
        {
            return (
                StartupClassification.ProtectedSystemComponent,
                "系统/安全/驱动保护项（禁止清理）",
                "属于安全中心、音频驱动或反作弊组件，严禁作为广告关闭。"
            );
        }

        // 名称或命令匹配推广/自启关键词
        if (AdOrPromoKeywords.Any(k => (name + " " + command).Contains(k, StringComparison.OrdinalIgnoreCase)))
        {
            return (
                StartupClassification.HighAttentionPromoOrAutoLaunch,
                "高频推广/自启关注项",
                "属于常见桌面助手、壁纸、浏览器自启或更新器，易在开机后触发弹窗。"
            );
        }

        return (
            StartupClassification.GeneralThirdParty,
            "普通第三方开机自启（仅观测）",
            "按个人使用习惯决定是否保留开机自启。"
        );
    }

    /// <summary>
    /// Trace for "\"C:\Program Files\App\a.exe\" /s": the quoted part gives C:\Program
    /// Files\App\a.exe. For the unquoted "C:\Program Files\App\a.exe -x", the first-space candidate
    /// "C:\Program" lacks .exe, so the ".exe" search returns C:\Program Files\App\a.exe. For
    /// "rundll32 x.dll,Y" there is no .exe, so "rundll32" is returned.
    /// </summary>
    private static string? ExtractExecutablePath(string command)
    {
        string cleaned = command.Trim();
        // Expansion comes after trimming and before the space search, so a variable like
        // %ProgramFiles% that expands to text with spaces is handled by the quote and .exe steps.
        cleaned = Environment.ExpandEnvironmentVariables(cleaned);

        if (cleaned.StartsWith('"'))
        {
            int endIdx = cleaned.IndexOf('"', 1);
            // An opening quote with no closing quote, or an empty "" pair, falls through to the
            // unquoted handling.
            if (endIdx > 1)
            {
                return cleaned.Substring(1, endIdx - 1);
            }
        }

        int spaceIdx = cleaned.IndexOf(' ');
        string candidate = spaceIdx > 0 ? cleaned.Substring(0, spaceIdx) : cleaned;
        
        if (candidate.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return candidate;
        }

        int exeIdx = cleaned.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exeIdx > 0)
        {
            // Adding 4 keeps the ".exe" extension in the result.
            return cleaned.Substring(0, exeIdx + 4).Trim();
        }

        return candidate;
    }

    /// <summary>
    /// Null and non-COM objects are ignored. FinalReleaseComObject drops every reference the
    /// runtime wrapper holds, and errors from it are swallowed.
    /// </summary>
    private static void ReleaseCom(object? obj)
    {
        if (obj != null)
        {
            if (Marshal.IsComObject(obj))
            {
                try
                {
                    Marshal.FinalReleaseComObject(obj);
                }
                catch
                {
                    // 忽略
                }
            }
        }
    }
}
