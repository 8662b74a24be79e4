/*
 * Changes and restores registry values named by trusted rules, keeping a snapshot of each value's
 * prior state. SetAdSwitchState checks the license and the rule, then picks the target value and
 * hands it to WriteRegistryRuleValue. That method records or refreshes the rule's snapshot and
 * writes the value inside _snapshotStore.ExecuteLocked. RollbackRegistrySnapshot also runs under
 * that lock; it checks that the registry still holds the last written value, then restores the
 * original value or deletes the one the tool created. RollbackAllRegistrySnapshots runs it once
 * per stored snapshot, and SetTypedValue performs the typed writes in both directions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;
using AdSwitchCleaner.Core.Models;
using AdSwitchCleaner.Core.Scanners;

namespace AdSwitchCleaner.Core.Services;

/// <summary>
/// Outcome of each operation; ConflictDetected is set only when rollback finds the registry
/// unreadable or changed since the last write.
/// </summary>
public sealed record OperationResult(
    bool Success, 
    string Message, 
    bool RequiresElevation = false, 
    bool ConflictDetected = false);

/// <summary>
/// 负责修改、还原和回滚注册表类别的开关。
/// 遵循标准操作流程（SOP）：
/// 1. 状态读取与造快照 (保存旧值到沙盒快照)
/// 2. 依规范安全写入 (采用带类型的注册表 DWORD/String 写入)
/// 3. 安全可审计校验 (通过重读注册表回填状态)
/// </summary>
public sealed partial class RegistrySwitchService
{
    /// <summary>
    /// These are the value kinds a rollback can write back through SetTypedValue; names match
    /// ignoring case, so "dword" is accepted as well as "DWord".
    /// </summary>
    private static readonly HashSet<string> SupportedLosslessKinds = new(StringComparer.OrdinalIgnoreCase)
    {
        "DWord", "String", "ExpandString"
    };
    private readonly IRegistryProbe _probe;
    private readonly SnapshotStore _snapshotStore;
    private readonly ILicenseGate _licenseGate;
    private readonly IReadOnlyDictionary<string, AdSwitchRule> _trustedRules;

    public RegistrySwitchService(
        IRegistryProbe probe, 
        SnapshotStore snapshotStore, 
        ILicenseGate licenseGate, 
        IReadOnlyList<AdSwitchRule> trustedRules)
    {
        _probe = probe;
        _snapshotStore = snapshotStore;
        _licenseGate = licenseGate;
        // Keyed by RuleId ignoring case; ToDictionary throws ArgumentException when two rules
        // share an id, even one differing only by case, so construction fails on duplicates.
        _trustedRules = trustedRules.ToDictionary(r => r.RuleId, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 安全地修改单条受信任的系统级或应用级开关。
    /// </summary>
    public OperationResult SetAdSwitchState(AdSwitchRule rule, bool desiredAdOn)
    {
        // The license check comes first, so without activation no rule is looked up or written.
        if (!_licenseGate.IsActivated)
        {
            return new OperationResult(false, "请先在「密钥与一键还原」页面输入有效授权密钥解锁开关控制功能。");
        }

        // 强化安全：从受信任配置库解析规则，拒绝来自前端直接注入的规则
        if (!_trustedRules.TryGetValue(rule.RuleId, out var trustedRule))
        {
            return new OperationResult(false, "拒绝修改不在受信任规则库内的规则：" + rule.RuleId);
        }

        // 仅检测类规则不支持写入
        if (trustedRule.RiskLevel == RiskLevel.ObserveOnly)
        {
            return new OperationResult(false, "此项为仅观测项，不支持自动修改。");
        }

        // Turning ads on writes the first entry of OnValues, and turning them off writes OffValue.
        // A rule with no OnValues yields null here and is refused below.
        var targetValue = desiredAdOn
            ? trustedRule.Interpretation.OnValues?.FirstOrDefault()
            : trustedRule.Interpretation.OffValue;

        // Whitespace-only values are refused too, so a blank OffValue never reaches the registry.
        if (string.IsNullOrWhiteSpace(targetValue))
        {
            return new OperationResult(false, "此规则未定义对应的目标值（若需恢复原状请使用「还原」功能）。");
        }

        // The trusted rule, not the caller's object, supplies the locator, title and value kind
        // for the write.
        return WriteRegistryRuleValue(trustedRule, targetValue);
    }

    /// <summary>
    /// 根据 SnapshotId 回滚单条注册表快照。
    /// </summary>
    /// <param name="snapshotId">要回滚的快照的唯一标记</param>
    /// <param name="forceOverwriteConflict">当当前注册表值与本次快照期望写入值不一致时，是否仍然执行回滚。</param>
    public OperationResult RollbackRegistrySnapshot(string snapshotId, bool forceOverwriteConflict = false)
    {
        try
        {
            // All reads and changes of the snapshot state happen inside this lock; each return
            // pairs a flag with the result, and every explicit refusal or failure path here
            // returns false.
            return _snapshotStore.ExecuteLocked<OperationResult>(state =>
            {
                // Snapshot ids are compared case-sensitively, unlike RuleId lookups.
                var snapshot = state.RegistrySnapshots.FirstOrDefault(s => s.SnapshotId == snapshotId);
                if (snapshot == null)
                {
                    return (false, new OperationResult(false, "未找到指定的快照：" + snapshotId));
                }

                // 校验 UserSid 是否属于当前 App 用户
                using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                var currentSid = identity.User?.Value;
                // The owner check is skipped when forcing, when the snapshot has no SID, or when
                // the current identity has none; otherwise the SIDs must match ignoring case.
                if (!forceOverwriteConflict && !string.IsNullOrWhiteSpace(snapshot.UserSid) && currentSid != null && 
                    !string.Equals(snapshot.UserSid, currentSid, StringComparison.OrdinalIgnoreCase))
                {
                    return (false, new OperationResult(false, "此快照属于其他系统用户（SID 不匹配），无法回滚。"));
                }

                var subKey = snapshot.SubKey;
                var valueName = snapshot.ValueName;

                // Without force, rollback goes ahead only if the registry still holds exactly the
                // value and kind this tool last wrote.
                if (!forceOverwriteConflict)
                {
                    var expectedRawValue = snapshot.LastWrittenRawValue;
                    var expectedKindStr = snapshot.LastWrittenValueKind;

                    if (expectedRawValue == null || snapshot.LastWrittenValueKind == null)
                    {
                        return (false, new OperationResult(false, "快照缺少写入基准值，无法验证当前冲突。"));
                    }

                    var probeResult = _probe.ReadValue(snapshot.Hive, snapshot.View, subKey, valueName);

                    var currentStatus = probeResult.ReadStatus;
                    var currentRawValue = probeResult.RawValue;

                    // Any read status other than Success is refused and flagged as a conflict.
                    if (currentStatus != RegistryReadStatus.Success)
                    {
                        return (false, new OperationResult(false, $"当前注册表读取异常（状态：{currentStatus}），拒绝回滚。", ConflictDetected: true));
                    }

                    // The probe names kinds as LastWrittenValueKind stores them. Any other kind, such
                    // as Binary, never matches and so counts as a conflict.
                    var currentKindStr = probeResult.ActualValueKind;

                    // Value and kind both compare ignoring case; a written "1" read back as "1" of
                    // kind "DWord" passes, while "2", or kind "String", fails.
                    if (!string.Equals(currentRawValue, expectedRawValue, StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(currentKindStr, expectedKindStr, StringComparison.OrdinalIgnoreCase))
                    {
                        var msg = $"检测到冲突：当前注册表值已被手动更改（现值：{currentRawValue ?? "无"}，类型：{currentKindStr}），与本次记录的写入值（{expectedRawValue}）不一致。默认取消回滚，以防覆盖您的手动修改。";
                        return (false, new OperationResult(false, msg, ConflictDetected: true));
                    }
                }

                // This check runs even when forcing, so a snapshot with a blank path or value name
                // is never rolled back.
                if (string.IsNullOrWhiteSpace(subKey) || string.IsNullOrWhiteSpace(valueName))
                {
                    return (false, new OperationResult(false, "快照不完整，缺少原始 SubKey 或 ValueName。"));
                }

                // A value that existed before is written back with its original kind; one that did
                // not is deleted.
                if (snapshot.ValueExistedBefore)
                {
                    var originalRawValue = snapshot.OriginalRawValue;
                    var originalValueKind = snapshot.OriginalValueKind;

                    if (originalRawValue == null || string.IsNullOrWhiteSpace(originalValueKind))
                    {
                        return (false, new OperationResult(false, "快照数据不完整（缺少原始值或类型），无法回滚该值。"));
                    }

                    // Kinds outside the lossless set, such as Binary, are refused before anything
                    // is written.
                    if (!SupportedLosslessKinds.Contains(originalValueKind))
                    {
                        return (false, new OperationResult(false, $"由于全生命周期为低风险项，不支持无损回滚 {originalValueKind} 类型的值（支持 DWord、String 及 ExpandString）。"));
                    }

                    try
                    {
                        // The key is created again if it was removed after the write, so the
                        // original value can still be put back.
                        using var writeKey = OpenSubKeyWritable(snapshot.Hive, subKey, snapshot.View)
                            ?? CreateSubKeyWritable(snapshot.Hive, subKey, snapshot.View);

                        if (writeKey == null)
                        {
                            return (false, new OperationResult(false, "无法创建或打开注册表键。"));
                        }

                        SetTypedValue(writeKey, valueName, originalValueKind, originalRawValue);
                        // The snapshot is removed from state only after the write has succeeded.
                        return RemoveSnapshotAfterSuccessfulRollback(state, snapshot);
                    }
                    catch (Exception ex)
                    {
                        return (false, new OperationResult(false, $"无损回滚覆盖失败：{ex.Message}"));
                    }
                }
                else
                {
                    try
                    {
                        // A missing key is skipped; DeleteValue with false does not throw when the
                        // value is already gone.
                        using var writeKey = OpenSubKeyWritable(snapshot.Hive, subKey, snapshot.View);
                        if (writeKey != null)
                        {
                            writeKey.DeleteValue(valueName, false);
                        }

                        // Only a key whose last path segment has the tool's creation prefix is
                        // deleted. For example, "AdSwitchCleaner_Created_Root" splits into one
                        // segment, so the parent path joins to the empty string.
                        var subKeyParts = subKey.Split('\\');
                        if (subKeyParts.Length > 0 && subKeyParts[^1].StartsWith("AdSwitchCleaner_Created_", StringComparison.OrdinalIgnoreCase))
                        {
                            using var parentKey = OpenSubKeyWritable(snapshot.Hive, string.Join('\\', subKeyParts[..^1]), snapshot.View);
                            // DeleteSubKey with false ignores an absent key but throws if the key
                            // still has subkeys, and the catch below reports that.
                            parentKey?.DeleteSubKey(subKeyParts[^1], false);
                        }

                        return RemoveSnapshotAfterSuccessfulRollback(state, snapshot);
                    }
                    catch (Exception ex)
                    {
                        return (false, new OperationResult(false, $"删除本工具新建的值失败：{ex.Message}"));
                    }
                }
            });
        }
        catch (Exception ex)
        {
            // Any exception escaping ExecuteLocked, such as one from the identity lookup, becomes
            // a failed result.
            return new OperationResult(false, ex.Message);
        }
    }

    /// <summary>
    /// 回滚本次会话中当前磁盘快照记录的所有注册表快照。
    /// </summary>
    public List<OperationResult> RollbackAllRegistrySnapshots()
    {
        // A failed strict load returns a single failed result and rolls nothing back.
        var (success, snapshot, error) = _snapshotStore.TryLoadStrict();
        if (!success)
        {
            return [new OperationResult(false, "读取快照失败：" + error)];
        }

        // Ids are copied first because each rollback takes the lock on its own and may remove its
        // snapshot from the stored list.
        var ids = snapshot.RegistrySnapshots.Select(s => s.SnapshotId).ToList();
        var results = new List<OperationResult>(ids.Count);
        foreach (var id in ids)
        {
            // No force flag is passed, so conflicting or other-user snapshots fail one by one
            // without stopping the rest; the list holds one result per id, in stored order.
            results.Add(RollbackRegistrySnapshot(id));
        }
        return results;
    }

    private OperationResult WriteRegistryRuleValue(AdSwitchRule rule, string targetRawValue)
    {
        try
        {
            return _snapshotStore.ExecuteLocked<OperationResult>(state =>
            {
                // An empty SubKey names the marker key that the write creates, so the snapshot
                // holds the path that was written and rollback can remove it.
                var subKey = string.IsNullOrEmpty(rule.Locator.SubKey) ? "AdSwitchCleaner_Created_Root" : rule.Locator.SubKey;
                var valueName = rule.Locator.ValueName;

                using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                var currentSid = identity.User?.Value ?? string.Empty;
                // This method keeps at most one snapshot per RuleId; finding one means a repeat
                // write, whose recorded original state must carry over.
                var snapshot = state.RegistrySnapshots.FirstOrDefault(s => 
                    string.Equals(s.RuleId, rule.RuleId, StringComparison.OrdinalIgnoreCase));

                bool keyExists = false;
                bool valueExists = false;
                string? rawValueBefore = null;
                string? kindBefore = null;

                // A read failure refuses the first change, since its snapshot could not restore
                // the original value. A repeat write keeps the first snapshot and goes on.
                try
                {
                    using var readKey = OpenSubKeyReadOnly(rule.Locator.Hive, subKey, rule.Locator.View);
                    if (readKey != null)
                    {
                        keyExists = true;
                        // GetValue returning null is taken to mean the value is absent; the kind
                        // and raw text come from RegistryValueSerializer.
                        if (readKey.GetValue(valueName, null) is not null)
                        {
                            valueExists = true;
                            (kindBefore, rawValueBefore) = RegistryValueSerializer.SerializeForJson(readKey, valueName);
                        }
                    }
                }
                catch (Exception ex) when (snapshot == null)
                {
                    return (false, new OperationResult(false, $"读取原始值失败，为确保可还原已取消修改：{ex.Message}"));
                }
                catch
                {
                }

                if (snapshot != null)
                {
                    // The new SnapshotId, last-written fields and LastModifiedAt replace the old
                    // ones. The original value, existence flags, UserSid, SubKey and
                    // FirstModifiedAt carry over from the first write.
                    snapshot = snapshot with
                    {
                        SnapshotId = Guid.NewGuid().ToString("N"),
                        LastWrittenValueKind = rule.Locator.ValueKind == ExpectedValueKind.DWord ? "DWord" : "String",
                        LastWrittenRawValue = targetRawValue,
                        LastModifiedAt = DateTimeOffset.Now
                    };
                    // Removing every snapshot for the rule before adding leaves a single entry per
                    // RuleId.
                    state.RegistrySnapshots.RemoveAll(s => 
                        string.Equals(s.RuleId, rule.RuleId, StringComparison.OrdinalIgnoreCase));
                    state.RegistrySnapshots.Add(snapshot);
                }
                else
                {
                    // UserSid is empty when the current identity has no SID, and the rollback
                    // owner check then skips it.
                    snapshot = new RegistryChangeSnapshot
                    {
                        SnapshotId = Guid.NewGuid().ToString("N"),
                        RuleId = rule.RuleId,
                        DisplayTitle = rule.Title,
                        Hive = rule.Locator.Hive,
                        View = rule.Locator.View,
                        UserSid = currentSid,
                        SubKey = subKey,
                        ValueName = valueName,
                        KeyExistedBefore = keyExists,
                        ValueExistedBefore = valueExists,
                        OriginalValueKind = kindBefore,
                        OriginalRawValue = rawValueBefore,
                        LastWrittenValueKind = rule.Locator.ValueKind == ExpectedValueKind.DWord ? "DWord" : "String",
                        LastWrittenRawValue = targetRawValue,
                        FirstModifiedAt = DateTimeOffset.Now,
                        LastModifiedAt = DateTimeOffset.Now
                    };
                    state.RegistrySnapshots.Add(snapshot);
                }

                OperationResult result;
                try
                {
                    // The snapshot is already added to state before the registry is touched here.
                    using var writeKey = OpenSubKeyWritable(rule.Locator.Hive, subKey, rule.Locator.View)
                        ?? CreateSubKeyWritable(rule.Locator.Hive, subKey, rule.Locator.View);

                    if (writeKey == null)
                    {
                        // RollbackSaved is cleared on both failure paths of the write.
                        state.RollbackSaved = false;
                        return (false, new OperationResult(false, "无法创建或打开目标注册表键，拒绝操作。"));
                    }

                    // Rules of any kind other than DWord are written as String, never as
                    // ExpandString.
                    SetTypedValue(writeKey, valueName, rule.Locator.ValueKind == ExpectedValueKind.DWord ? "DWord" : "String", targetRawValue);
                    result = new OperationResult(
                        true, 
                        $"已成功修改 {rule.Title}，回滚沙盒底座快照已落盘。");
                }
                catch (Exception ex)
                {
                    state.RollbackSaved = false;
                    result = new OperationResult(false, $"写入注册表失败（请确认当前以管理员权限运行本工具且值类型正确）：{ex.Message}");
                }
                // A failed write still returns true as the flag, paired with the failed result.
                return (true, result);
            });
        }
        catch (Exception ex)
        {
            return new OperationResult(false, ex.Message);
        }
    }

    /// <summary>
    /// Writes rawValue as the named kind; any kind string other than DWord or ExpandString is
    /// written as String.
    /// </summary>
    private static void SetTypedValue(RegistryKey key, string valueName, string valueKindStr, string rawValue)
    {
        if (string.Equals(valueKindStr, "DWord", StringComparison.OrdinalIgnoreCase))
        {
            // 使用严格解析确保 DWord 为安全的 32 位无符号整数
            var parsed = uint.Parse(rawValue, NumberStyles.None, CultureInfo.InvariantCulture);
            // NumberStyles.None accepts only plain digits, so "-1", " 5" or "0x10" throw
            // FormatException and "4294967296" throws OverflowException. The unchecked cast keeps
            // the 32 bits, so "4294967295" becomes int -1 and is stored as 0xFFFFFFFF.
            key.SetValue(valueName, (int)parsed, RegistryValueKind.DWord);
        }
        else if (string.Equals(valueKindStr, "ExpandString", StringComparison.OrdinalIgnoreCase))
        {
            key.SetValue(valueName, rawValue, RegistryValueKind.ExpandString);
        }
        else
        {
            key.SetValue(valueName, rawValue, RegistryValueKind.String);
        }
    }

    /// <summary>
    /// Any view other than the two explicit ones falls back to RegistryView.Default.
    /// </summary>
    private static RegistryView MapView(RegistryViewKind view) => view switch
    {
        RegistryViewKind.Registry64 => RegistryView.Registry64,
        RegistryViewKind.Registry32 => RegistryView.Registry32,
        _ => RegistryView.Default
    };
}
