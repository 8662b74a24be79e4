/*
 * Scans per-user browser data folders and registry policy keys to report each profile's
 * website-notification permissions. ScanAll walks a fixed list of browser definitions; for each
 * one found on disk it checks whether the browser runs in this session, reads its notification
 * policy through the injected registry probe, and maps profile folders to display names from Local
 * State. It then reads each profile's Preferences file and parses it into a result row with
 * ParsePreferencesJson. One byte counter, shared across all browsers within a call, limits the
 * total data read, and problems are returned as warning strings rather than thrown.
 */
using System.Globalization;
using System.Text.Json;
using AdSwitchCleaner.Core.Models;

namespace AdSwitchCleaner.Core.Scanners;

public sealed class BrowserScanner
{
    /// <summary>
    /// Per-file read cap of 20 MiB, passed to the bounded reader for both Preferences and Local
    /// State.
    /// </summary>
    private const long MaxPreferencesBytes = 20 * 1024 * 1024;
    /// <summary>
    /// Total cap of 100 MiB on bytes read by one ScanAll call, counting Local State and Preferences
    /// files of every browser together.
    /// </summary>
    private const long MaxTotalReadBytes = 100 * 1024 * 1024;
    /// <summary>
    /// Caps the Preferences files attempted per browser; folders without a Preferences file do not
    /// count.
    /// </summary>
    private const int MaxProfilesPerBrowser = 32;

    private readonly IRegistryProbe _registryProbe;
    /// <summary>
    /// Supplies the ObservedAt timestamp of each row scanned by ScanAll, so tests can pin the time.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    public BrowserScanner(IRegistryProbe registryProbe, TimeProvider? timeProvider = null)
    {
        _registryProbe = registryProbe;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Returns the ids of browsers whose User Data root exists and is not a reparse point, one row
    /// per attempted profile, and the warnings gathered. A browser counts as installed even if no
    /// profile rows come out of it.
    /// </summary>
    public (IReadOnlySet<string> InstalledBrowserIds, List<BrowserProfileScanResult> Profiles, List<string> Warnings) ScanAll()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        var definitions = new List<BrowserDefinition>
        {
            new("edge", "Microsoft Edge", Path.Combine(localAppData, "Microsoft", "Edge", "User Data"), "msedge", @"SOFTWARE\Policies\Microsoft\Edge"),
            new("chrome", "Google Chrome", Path.Combine(localAppData, "Google", "Chrome", "User Data"), "chrome", @"SOFTWARE\Policies\Google\Chrome"),
            new("quark", "夸克浏览器", Path.Combine(localAppData, "Quark", "User Data"), "quark", null),
            new("360se", "360 安全浏览器", Path.Combine(appData, "360se6", "User Data"), "360se", null),
            new("360chrome", "360 极速浏览器", Path.Combine(localAppData, "360Chrome", "Chrome", "User Data"), "360chrome", null),
            new("qqbrowser", "QQ 浏览器", Path.Combine(localAppData, "Tencent", "QQBrowser", "User Data"), "QQBrowser", null),
        };

        // Case-insensitive, so an id cannot be listed twice in a different case.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var profiles = new List<BrowserProfileScanResult>();
        var warnings = new List<string>();
        // Passed by ref into ReadProfileInfoCache and added to after each Preferences read, so
        // both count toward MaxTotalReadBytes.
        long totalBytesRead = 0;

        foreach (var def in definitions)
        {
            if (!Directory.Exists(def.UserDataRoot))
            {
                continue;
            }

            // A linked root is skipped before its id is recorded, so it neither appears as
            // installed nor yields rows.
            if (SafeFileHelper.IsReparsePoint(def.UserDataRoot))
            {
                warnings.Add($"跳过浏览器 {def.DisplayName}：User Data 目录为重解析点/符号链接。");
                continue;
            }

            ids.Add(def.BrowserId);
            // Probed once per browser and copied into every profile row; true, false or null when
            // the process list could not be read.
            var running = IsProcessRunningInCurrentSession(def.ProcessName);
            // Browsers with a null PolicySubKey get an empty snapshot without any registry access.
            var policySnap = ReadBrowserNotificationPolicy(def.PolicySubKey);
            var infoNames = ReadProfileInfoCache(def.UserDataRoot, warnings, ref totalBytesRead);

            // Merge profile folders from Local State cache and disk so messy roots still surface rows.
            var profileFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Keys come from Local State's info_cache and may name folders that do not exist;
            // those are later dropped silently because no Preferences file is found.
            foreach (var key in infoNames.Keys)
            {
                if (!SafeFileHelper.IsSafeSingleSegmentName(key))
                {
                    warnings.Add($"跳过 {def.DisplayName} Local State 中的非法档案目录名。");
                    continue;
                }
                profileFolders.Add(key);
            }

            try
            {
                foreach (var dir in Directory.EnumerateDirectories(def.UserDataRoot))
                {
                    var name = Path.GetFileName(dir);
                    // Disk folders with unsafe names or that are reparse points are ignored
                    // without a warning, unlike bad Local State keys.
                    if (!SafeFileHelper.IsSafeSingleSegmentName(name)) continue;
                    if (SafeFileHelper.IsReparsePoint(dir)) continue;
                    if (File.Exists(Path.Combine(dir, "Preferences")))
                    {
                        profileFolders.Add(name);
                    }
                }
            }
            catch (Exception ex)
            {
                warnings.Add($"枚举 {def.DisplayName} 档案目录失败：{ex.Message}");
            }

            var processedProfiles = 0;

            // Sorting makes the 32-profile cut deterministic: the same folders are kept on every
            // run regardless of enumeration order.
            foreach (var folder in profileFolders.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                // Checked before the Preferences test, so once 32 files have been attempted the
                // next folder ends the loop with a warning even if it has no Preferences file.
                if (processedProfiles >= MaxProfilesPerBrowser)
                {
                    warnings.Add($"{def.DisplayName} 档案数超过上限 ({MaxProfilesPerBrowser})，其余已跳过。");
                    break;
                }

                var profileDir = Path.Combine(def.UserDataRoot, folder);
                var prefPath = Path.Combine(profileDir, "Preferences");
                // Any reparse point reported between the root and the profile folder adds a
                // warning and no row for that folder.
                if (!SafeFileHelper.HasReparsePointBetween(def.UserDataRoot, profileDir))
                {
                    if (File.Exists(prefPath))
                    {
                        // Deliberately bound total read work across all browsers. When exceeded, stop processing
                        // additional profiles and surface the limit to the caller.
                        if (totalBytesRead >= MaxTotalReadBytes)
                        {
                            warnings.Add($"浏览器配置总读取量达到上限 ({MaxTotalReadBytes} 字节)，已停止继续读取。");
                            // This break leaves only the current browser's profile loop; each
                            // later browser still reads its Local State and then stops at its
                            // first profile that has a Preferences file.
                            break;
                        }

                        // Counted before the read, so failed reads also use up a slot.
                        processedProfiles += 1;

                        // Falls back to the folder name when Local State had no entry for it.
                        var displayName = infoNames.TryGetValue(folder, out var n) ? n : folder;
                        // Bounded read inside the User Data root (reparse-safe).
                        var (ok, text, bytesRead, error) = SafeFileHelper.ReadBoundedTextInsideRoot(def.UserDataRoot, prefPath, MaxPreferencesBytes);
                        // Bytes are counted even when the read fails, so partial reads still use
                        // up the total budget.
                        totalBytesRead += bytesRead;
                        // A failed read still produces a row marked unreadable, so the profile is
                        // visible to the caller with the error text.
                        if (!ok || text is null)
                        {
                            profiles.Add(new BrowserProfileScanResult
                            {
                                BrowserId = def.BrowserId,
                                BrowserDisplayName = def.DisplayName,
                                UserDataRoot = def.UserDataRoot,
                                ProfileDirectoryName = folder,
                                ProfileDisplayName = displayName,
                                PreferencesPath = prefPath,
                                IsBrowserRunningInCurrentSession = running,
                                PreferencesReadable = false,
                                ParseError = error ?? "读取失败",
                                DefaultNotificationLabel = "读取失败",
                                PolicySnapshot = policySnap,
                                EffectiveNote = $"无法安全读取配置文件：{error}",
                                ObservedAt = _timeProvider.GetUtcNow(),
                            });
                        }
                        else
                        {
                            profiles.Add(ParsePreferencesJson(
                                text,
                                def.BrowserId,
                                def.DisplayName,
                                def.UserDataRoot,
                                folder,
                                displayName,
                                prefPath,
                                running,
                                policySnap,
                                _timeProvider.GetUtcNow()));
                        }
                    }
                }
                else
                {
                    warnings.Add($"跳过 {def.DisplayName} 档案 {folder}：包含重解析点。");
                }
            }
        }

        return (ids, profiles, warnings);
    }

    /// <summary>
    /// Static and without file access, so it can be called directly on a JSON string. It never
    /// throws: any parse or access failure inside is caught and turned into an unreadable row with
    /// the exception message.
    /// </summary>
    public static BrowserProfileScanResult ParsePreferencesJson(
        string jsonText,
        string browserId,
        string browserDisplayName,
        string userDataRoot,
        string profileDirName,
        string profileDisplayName,
        string preferencesPath,
        bool? isRunning,
        BrowserPolicyNotificationSnapshot policySnap,
        DateTimeOffset? observedAt = null)
    {
        var observed = observedAt ?? DateTimeOffset.UtcNow;
        // ToFileTime gives 100-nanosecond ticks since 1601; dividing by 10 gives microseconds
        // since 1601, the unit the expiration values are compared against.
        var nowToken = observed.ToFileTime() / 10L;

        try
        {
            // Comments in the file are skipped instead of failing the parse; nesting deeper than
            // 64 throws and ends in the catch branch.
            using var doc = JsonDocument.Parse(jsonText, new JsonDocumentOptions
            {
                MaxDepth = 64,
                CommentHandling = JsonCommentHandling.Skip,
            });

            // Stays null when the default is absent or invalid, which later reads as "browser
            // default".
            int? prefDefault = null;
            var allowed = new List<SiteNotificationEntry>();
            var sessionOnlyAllowed = new List<SiteNotificationEntry>();
            var blocked = new List<SiteNotificationEntry>();
            // Counts every notification node that exists but has the wrong shape, including a bad
            // default value.
            var skippedMalformed = 0;

            if (doc.RootElement.TryGetProperty("profile", out var profile) && profile.ValueKind == JsonValueKind.Object)
            {
                if (profile.TryGetProperty("default_content_setting_values", out var dcsv) && dcsv.ValueKind == JsonValueKind.Object)
                {
                    if (dcsv.TryGetProperty("notifications", out var notif))
                    {
                        var raw = 0;
                        var numericOk = notif.ValueKind == JsonValueKind.Number && notif.TryGetInt32(out raw);
                        // Only 1, 2 or 3 are accepted; e.g. a value of 0, 4, 2.5 or "2" as a
                        // string is counted as malformed and leaves the default null.
                        if (numericOk && raw is >= 1 and <= 3)
                        {
                            prefDefault = raw;
                        }
                        else
                        {
                            skippedMalformed++;
                        }
                    }
                }

                if (profile.TryGetProperty("content_settings", out var cs) && cs.ValueKind == JsonValueKind.Object)
                {
                    if (cs.TryGetProperty("exceptions", out var exceptions) && exceptions.ValueKind == JsonValueKind.Object)
                    {
                        if (exceptions.TryGetProperty("notifications", out var notifications) && notifications.ValueKind == JsonValueKind.Object)
                        {
                            // Each property name is a site pattern, and its value is an object
                            // holding the setting code and optional model, expiration and
                            // last_modified fields.
                            foreach (var kv in notifications.EnumerateObject())
                            {
                                if (kv.Value.ValueKind != JsonValueKind.Object)
                                {
                                    skippedMalformed++;
                                    continue;
                                }

                                // A missing, non-numeric or non-Int32 setting skips the entry
                                // entirely; it is not listed anywhere.
                                if (!kv.Value.TryGetProperty("setting", out var settingEl) ||
                                    settingEl.ValueKind != JsonValueKind.Number ||
                                    !settingEl.TryGetInt32(out var settingCode))
                                {
                                    skippedMalformed++;
                                    continue;
                                }

                                var isSessionOnly = false;
                                // Any nonzero integer model marks the entry as session-only; a
                                // missing or non-numeric model leaves it persistent.
                                if (kv.Value.TryGetProperty("model", out var model) && model.ValueKind == JsonValueKind.Number &&
                                    model.TryGetInt32(out var modelInt) && modelInt != 0)
                                {
                                    isSessionOnly = true;
                                }

                                var expired = false;
                                var expirationWarning = false;
                                if (kv.Value.TryGetProperty("expiration", out var expEl))
                                {
                                    // Accepts the expiration either as a JSON string or as the raw
                                    // text of another kind, such as a number; a value that does
                                    // not parse as a long sets the warning flag.
                                    if (!long.TryParse(
                                            expEl.ValueKind == JsonValueKind.String ? expEl.GetString() : expEl.ToString(),
                                            NumberStyles.Integer,
                                            CultureInfo.InvariantCulture,
                                            out var expToken))
                                    {
                                        expirationWarning = true;
                                    }
                                    else if (expToken > 0 && expToken < nowToken)
                                    {
                                        expired = true;
                                    }
                                    else if (expToken < 0)
                                    {
                                        expirationWarning = true;
                                    }
                                }

                                // ToString keeps the raw text of any kind of value, so no type
                                // check is needed here.
                                var last = kv.Value.TryGetProperty("last_modified", out var lastEl) ? lastEl.ToString() : null;

                                var entry = new SiteNotificationEntry
                                {
                                    RawPattern = kv.Name,
                                    DisplayOrigin = FormatPatternForDisplay(kv.Name),
                                    SettingCode = settingCode,
                                    SettingLabel = MapSettingLabel(settingCode),
                                    IsExpired = expired,
                                    IsSessionOnly = isSessionOnly,
                                    ExpirationParseWarning = expirationWarning,
                                    LastModifiedRaw = last,
                                };

                                // Expired entries and codes other than 1 and 2 (such as 3, ask)
                                // are built but not added to any list, so they do not appear in
                                // the result.
                                if (settingCode == 1 && !expired)
                                {
                                    if (isSessionOnly)
                                    {
                                        sessionOnlyAllowed.Add(entry);
                                    }
                                    else
                                    {
                                        allowed.Add(entry);
                                    }
                                }
                                else if (settingCode == 2 && !expired)
                                {
                                    blocked.Add(entry);
                                }
                            }
                        }
                        else if (exceptions.TryGetProperty("notifications", out _))
                        {
                            skippedMalformed++;
                        }
                    }
                }
            }

            var defLabel = BuildDefaultNotificationLabel(prefDefault, policySnap);
            // The counts of allowed and session-only sites are passed separately, so the note can
            // report them on their own lines.
            var note = BuildEffectiveNote(prefDefault, policySnap, allowed.Count, sessionOnlyAllowed.Count, skippedMalformed, isRunning, browserId);

            return new BrowserProfileScanResult
            {
                BrowserId = browserId,
                BrowserDisplayName = browserDisplayName,
                UserDataRoot = userDataRoot,
                ProfileDirectoryName = profileDirName,
                ProfileDisplayName = profileDisplayName,
                PreferencesPath = preferencesPath,
                IsBrowserRunningInCurrentSession = isRunning,
                PreferencesReadable = true,
                SkippedMalformedNotificationEntries = skippedMalformed,
                DefaultNotificationSetting = prefDefault,
                DefaultNotificationLabel = defLabel,
                PolicySnapshot = policySnap,
                ExplicitlyAllowedSites = allowed,
                SessionOnlyAllowedSites = sessionOnlyAllowed,
                ExplicitlyBlockedSites = blocked,
                EffectiveNote = note,
                ObservedAt = observed,
            };
        }
        catch (Exception ex)
        {
            return new BrowserProfileScanResult
            {
                BrowserId = browserId,
                BrowserDisplayName = browserDisplayName,
                UserDataRoot = userDataRoot,
                ProfileDirectoryName = profileDirName,
                ProfileDisplayName = profileDisplayName,
                PreferencesPath = preferencesPath,
                IsBrowserRunningInCurrentSession = isRunning,
                PreferencesReadable = false,
                ParseError = $"Preferences 解析失败: {ex.Message}",
                DefaultNotificationLabel = "解析失败",
                PolicySnapshot = policySnap,
                EffectiveNote = "无法解析此浏览器配置文件（可能正在写入或格式与标准 Chromium 不同）。",
                ObservedAt = observed,
            };
        }
    }

    /// <summary>
    /// HKLM takes precedence over HKCU. Example: HKLM missing and HKCU equal to 2 gives effective 2
    /// from HKCU; HKLM access denied and HKCU equal to 3 gives no effective value, because a fatal
    /// HKLM read blocks the fallback.
    /// </summary>
    public BrowserPolicyNotificationSnapshot ReadBrowserNotificationPolicy(string? policySubKey)
    {
        if (string.IsNullOrWhiteSpace(policySubKey))
        {
            return new BrowserPolicyNotificationSnapshot();
        }

        var (hklm, hklmSt, hklmFatal) = TryReadValidDwordPolicy(RegistryHiveKind.HKLM, policySubKey, "DefaultNotificationsSetting");
        var (hkcu, hkcuSt, hkcuFatal) = TryReadValidDwordPolicy(RegistryHiveKind.HKCU, policySubKey, "DefaultNotificationsSetting");

        int? effective = null;
        string? source = null;
        if (hklm is not null)
        {
            effective = hklm;
            source = "HKLM";
        }
        else if (!hklmFatal && hkcu is not null)
        {
            effective = hkcu;
            source = "HKCU";
        }

        // A conflict needs both hives to hold a valid value; a missing or invalid value in one
        // hive never counts as a conflict.
        var conflict = hklm is not null && hkcu is not null && hklm.Value != hkcu.Value;

        // All lists are read from the 64-bit registry view, like the default value, and kept per
        // hive rather than merged.
        var allowHk = _registryProbe.ReadNumberedStringList(RegistryHiveKind.HKLM, RegistryViewKind.Registry64, policySubKey + "\\NotificationsAllowedForUrls");
        var allowU = _registryProbe.ReadNumberedStringList(RegistryHiveKind.HKCU, RegistryViewKind.Registry64, policySubKey + "\\NotificationsAllowedForUrls");
        var blockHk = _registryProbe.ReadNumberedStringList(RegistryHiveKind.HKLM, RegistryViewKind.Registry64, policySubKey + "\\NotificationsBlockedForUrls");
        var blockU = _registryProbe.ReadNumberedStringList(RegistryHiveKind.HKCU, RegistryViewKind.Registry64, policySubKey + "\\NotificationsBlockedForUrls");

        var allowedListSt = CombineListStatus(allowHk.ReadStatus, allowU.ReadStatus);
        var blockedListSt = CombineListStatus(blockHk.ReadStatus, blockU.ReadStatus);
        // Missing keys are not errors; only access-denied or error statuses, or a default value of
        // the wrong type or range, raise the read-error flag.
        var anyFatal =
            hklmFatal || hkcuFatal ||
            allowedListSt is RegistryReadStatus.Error or RegistryReadStatus.AccessDenied ||
            blockedListSt is RegistryReadStatus.Error or RegistryReadStatus.AccessDenied;

        return new BrowserPolicyNotificationSnapshot
        {
            HklmDefaultSetting = hklm,
            HklmDefaultStatus = hklmSt,
            HkcuDefaultSetting = hkcu,
            HkcuDefaultStatus = hkcuSt,
            EffectiveDefaultSetting = effective,
            EffectiveDefaultSource = source,
            HasPolicyConflict = conflict,
            HasPolicyReadError = anyFatal,
            HklmAllowedUrls = allowHk.Values,
            HkcuAllowedUrls = allowU.Values,
            HklmBlockedUrls = blockHk.Values,
            HkcuBlockedUrls = blockU.Values,
            AllowedListReadStatus = allowedListSt,
            BlockedListReadStatus = blockedListSt,
        };
    }

    /// <summary>
    /// Returns a value only for a DWORD holding 1, 2 or 3. A wrong type or range is reported as
    /// Error with the fatal flag, the same as a failed read, while other non-success statuses such
    /// as a missing key are non-fatal.
    /// </summary>
    private (int? Value, RegistryReadStatus Status, bool HasFatalError) TryReadValidDwordPolicy(
        RegistryHiveKind hive,
        string subKey,
        string valueName)
    {
        var ev = _registryProbe.ReadValue(hive, RegistryViewKind.Registry64, subKey, valueName);
        if (ev.ReadStatus is RegistryReadStatus.AccessDenied or RegistryReadStatus.Error)
        {
            return (null, ev.ReadStatus, true);
        }

        if (ev.ReadStatus != RegistryReadStatus.Success)
        {
            return (null, ev.ReadStatus, false);
        }

        if (!string.Equals(ev.ActualValueKind, "DWord", StringComparison.OrdinalIgnoreCase))
        {
            return (null, RegistryReadStatus.Error, true);
        }

        // NumberStyles.None rejects signs and whitespace, so "-1" fails; "0" parses but fails the
        // range check, and both end as fatal errors.
        if (int.TryParse(ev.RawValue, NumberStyles.None, CultureInfo.InvariantCulture, out var v) && v is >= 1 and <= 3)
        {
            return (v, RegistryReadStatus.Success, false);
        }

        return (null, RegistryReadStatus.Error, true);
    }

    /// <summary>
    /// Gives both hives a combined status by precedence AccessDenied, then Error, then Success,
    /// then KeyMissing; e.g. KeyMissing with Success gives Success, and Success with Error gives
    /// Error.
    /// </summary>
    private static RegistryReadStatus CombineListStatus(RegistryReadStatus a, RegistryReadStatus b)
    {
        if (a == RegistryReadStatus.AccessDenied || b == RegistryReadStatus.AccessDenied)
        {
            return RegistryReadStatus.AccessDenied;
        }

        if (a == RegistryReadStatus.Error || b == RegistryReadStatus.Error)
        {
            return RegistryReadStatus.Error;
        }

        if (a == RegistryReadStatus.Success || b == RegistryReadStatus.Success)
        {
            return RegistryReadStatus.Success;
        }

        return RegistryReadStatus.KeyMissing;
    }

    /// <summary>
    /// Maps profile folder names to user-facing names taken from Local State's info_cache. A
    /// missing file returns an empty map silently; a read or parse failure adds a warning and
    /// returns whatever was collected before the failure.
    /// </summary>
    private static Dictionary<string, string> ReadProfileInfoCache(
        string userDataRoot,
        List<string> warnings,
        ref long totalBytesRead)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var path = Path.Combine(userDataRoot, "Local State");
        if (!File.Exists(path))
        {
            return map;
        }

        var (ok, text, bytes, error) = SafeFileHelper.ReadBoundedTextInsideRoot(userDataRoot, path, MaxPreferencesBytes);
        // Added before checking success, so a failed read still uses up the shared budget.
        totalBytesRead += bytes;
        if (!ok || text is null)
        {
            warnings.Add($"读取 {path} 失败：{error}");
            return map;
        }

        try
        {
            // Unlike Preferences, comments are not allowed here, so a commented Local State fails
            // to parse and only produces a warning.
            using var doc = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 32 });
            if (doc.RootElement.TryGetProperty("profile", out var profile) && profile.ValueKind == JsonValueKind.Object
                && profile.TryGetProperty("info_cache", out var info) && info.ValueKind == JsonValueKind.Object)
            {
                foreach (var kv in info.EnumerateObject())
                {
                    var label = kv.Name;
                    // Uses the entry's name only when it is a non-blank string; otherwise the
                    // folder name itself is the label.
                    if (kv.Value.ValueKind == JsonValueKind.Object && kv.Value.TryGetProperty("name", out var nm) && nm.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(nm.GetString()))
                    {
                        label = nm.GetString()!;
                    }

                    // Assignment rather than Add, so a key repeated under a different case
                    // overwrites the earlier one instead of throwing.
                    map[kv.Name] = label;
                }
            }
        }
        catch (Exception ex)
        {
            warnings.Add($"解析 {path} 失败：{ex.Message}");
        }

        return map;
    }

    /// <summary>
    /// Returns true if any process with this name runs in the current session, false if none does,
    /// and null if the process list or current session cannot be read.
    /// </summary>
    private static bool? IsProcessRunningInCurrentSession(string processName)
    {
        System.Diagnostics.Process[]? procs = null;
        try
        {
            var currentSession = System.Diagnostics.Process.GetCurrentProcess().SessionId;
            procs = System.Diagnostics.Process.GetProcessesByName(processName);
            foreach (var p in procs)
            {
                try
                {
                    // A process whose SessionId cannot be read is skipped by the empty catch
                    // rather than failing the whole check.
                    if (p.SessionId == currentSession)
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }

            return false;
        }
        catch
        {
            return null;
        }
        finally
        {
            // Runs after the early true return too, so every returned process handle is disposed.
            if (procs is not null)
            {
                foreach (var p in procs)
                {
                    try { p.Dispose(); } catch { }
                }
            }
        }
    }

    private static string FormatPatternForDisplay(string rawPattern)
    {
        var comma = rawPattern.IndexOf(',');
        if (comma < 0)
        {
            return rawPattern.Trim();
        }

        var originPart = rawPattern[..comma].Trim();
        var context = rawPattern[(comma + 1)..].Trim();

        if (context == "*")
        {
            return originPart;
        }

        return $"{originPart} (上下文: {context})";
    }

    /// <summary>
    /// Codes outside 1 to 3 keep their number in the label, e.g. 5 becomes other(5).
    /// </summary>
    private static string MapSettingLabel(int code) => code switch
    {
        1 => "允许推送通知",
        2 => "已阻止",
        3 => "每次询问",
        _ => $"其他({code})",
    };

    /// <summary>
    /// Precedence: a policy read error with no effective value shows as uncertain; an effective
    /// policy value wins and hides the profile default; only without policy does the profile's own
    /// default, or its absence, decide the label.
    /// </summary>
    private static string BuildDefaultNotificationLabel(int? prefDefault, BrowserPolicyNotificationSnapshot policy)
    {
        if (policy.HasPolicyReadError && policy.EffectiveDefaultSetting is null)
        {
            return "本地策略读取异常（有效性待确认）";
        }

        if (policy.EffectiveDefaultSetting is not null)
        {
            // The suffix states that HKLM overrides HKCU, which matches how
            // ReadBrowserNotificationPolicy picks the effective value.
            var suffix = policy.HasPolicyConflict ? "（HKLM 覆盖 HKCU）" : string.Empty;
            return $"本地策略（{policy.EffectiveDefaultSource}）：{MapSettingLabel(policy.EffectiveDefaultSetting.Value)}{suffix}";
        }

        if (prefDefault is null)
        {
            return "浏览器默认（未写入显式覆盖）";
        }

        return prefDefault switch
        {
            1 => "用户全局允许（高风险：任意网站均可推送通知）",
            2 => "用户已设为全局阻止网站通知",
            3 => "网站可请求通知权限（每次询问）",
            _ => $"自定义值({prefDefault})",
        };
    }

    /// <summary>
    /// Builds a single line joined by the full-width semicolon, in fixed order: running state,
    /// effective default, conflict, read errors, site counts, malformed count and the browser-type
    /// note.
    /// </summary>
    private static string BuildEffectiveNote(
        int? prefDefault,
        BrowserPolicyNotificationSnapshot policy,
        int allowedCount,
        int sessionOnlyCount,
        int skippedMalformed,
        bool? isRunning,
        string browserId)
    {
        var parts = new List<string>();
        if (isRunning == true)
        {
            parts.Add("浏览器当前会话正在运行（后续修改前需先完全退出）");
        }
        else if (isRunning == null)
        {
            parts.Add("浏览器运行状态未知");
        }

        // The profile's block default is mentioned only when policy neither blocks nor allows,
        // e.g. when the policy value is 3 or absent.
        if (policy.EffectiveDefaultSetting == 2)
        {
            parts.Add($"本地策略（{policy.EffectiveDefaultSource}）已全局禁止通知");
        }
        else if (policy.EffectiveDefaultSetting == 1)
        {
            parts.Add($"本地策略（{policy.EffectiveDefaultSource}）全局允许通知");
        }
        else if (prefDefault == 2)
        {
            parts.Add("用户档案已设为全局阻止网站通知");
        }

        if (policy.HasPolicyConflict)
        {
            parts.Add("存在 HKLM/HKCU 策略冲突（以 HKLM 为准）");
        }

        if (policy.HasPolicyReadError)
        {
            parts.Add("部分策略键读取失败或类型异常");
        }

        // Policy URLs from both hives are summed without removing duplicates, so one URL present
        // in HKLM and HKCU counts twice.
        var policyAllowCount = policy.HklmAllowedUrls.Count + policy.HkcuAllowedUrls.Count;
        // Both branches add the same sentence; the allowed count is always reported, including
        // zero.
        if (allowedCount > 0)
        {
            parts.Add($"档案中解析到 {allowedCount} 条本地显式允许记录");
        }
        else
        {
            parts.Add("档案中解析到 0 条本地显式允许记录");
        }

        if (sessionOnlyCount > 0)
        {
            parts.Add($"另有 {sessionOnlyCount} 条仅限本次会话的临时允许记录");
        }

        if (policyAllowCount > 0)
        {
            parts.Add($"另有 {policyAllowCount} 条策略级允许 URL");
        }

        if (skippedMalformed > 0)
        {
            parts.Add($"跳过 {skippedMalformed} 条异常格式节点");
        }

        // Every browser id other than the two with registry policy paths gets this note.
        if (browserId is not "edge" and not "chrome")
        {
            parts.Add("国产浏览器自有资讯/弹窗开关需独立规则适配");
        }

        return string.Join("；", parts);
    }

    /// <summary>
    /// UserDataRoot must be an absolute per-user path; a null PolicySubKey means no registry policy
    /// is read for that browser.
    /// </summary>
    private sealed record BrowserDefinition(
        string BrowserId,
        string DisplayName,
        string UserDataRoot,
        string ProcessName,
        string? PolicySubKey);
}
