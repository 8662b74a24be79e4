/*
 * Builds a list of removable programs from the Windows Uninstall registry keys and launches their
 * uninstallers. ScanUninstallableApps reads each registry view through ReadUninstallHive. That
 * method filters entries, rates them with GetRiskDetails, finds an icon with ParseDisplayIcon and
 * picks a launch mode with ParseUninstallCommand. LaunchUninstallAsync acts on that mode: it runs
 * msiexec for a product code, re-verifies and runs a signed executable, or opens the Windows
 * installed-apps settings page. Executables must pass Authenticode verification through
 * WinVerifyTrust, and command lines are split by CommandLineToArgvW so quoting follows Windows
 * rules.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AdSwitchCleaner.Core.Scanners;
using Microsoft.Win32;

namespace AdSwitchCleaner.Core.Services;

public sealed partial class AppUninstallerService
{
    /// <summary>
    /// Consulted only by LaunchUninstallAsync; scanning works without activation.
    /// </summary>
    private readonly ILicenseGate _licenseGate;

    public AppUninstallerService(ILicenseGate licenseGate)
    {
        _licenseGate = licenseGate;
    }

    /// <summary>
    /// Reads the machine key in both views on 64-bit Windows (only the 32-bit view otherwise), then
    /// the current user's key. All calls share one id set. Because ids include hive and view, the
    /// same subkey name under Registry64 and Registry32 yields two separate items.
    /// </summary>
    public List<UninstallableAppItem> ScanUninstallableApps()
    {
        var items = new List<UninstallableAppItem>();
        // Ids have the form hive|view|subkey, built in ReadUninstallHive, and compare
        // case-insensitively.
        var seenInstallIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // On 64-bit Windows the machine Uninstall key has a native view and a 32-bit redirected
        // view, so both are read, and the labels say which one an item came from.
        if (Environment.Is64BitOperatingSystem)
        {
            ReadUninstallHive(RegistryHive.LocalMachine, RegistryView.Registry64, "本机 (64位)", items, seenInstallIds);
            ReadUninstallHive(RegistryHive.LocalMachine, RegistryView.Registry32, "本机 (32位)", items, seenInstallIds);
        }
        else
        {
            ReadUninstallHive(RegistryHive.LocalMachine, RegistryView.Registry32, "本机", items, seenInstallIds);
        }

        // The current user key is read in the view matching OS bitness, under its own label.
        ReadUninstallHive(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32, "当前用户", items, seenInstallIds);

        // Lower RiskLevel enum values come first, then names in case-insensitive order, so the
        // sort depends on the enum's declared order.
        return items
            .OrderBy(a => a.RiskLevel)
            .ThenBy(a => a.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Reports every outcome as an OperationResult instead of throwing. The license check runs
    /// first, then LaunchMode selects msiexec, the verified executable, or the settings page. Start
    /// and wait failures are turned into results by the catch blocks.
    /// </summary>
    public async Task<OperationResult> LaunchUninstallAsync(UninstallableAppItem app)
    {
        // Because this check comes before the mode switch, an unactivated user does not even get
        // the settings-page fallback.
        if (!_licenseGate.IsActivated)
        {
            return new OperationResult(false, "请先在「密钥与一键还原」页面输入有效授权密钥解锁卸载功能。");
        }

        // Entries that the scan could not turn into a launchable command go straight to the
        // settings page; opening it counts as success.
        if (app.LaunchMode == UninstallLaunchMode.SystemSettingsFallback)
        {
            OpenWindowsInstalledAppsSettings();
            return new OperationResult(true, $"已为您打开 Windows「已安装的应用」页面，请在列表中找到「{app.DisplayName}」进行卸载。");
        }

        try
        {
            ProcessStartInfo psi;
            bool isMsi = false;
            // The MSI branch needs both the mode and a non-blank code; a blank code drops to the
            // final else and opens settings.
            if (app.LaunchMode == UninstallLaunchMode.MsiProductCode && !string.IsNullOrWhiteSpace(app.MsiProductCode))
            {
                // The code becomes a msiexec argument, so it must be exactly one braced GUID; text
                // before or after the braces fails the anchored pattern.
                if (!ExactGuidRegex().IsMatch(app.MsiProductCode))
                {
                    return new OperationResult(false, "无效的 MSI ProductCode。");
                }
                isMsi = true;
                // msiexec is taken by full path from the system directory, not found through PATH.
                var msiExec = System.IO.Path.Combine(Environment.SystemDirectory, "msiexec.exe");
                psi = new ProcessStartInfo
                {
                    FileName = msiExec,
                    UseShellExecute = false
                };
                // Each ArgumentList entry is quoted separately, giving msiexec /x {code}
                // /norestart with the installer's own interactive UI.
                psi.ArgumentList.Add("/x");
                psi.ArgumentList.Add(app.MsiProductCode);
                psi.ArgumentList.Add("/norestart");
            }
            else if (app.LaunchMode == UninstallLaunchMode.VerifiedSignedExe && !string.IsNullOrWhiteSpace(app.ParsedExePath))
            {
                // The scan-time checks are repeated here because the file may have been replaced
                // or removed since the scan. A failure still returns true, since the settings page
                // was opened instead.
                var existingExePath = SafeFileHelper.GetExistingLocalFilePath(app.ParsedExePath);
                if (existingExePath == null || !VerifyAuthenticodeSignature(existingExePath))
                {
                    OpenWindowsInstalledAppsSettings();
                    return new OperationResult(true, $"「{app.DisplayName}」的卸载程序签名校验未通过，已转至 Windows「已安装的应用」页面进行卸载。");
                }

                // Runs from the uninstaller's own folder; if GetDirectoryName returns null, the
                // system directory is used.
                psi = new ProcessStartInfo
                {
                    FileName = existingExePath,
                    WorkingDirectory = System.IO.Path.GetDirectoryName(existingExePath) ?? Environment.SystemDirectory,
                    UseShellExecute = false
                };
                // Arguments are the tokens after the executable, already split and screened by
                // ParseUninstallCommand.
                foreach (var arg in app.ParsedArguments) psi.ArgumentList.Add(arg);
            }
            else
            {
                // Any other case, including a known mode with a blank code or path, falls back to
                // the settings page.
                OpenWindowsInstalledAppsSettings();
                return new OperationResult(true, $"已为您打开 Windows 系统应用管理页面卸载「{app.DisplayName}」。");
            }

            // Starting happens on a worker thread because an elevation prompt can hold the call.
            // The using statement disposes the Process after the exit code has been read below.
            using var proc = await Task.Run(() => StartWithElevationFallback(psi));
            // Process.Start returns null when no new process is started, for example through shell
            // execution on the runas retry.
            if (proc == null)
            {
                return new OperationResult(false, $"未能启动「{app.DisplayName}」的卸载程序。");
            }

            // This waits only for the launched process. An uninstaller that hands off to a child
            // process and exits will be reported here at that point.
            await proc.WaitForExitAsync();

            if (isMsi)
            {
                // As the messages show, 0 and 3010 count as success (3010 with a restart notice),
                // 1602 as a user cancel, and 1605 as success because the product is already gone.
                // Any other code fails and shows the number.
                return proc.ExitCode switch
                {
                    0 => new OperationResult(true, $"「{app.DisplayName}」已成功卸载。"),
                    3010 => new OperationResult(true, $"「{app.DisplayName}」已卸载成功（系统提示重启电脑后彻底生效）。"),
                    1602 => new OperationResult(false, $"您已取消卸载「{app.DisplayName}」。"),
                    1605 => new OperationResult(true, $"「{app.DisplayName}」已不存在于本机。"),
                    _ => new OperationResult(false, $"「{app.DisplayName}」MSI 卸载未完成（退出码：{proc.ExitCode}）。"),
                };
            }

            // Non-MSI uninstallers share no exit-code convention, so only 0 is reported as
            // success.
            return proc.ExitCode == 0
                ? new OperationResult(true, $"「{app.DisplayName}」卸载程序已正常完成。")
                : new OperationResult(false, $"「{app.DisplayName}」卸载程序已退出（退出码：{proc.ExitCode}），如已取消或未卸载成功请检查列表。");
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Code 1223 comes from declining the administrator prompt on the runas retry, and is
            // shown as a cancellation rather than an error.
            return new OperationResult(false, $"您取消了「{app.DisplayName}」的管理员授权确认。");
        }
        catch (Exception ex)
        {
            // Every other failure, including one from opening the settings page, becomes a failed
            // result carrying the exception message.
            return new OperationResult(false, $"启动卸载程序失败：{ex.Message}");
        }
    }

    /// <summary>
    /// The ms-settings URI can only be opened through the shell, hence UseShellExecute; exceptions
    /// go to the caller.
    /// </summary>
    public static void OpenWindowsInstalledAppsSettings()
    {
        Process.Start(new ProcessStartInfo("ms-settings:appsfeatures") { UseShellExecute = true });
    }

    /// <summary>
    /// Starts normally first. Only error 740 leads to a retry through the shell with the runas
    /// verb; any other Win32Exception propagates to LaunchUninstallAsync.
    /// </summary>
    private static Process? StartWithElevationFallback(ProcessStartInfo psi)
    {
        try
        {
            return Process.Start(psi);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 740)
        {
            // ERROR_ELEVATION_REQUIRED: retry through shell ("runas")
            var elevated = new ProcessStartInfo
            {
                FileName = psi.FileName,
                WorkingDirectory = psi.WorkingDirectory,
                UseShellExecute = true,
                Verb = "runas"
            };
            // The arguments are copied one by one, so the elevated start receives the same tokens
            // as the first attempt.
            foreach (var arg in psi.ArgumentList) elevated.ArgumentList.Add(arg);
            // If the user declines the prompt this throws, and the caller handles it as code 1223.
            return Process.Start(elevated);
        }
    }

    /// <summary>
    /// Adds the valid entries of one hive and view to items. Exceptions are swallowed at two
    /// levels: a bad subkey skips only that entry, and a hive failure stops the loop but keeps
    /// items already added.
    /// </summary>
    private static void ReadUninstallHive(RegistryHive hive, RegistryView view, string sourceLabel,
        List<UninstallableAppItem> items, HashSet<string> seenInstallIds)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var uninstallKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", writable: false);
            // Having no Uninstall key in this view is normal and adds nothing.
            if (uninstallKey == null) return;

            foreach (var subKeyName in uninstallKey.GetSubKeyNames())
            {
                try
                {
                    using var key = uninstallKey.OpenSubKey(subKeyName, writable: false);
                    if (key == null) continue;

                    // Only a DWORD value of 1 matches; the same value stored as a string does not
                    // cause a skip.
                    if (key.GetValue("SystemComponent") is int component && component == 1) continue;
                    // An entry with a non-blank ParentKeyName is treated as a child of another
                    // product and skipped.
                    if (!string.IsNullOrWhiteSpace(key.GetValue("ParentKeyName")?.ToString())) continue;

                    var releaseType = key.GetValue("ReleaseType")?.ToString();
                    // Updates and hotfixes are dropped by an exact, case-sensitive match on
                    // ReleaseType.
                    if (releaseType == "Update" || releaseType == "Security Update" || releaseType == "Hotfix") continue;

                    var displayName = key.GetValue("DisplayName")?.ToString()?.Trim();
                    if (string.IsNullOrWhiteSpace(displayName)) continue;

                    // A case-insensitive substring match anywhere in the name removes the entry
                    // from the list entirely, before any risk rating.
                    if (ProtectedSystemAppKeywords.Any(p => displayName.Contains(p, StringComparison.OrdinalIgnoreCase))) continue;

                    var rawUninstall = key.GetValue("UninstallString")?.ToString()?.Trim();
                    // Entries without an uninstall command cannot be launched or routed, so they
                    // are dropped.
                    if (string.IsNullOrWhiteSpace(rawUninstall)) continue;

                    var installId = $"{hive}|{view}|{subKeyName}";
                    // HashSet.Add returns false for an id already recorded, and that entry is
                    // skipped.
                    if (!seenInstallIds.Add(installId)) continue;

                    var version = key.GetValue("DisplayVersion")?.ToString()?.Trim();
                    var publisher = key.GetValue("Publisher")?.ToString()?.Trim();
                    // Like SystemComponent, only a DWORD 1 counts; this flag pushes parsing into
                    // the MSI branch.
                    bool isWindowsInstaller = key.GetValue("WindowsInstaller") is int wi && wi == 1;

                    // The signature is checked at scan time, so the list already shows the
                    // settings fallback for unsigned uninstallers before the user clicks.
                    var (mode, msiCode, exePath, arguments) = ParseUninstallCommand(subKeyName, rawUninstall, isWindowsInstaller, checkSignature: true);

                    var (risk, cautionWarn, category, bloatInfo) = GetRiskDetails(displayName);
                    // DisplayIcon is read unexpanded because ParseDisplayIcon expands environment
                    // variables itself. A non-string value becomes null.
                    var iconInfo = ParseDisplayIcon(key.GetValue("DisplayIcon", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string, exePath);

                    // IsSuspectedBloatware relies on enum order: any risk at or below
                    // AdPromoWarning counts. GuidanceNote prefers the hardware warning, then the
                    // bloatware note, then a publisher line that reads 未知 when no publisher is
                    // set.
                    items.Add(new UninstallableAppItem
                    {
                        AppId = installId,
                        DisplayName = displayName,
                        DisplayVersion = version,
                        Publisher = publisher,
                        SourceLabel = sourceLabel,
                        IsSuspectedBloatware = risk <= AppRiskLevel.AdPromoWarning,
                        CategoryTag = category,
                        GuidanceNote = cautionWarn ?? bloatInfo ?? $"发行商：{publisher ?? "未知"}",
                        RiskLevel = risk,
                        CautionWarning = cautionWarn,
                        IconPath = iconInfo.IconPath,
                        IconIndex = iconInfo.IconIndex,
                        LaunchMode = mode,
                        MsiProductCode = msiCode,
                        ParsedExePath = exePath,
                        ParsedArguments = arguments,
                        RawUninstallString = rawUninstall
                    });
                }
                catch (Exception)
                {
                    // Skip corrupted or inaccessible uninstall keys
                }
            }
        }
        catch (Exception)
        {
            // Hive read failures—should not crash UI scan
        }
    }

    /// <summary>
    /// The first match wins, in a fixed order: hardware regexes, then bloatware keywords in list
    /// order, then the generic driver regex, else low risk. A name matching both a hardware pattern
    /// and a bloatware keyword is therefore rated hardware caution, with a warning but no tag or
    /// note.
    /// </summary>
    internal static (AppRiskLevel Risk, string? Warning, string? Tag, string? Note) GetRiskDetails(string displayName)
    {
        var hwMatch = HardwarePatterns.FirstOrDefault(pattern => pattern.NamePattern.IsMatch(displayName));
        if (hwMatch != null)
        {
            return (AppRiskLevel.HardwareOrDriverCaution, hwMatch.Warning, null, null);
        }

        var bloatMatch = BloatwarePatterns.FirstOrDefault(pattern =>
            displayName.Contains(pattern.Keyword, StringComparison.OrdinalIgnoreCase));
        if (bloatMatch != null)
        {
            return (bloatMatch.RiskLevel, null, bloatMatch.Tag, bloatMatch.Note);
        }

        // Runs after the bloatware keywords, so a listed keyword containing the driver term is
        // rated as bloatware, not driver caution.
        if (GenericDriverRegex().IsMatch(displayName))
        {
            return (AppRiskLevel.HardwareOrDriverCaution, "卸载后，对应硬件或驱动配套功能可能无法使用。", null, null);
        }

        return (AppRiskLevel.LowRiskNormal, null, null, null);
    }

    /// <summary>
    /// Example: "C:\App\a.exe",-101 gives index -101 with the quoted part left; after the quotes
    /// are stripped, C:\App\a.exe is returned if the helper resolves it. Otherwise the uninstaller
    /// executable is used with index 0, or (null, 0).
    /// </summary>
    internal static (string? IconPath, int IconIndex) ParseDisplayIcon(string? displayIcon, string? parsedExePath = null)
    {
        // A null value becomes empty; an empty string skips every step and reaches the executable
        // fallback.
        var raw = Environment.ExpandEnvironmentVariables(displayIcon ?? string.Empty).Trim();
        int index = 0;

        // Check variable suffix ",index"
        int lastComma = raw.LastIndexOf(',');
        // The comma must come after the last quote so commas inside a quoted path are not taken.
        // With no quote, LastIndexOf gives -1 and any comma qualifies. A non-integer suffix leaves
        // the text unchanged and the index at 0.
        if (lastComma > raw.LastIndexOf('"') && int.TryParse(raw.AsSpan(lastComma + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
        {
            index = parsed;
            raw = raw.Substring(0, lastComma).TrimEnd();
        }

        // Remove surrounding double quotes
        if (raw.Length >= 2 && raw.StartsWith('"') && raw.EndsWith('"'))
        {
            raw = raw.Substring(1, raw.Length - 2);
        }

        // Extract the safe file path
        if (raw.EndsWith(".ico", StringComparison.OrdinalIgnoreCase) ||
            raw.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
            raw.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
        {
            var safeIconPath = SafeFileHelper.GetExistingLocalFilePath(raw);
            if (safeIconPath != null)
            {
                return (safeIconPath, index);
            }
        }

        // Fallback to parsed execution EXE path
        if (parsedExePath?.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) == true)
        {
            // The fallback ignores the parsed index and can still return a null path if the helper
            // rejects the file.
            return (SafeFileHelper.GetExistingLocalFilePath(parsedExePath), 0);
        }

        return (null, 0);
    }

    /// <summary>
    /// Returns MsiProductCode with a code, VerifiedSignedExe with a resolved path and arguments, or
    /// SystemSettingsFallback with nulls and an empty list for every rejected case. checkSignature
    /// adds the Authenticode step.
    /// </summary>
    public static (UninstallLaunchMode Mode, string? MsiProductCode, string? ExePath, IReadOnlyList<string> Arguments) ParseUninstallCommand(
        string subKeyName, string uninstallString, bool isWindowsInstaller, bool checkSignature = false)
    {
        // An entry that is flagged as Windows Installer or mentions msiexec never reaches the
        // executable branch, even when no code is found.
        if (isWindowsInstaller || uninstallString.Contains("msiexec", StringComparison.OrdinalIgnoreCase))
        {
            // A subkey name that is itself a braced GUID wins. Otherwise only flagged entries
            // search the command for its first braced GUID.
            if (ExactGuidRegex().IsMatch(subKeyName))
            {
                return (UninstallLaunchMode.MsiProductCode, subKeyName, null, Array.Empty<string>());
            }
            if (isWindowsInstaller)
            {
                var regMatch = AnyGuidRegex().Match(uninstallString);
                if (regMatch.Success)
                {
                    return (UninstallLaunchMode.MsiProductCode, regMatch.Value, null, Array.Empty<string>());
                }
            }
            return (UninstallLaunchMode.SystemSettingsFallback, null, null, Array.Empty<string>());
        }

        var expanded = Environment.ExpandEnvironmentVariables(uninstallString.Trim());
        if (string.IsNullOrWhiteSpace(expanded)) return (UninstallLaunchMode.SystemSettingsFallback, null, null, Array.Empty<string>());

        // Unquoted commands must not start with two slashes, and the text before the first space
        // must end in .exe. For example, an unquoted path under Program Files is cut at
        // "C:\Program" and falls back, while quoted paths go to the parser.
        if (!expanded.StartsWith('"'))
        {
            if (expanded.StartsWith(@"\\", StringComparison.Ordinal) || expanded.StartsWith("//", StringComparison.Ordinal))
            {
                return (UninstallLaunchMode.SystemSettingsFallback, null, null, Array.Empty<string>());
            }
            var firstSpace = expanded.IndexOf(' ');
            if (firstSpace > 0 && !expanded.Substring(0, firstSpace).EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                return (UninstallLaunchMode.SystemSettingsFallback, null, null, Array.Empty<string>());
            }
        }

        // Null means CommandLineToArgvW failed; either that or zero tokens falls back.
        var args = ParseWin32CommandLine(expanded);
        if (args == null || args.Length == 0) return (UninstallLaunchMode.SystemSettingsFallback, null, null, Array.Empty<string>());

        var exe = args[0].Trim();
        // The first token must itself name an .exe, so script files, shortcuts and bare commands
        // fall back.
        if (!exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return (UninstallLaunchMode.SystemSettingsFallback, null, null, Array.Empty<string>());
        }

        var exeName = System.IO.Path.GetFileName(exe);
        // Only the file name is compared, case-insensitively, so a listed host is rejected from
        // any folder.
        if (BlockedShellHosts.Contains(exeName, StringComparer.OrdinalIgnoreCase))
            return (UninstallLaunchMode.SystemSettingsFallback, null, null, Array.Empty<string>());

        var existingPath = SafeFileHelper.GetExistingLocalFilePath(exe);
        if (existingPath == null) return (UninstallLaunchMode.SystemSettingsFallback, null, null, Array.Empty<string>());

        // The scan passes true; callers that leave the default false skip only this step.
        if (checkSignature && !VerifyAuthenticodeSignature(existingPath))
        {
            return (UninstallLaunchMode.SystemSettingsFallback, null, null, Array.Empty<string>());
        }

        // The range copies every token after the executable; a lone executable gets an empty
        // array.
        var extraArgs = args.Length > 1 ? args[1..] : Array.Empty<string>();
        foreach (var arg in extraArgs)
        {
            var trimmed = arg.Trim();
            // Any token that exactly matches one of these silent or quiet switches sends the entry
            // to settings, so launched uninstallers keep their interactive UI.
            if (trimmed.Equals("/S", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Equals("-S", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Equals("/SILENT", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Equals("/VERYSILENT", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Equals("/Q", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Equals("/QN", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Equals("/QUIET", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Equals("--silent", StringComparison.OrdinalIgnoreCase) ||
                trimmed.Equals("--quiet", StringComparison.OrdinalIgnoreCase))
            {
                return (UninstallLaunchMode.SystemSettingsFallback, null, null, Array.Empty<string>());
            }
        }

        return (UninstallLaunchMode.VerifiedSignedExe, null, existingPath, extraArgs);
    }

    /// <summary>
    /// The result is one block holding the pointer array and the strings, which the caller must
    /// release with LocalFree.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "CommandLineToArgvW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CommandLineToArgvW(string lpCmdLine, out int pNumArgs);

    [DllImport("kernel32.dll", EntryPoint = "LocalFree", SetLastError = true)]
    private static extern IntPtr LocalFree(IntPtr hMem);

    /// <summary>
    /// Uses Windows' own rules for quotes and backslashes, then copies each token into managed
    /// strings. Returns null if the call fails or reports no arguments.
    /// </summary>
    public static string[]? ParseWin32CommandLine(string commandLine)
    {
        var ptr = CommandLineToArgvW(commandLine, out int argc);
        if (ptr == IntPtr.Zero || argc <= 0) return null;
        try
        {
            var args = new string[argc];
            for (int i = 0; i < argc; i++)
            {
                // The block starts with argc pointers laid out back to back, so slot i is at
                // offset i * IntPtr.Size.
                var p = Marshal.ReadIntPtr(ptr, i * IntPtr.Size);
                args[i] = Marshal.PtrToStringUni(p) ?? string.Empty;
            }
            return args;
        }
        finally
        {
            // Freed only after every string has been copied out, since the copied pointers point
            // into this block.
            LocalFree(ptr);
        }
    }

    /// <summary>
    /// Field order and types must match the native file-info layout, because it is marshaled field
    /// by field into unmanaged memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Field order and sizes must match the native trust-data layout; cbStruct is filled from the
    /// marshaled size so the native side can check the version.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public string? pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WinTrustData pWVTData);

    /// <summary>
    /// The action id passed to both WinVerifyTrust calls; the verify call and the close call must
    /// use the same one.
    /// </summary>
    private static readonly Guid WinTrustActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Returns true only when the verify call returns 0; any exception gives false. The file info
    /// is copied to unmanaged memory because the trust data can only refer to it by pointer.
    /// </summary>
    public static bool VerifyAuthenticodeSignature(string filePath)
    {
        IntPtr pFileInfo = IntPtr.Zero;
        bool structInitialized = false;
        try
        {
            var fileInfo = new WinTrustFileInfo
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                pcwszFilePath = filePath,
                hFile = IntPtr.Zero,
                pgKnownSubject = IntPtr.Zero
            };

            pFileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            Marshal.StructureToPtr(fileInfo, pFileInfo, false);
            // This is set only after StructureToPtr succeeds, so the finally block frees the
            // marshaled path string only when one was written.
            structInitialized = true;

            // No UI, no revocation check, one file as the subject, the verify action, and URL
            // retrieval limited to the cache.
            var winTrustData = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = 2u, // WTD_UI_NONE
                fdwRevocationChecks = 0u, // WTD_REVOKE_NONE
                dwUnionChoice = 1u, // WTD_CHOICE_FILE
                pFile = pFileInfo,
                dwStateAction = 1u, // WTD_STATEACTION_VERIFY
                dwProvFlags = 0x00001000u // WTD_CACHE_ONLY_URL_RETRIEVAL
            };

            // The result is kept before the close call, which reuses the same struct.
            int verifyResult = WinVerifyTrust(IntPtr.Zero, WinTrustActionGenericVerifyV2, ref winTrustData);

            // Best-effort state cleanup (WTD_STATEACTION_CLOSE)
            winTrustData.dwStateAction = 2u;
            // The verify call leaves a state handle in hWVTStateData; the close action releases
            // it, and its return value is ignored.
            WinVerifyTrust(IntPtr.Zero, WinTrustActionGenericVerifyV2, ref winTrustData);

            return verifyResult == 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (pFileInfo != IntPtr.Zero)
            {
                if (structInitialized)
                {
                    Marshal.DestroyStructure<WinTrustFileInfo>(pFileInfo);
                }
                // The unmanaged block is freed on every path once allocated, including when an
                // exception was caught.
                Marshal.FreeHGlobal(pFileInfo);
            }
        }
    }

    /// <summary>
    /// Anchored so the whole value must be one braced GUID; AnyGuidRegex below is unanchored for
    /// finding one inside a command.
    /// </summary>
    [GeneratedRegex(@"^\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}$")]
    private static partial Regex ExactGuidRegex();

    [GeneratedRegex(@"\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}")]
    private static partial Regex AnyGuidRegex();

    /// <summary>
    /// Matches the Chinese driver term anywhere, or the whole word Driver or Drivers, ignoring
    /// case.
    /// </summary>
    [GeneratedRegex(@"驱动|\bDrivers?\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex GenericDriverRegex();

    /// <summary>
    /// The regex is built once, when the static pattern table is created, and ignores case in
    /// culture-invariant mode.
    /// </summary>
    private sealed class HardwarePattern
    {
        public HardwarePattern(string namePattern, string warning)
        {
            NamePattern = new Regex(namePattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            Warning = warning;
        }

        public Regex NamePattern { get; }
        public string Warning { get; }
    }

    private sealed record BloatwarePattern(string Keyword, AppRiskLevel RiskLevel, string Tag, string Note);

    /// <summary>
    /// A first token with one of these file names always falls back, checked case-insensitively on
    /// the name alone.
    /// </summary>
    private static readonly string[] BlockedShellHosts =
    {
        "cmd.exe", "powershell.exe", "pwsh.exe", "wscript.exe", "cscript.exe",
        "mshta.exe", "rundll32.exe", "regsvr32.exe", "conhost.exe", "explorer.exe"
    };

    /// <summary>
    /// Case-insensitive substrings; any match removes the entry from the scan altogether.
    /// </summary>
    private static readonly string[] ProtectedSystemAppKeywords =
    {
        "Microsoft Visual C++",
        "Microsoft .NET",
        "Microsoft ASP.NET",
        "Microsoft Windows Desktop Runtime",
        "Microsoft Edge WebView2",
        "Windows Application Compatibility",
        "Intel(R)",
        "Intel®",
        "Realtek",
        "NVIDIA 图形驱动程序",
        "NVIDIA HD",
        "NVIDIA PhysX",
        "NVIDIA Container",
        "NVIDIA Install",
        "NVIDIA Backend",
        "AntiCheatExpert",
        "Dolby",
        "DTS"
    };

    /// <summary>
    /// Order matters because GetRiskDetails takes the first matching pattern.
    /// </summary>
    private static readonly HardwarePattern[] HardwarePatterns =
    {
        new HardwarePattern("蓝牙|Bluetooth", "卸载后，蓝牙可能无法使用。"),
        new HardwarePattern(@"无线|\b(?:Wi[- ]?Fi|WLAN|Wireless)\b", "卸载后，无线网络或对应硬件功能可能无法使用。"),
        new HardwarePattern(@"声卡|音频|\bAudio\b", "卸载后，声音播放、录音或声卡配套功能可能无法使用。"),
        new HardwarePattern(@"显卡|显示驱动|图形驱动|\b(?:Display|Graphics|GPU)\b", "卸载后，显示、图形加速或显卡配套功能可能无法使用。"),
        new HardwarePattern(@"网卡|以太网|\b(?:Ethernet|Network Adapter|LAN Driver)\b", "卸载后，有线网络或网卡配套功能可能无法使用。")
    };

    /// <summary>
    /// Checked in list order by case-insensitive substring; the first six entries are high risk and
    /// the other ten are ad-promotion warnings.
    /// </summary>
    private static readonly List<BloatwarePattern> BloatwarePatterns = new()
    {
        new BloatwarePattern("2345", AppRiskLevel.HighRiskBloatware, "高风险推广软件", "2345 系软件常带资讯弹窗与主页绑定，建议优先评估卸载。"),
        new BloatwarePattern("鲁大师", AppRiskLevel.HighRiskBloatware, "高频弹窗软件", "常附带热点资讯弹窗与桌面小工具。"),
        new BloatwarePattern("驱动精灵", AppRiskLevel.HighRiskBloatware, "高风险推广软件", "常见高频弹窗与捆绑推荐软件。"),
        new BloatwarePattern("驱动人生", AppRiskLevel.HighRiskBloatware, "高风险推广软件", "常见高频弹窗与捆绑推荐软件。"),
        new BloatwarePattern("快压", AppRiskLevel.HighRiskBloatware, "高风险推广软件", "含高频广告弹窗的压缩工具。"),
        new BloatwarePattern("好压", AppRiskLevel.HighRiskBloatware, "高风险推广软件", "含高频广告弹窗的压缩工具。"),

        new BloatwarePattern("大师壁纸", AppRiskLevel.AdPromoWarning, "壁纸推广软件", "易附带开机自启与桌面推荐弹窗。"),
        new BloatwarePattern("360桌面", AppRiskLevel.AdPromoWarning, "桌面助手类", "360 桌面助手可能带有桌面图标整理与资讯推荐弹窗。"),
        new BloatwarePattern("HaloDesktop", AppRiskLevel.AdPromoWarning, "桌面助手类", "360 桌面助手组件。"),
        new BloatwarePattern("WPS", AppRiskLevel.AdPromoWarning, "办公软件（含广告）", "可以在 WPS 配置工具中关闭广告。"),
        new BloatwarePattern("夸克", AppRiskLevel.AdPromoWarning, "国产浏览器/网盘", "含自有推送与后台更新任务。"),
        new BloatwarePattern("迅雷", AppRiskLevel.AdPromoWarning, "下载工具（含广告）", "常含桌面弹窗与资讯推荐。"),
        new BloatwarePattern("搜狗", AppRiskLevel.AdPromoWarning, "输入法/工具（含广告）", "常含皮肤与热点推荐。"),
        new BloatwarePattern("百度网盘", AppRiskLevel.AdPromoWarning, "网盘（含推送）", "常含推荐弹窗与开机驻留。"),
        new BloatwarePattern("WeGame", AppRiskLevel.AdPromoWarning, "游戏平台", "常含登录弹窗与活动推荐。"),
        new BloatwarePattern("UU加速器", AppRiskLevel.AdPromoWarning, "网络加速", "可能带有开机自启与活动提醒。")
    };
}
