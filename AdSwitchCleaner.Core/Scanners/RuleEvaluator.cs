/*
 * Turns one ad-switch rule into a single RuleScanResult by running applicability gates and then
 * reading and interpreting registry evidence. Evaluate checks the build range, the UBR at the
 * minimum build, the SKU family, the required browser and the required app keyword, in that order,
 * and returns as soon as one gate fails. Only a rule that passes every gate reaches the registry
 * probe. InterpretEvidence then maps read status and value onto an ObservedState and
 * EffectiveStatus pair. Every exit goes through BuildResult, with one timestamp taken at the start
 * of Evaluate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AdSwitchCleaner.Core.Models;

namespace AdSwitchCleaner.Core.Scanners;

/// <summary>
/// 把“规则 + 实测证据 + 环境”解释成一条 RuleScanResult。
/// 纯逻辑，不直接接触 Windows：注册表读取走 IRegistryProbe，便于测试与跨平台。
/// HKCU 只作同机备用证据，永不覆盖主扫描结论。
/// </summary>
public sealed class RuleEvaluator
{
    /// <summary>
    /// Sole source of registry data: a browser-policy rule causes two reads, or four when the
    /// Recommended subkey is also checked, and any other rule causes one.
    /// </summary>
    private readonly IRegistryProbe _registryProbe;
    /// <summary>
    /// Queried once per Evaluate call, so every result carries the time the evaluation started
    /// rather than the time of an individual read.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    public RuleEvaluator(IRegistryProbe registryProbe, TimeProvider? timeProvider = null)
    {
        _registryProbe = registryProbe;
        // When no clock is passed in, the real system clock is used.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Gates run in a fixed order, so a rule outside the build range reports that reason even when
    /// its SKU or app would also exclude it. Skipped results carry a NotRead placeholder instead of
    /// registry evidence.
    /// </summary>
    public RuleScanResult Evaluate(AdSwitchRule rule, SystemEnvironmentInfo env,
        IReadOnlySet<string> detectedBrowserIds, IReadOnlyList<InstalledAppInfo> installedApps)
    {
        // Captured before any gate so skipped results and read results share the same ObservedAt
        // source.
        var now = _timeProvider.GetUtcNow();

        // 1) 系统构建号过滤
        if (rule.AppliesWhen.MinBuild is { } minBuild && env.BuildNumber < minBuild)
        {
            // Example: MinBuild 22621 on build 19045 stops here, and none of the later checks run.
            return BuildSkipped(rule, ObservedState.NotApplicableOsOrBuild, EffectiveStatus.NotApplicable,
                $"仅适用于 Windows Build {minBuild}+，当前系统为 Build {env.BuildNumber}。", now);
        }

        // Both bounds are inclusive; a build equal to MaxBuild passes.
        if (rule.AppliesWhen.MaxBuild is { } maxBuild && env.BuildNumber > maxBuild)
        {
            return BuildSkipped(rule, ObservedState.NotApplicableOsOrBuild, EffectiveStatus.NotApplicable,
                $"仅适用于 Windows Build <= {maxBuild}，当前系统为 Build {env.BuildNumber}。", now);
        }

        // 1.5) UBR 细粒度过滤
        // 构建号恰好等于最低构建号时，再按修订号（UBR）判定。
        // 如果无法读取 UBR（不明确）统一向保守侧判定：声明需确认。
        if (rule.AppliesWhen.MinBuild is { } exactMinForUbr)
        {
            // UBR only matters when the build equals MinBuild exactly. Example: MinBuild 22621,
            // MinUbr 1000; build 22621.900 is not applicable, 22621.1000 passes, and 22631.5
            // passes without any UBR check because its build is already above the minimum.
            if (rule.AppliesWhen.MinUbr is { } minUbr)
            {
                if (env.BuildNumber == exactMinForUbr)
                {
                    // An unreadable UBR leads to NeedsConfirmation instead of NotApplicable, so
                    // the rule is not silently dropped.
                    if (env.Ubr is null)
                    {
                        return BuildSkipped(rule, ObservedState.SkuUnknownNeedsConfirmation, EffectiveStatus.NeedsConfirmation,
                            $"规则要求修订号 {exactMinForUbr}.{minUbr}+，但当前系统 UBR 未知，需人工确认。" , now);
                    }

                    if (env.Ubr.Value < minUbr)
                    {
                        return BuildSkipped(rule, ObservedState.NotApplicableOsOrBuild, EffectiveStatus.NotApplicable,
                            $"需要修订号 {exactMinForUbr}.{minUbr}+，当前为 {env.BuildNumber}.{env.Ubr}。", now);
                    }
                }
            }
        }

        // 2) Windows SKU 族过滤
        var supported = rule.AppliesWhen.SupportedSkus;
        // A null or empty list means the rule has no SKU restriction.
        if (supported is not null && supported.Count > 0)
        {
            // Unknown is checked before membership, so an unclassifiable edition asks for
            // confirmation instead of being reported as an unsupported SKU.
            if (env.SkuFamily == WindowsSkuFamily.Unknown)
            {
                return BuildSkipped(rule, ObservedState.SkuUnknownNeedsConfirmation, EffectiveStatus.NeedsConfirmation,
                    $"当前 Windows 版本 ({env.EditionId}) 无法归类，无法判断该策略是否生效。", now);
            }
            if (!supported.Contains(env.SkuFamily))
            {
                // The message lists the supported families by their enum names, separated by
                // slashes.
                var supportedNames = string.Join("/", supported);
                return BuildSkipped(rule, ObservedState.NotApplicableSku, EffectiveStatus.NotApplicable,
                    $"此官方组策略仅对 {supportedNames} 生效，当前系统版本为 {env.EditionId}（{env.SkuFamily}）。", now);
            }
        }

        // 3) 浏览器安装检测过滤
        if (!string.IsNullOrWhiteSpace(rule.AppliesWhen.RequiredBrowserId) &&
            !detectedBrowserIds.Contains(rule.AppliesWhen.RequiredBrowserId!))
        {
            // The id is looked up in the detected set as given; whether case matters depends on
            // the comparer of the set the caller passes in.
            return BuildSkipped(rule, ObservedState.NotApplicableAppNotInstalled, EffectiveStatus.NotApplicable,
                $"本机未检测到 {rule.AppName}，跳过此项。", now);
        }

        // 4) 其他应用安装关键词过滤
        if (!string.IsNullOrWhiteSpace(rule.AppliesWhen.RequiredAppKeyword))
        {
            // An app counts only if its name contains the required keyword and, when an exclude
            // keyword is set, does not contain it; both tests ignore case. Example: required
            // "Office" with exclude "Viewer" accepts "Office 365" and rejects "Office Viewer".
            bool found = installedApps.Any(a => a.DisplayName.Contains(rule.AppliesWhen.RequiredAppKeyword!, StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrWhiteSpace(rule.AppliesWhen.ExcludeAppKeyword) ||
                    !a.DisplayName.Contains(rule.AppliesWhen.ExcludeAppKeyword!, StringComparison.OrdinalIgnoreCase)));
            if (!found)
            {
                return BuildSkipped(rule, ObservedState.NotApplicableAppNotInstalled, EffectiveStatus.NotApplicable,
                    $"本机未检测到已安装 {rule.AppName}，跳过此项。", now);
            }
        }

        // 浏览器策略同时按 HKLM 与 HKCU 读取。
        // HKLM（本机）为系统级配置，读到值时绝不被 HKCU 覆盖；
        // HKCU 仅作同机备用证据。
        RawRegistryEvidence evidence;
        // The secondary evidence is whichever hive was not chosen as primary evidence, so it can
        // be HKLM when the primary came from HKCU.
        RawRegistryEvidence? secondaryEvidence = null, recommendedEvidence = null;
        // Browser policies ignore rule.Locator.Hive and always probe both HKLM and HKCU at the
        // same view, subkey and value name.
        if (rule.Category == RuleCategory.BrowserPolicy)
        {
            var hklm = _registryProbe.ReadValue(RegistryHiveKind.HKLM, rule.Locator.View, rule.Locator.SubKey, rule.Locator.ValueName);
            var hkcu = _registryProbe.ReadValue(RegistryHiveKind.HKCU, rule.Locator.View, rule.Locator.SubKey, rule.Locator.ValueName);

            // 主证据：HKLM 读到值或读取失败（AccessDenied / Error）时使用 HKLM；
            // HKLM 无该键/值时回退到 HKCU。
            evidence = hklm.ReadStatus is RegistryReadStatus.Success or RegistryReadStatus.AccessDenied or RegistryReadStatus.Error
                ? hklm
                : hkcu;

            // 备用证据：主证据为 HKCU 时取 HKLM，其他情况取 HKCU。
            secondaryEvidence = ReferenceEquals(evidence, hklm) ? hkcu : hklm;

            // The Recommended lookup happens at read time regardless of the primary result, but
            // InterpretEvidence consults it only when the primary value or key is missing.
            if (rule.Locator.AlsoCheckRecommendedSubKey)
            {
                // Example: a subkey of Policies\X becomes Policies\X\Recommended.
                var subKeyRec = rule.Locator.SubKey + "\\Recommended";
                var recHklm = _registryProbe.ReadValue(RegistryHiveKind.HKLM, rule.Locator.View, subKeyRec, rule.Locator.ValueName);
                var recHkcu = _registryProbe.ReadValue(RegistryHiveKind.HKCU, rule.Locator.View, subKeyRec, rule.Locator.ValueName);
                // HKLM wins whenever it produced a value or a failure; HKCU is used only when HKLM
                // is missing there. When both are missing the result is null, so a non-null value
                // here always has status Success, AccessDenied or Error.
                recommendedEvidence = recHklm.ReadStatus is RegistryReadStatus.Success or RegistryReadStatus.AccessDenied or RegistryReadStatus.Error
                    ? recHklm
                    : recHkcu.ReadStatus is RegistryReadStatus.Success or RegistryReadStatus.AccessDenied or RegistryReadStatus.Error
                        ? recHkcu
                        : null;
            }
            else
            {
                // Leaves the recommended slot empty, so the missing-value path falls back to the
                // rule's missing behavior.
                recommendedEvidence = null;
            }
        }
        else
        {
            // A non-browser rule reads only its own hive, so its secondary and recommended
            // evidence stay null.
            evidence = _registryProbe.ReadValue(rule.Locator.Hive, rule.Locator.View, rule.Locator.SubKey, rule.Locator.ValueName);
        }

        // The gates have all passed at this point, so the outcome now depends only on the evidence
        // read.
        return InterpretEvidence(rule, evidence, secondaryEvidence, recommendedEvidence, now);
    }

    /// <summary>
    /// Failures are checked before absence, and absence before value content, so a denied read is
    /// never mistaken for a missing value. Statuses not matched by the first three checks fall
    /// through to the value comparison.
    /// </summary>
    private static RuleScanResult InterpretEvidence(AdSwitchRule rule, RawRegistryEvidence evidence,
        RawRegistryEvidence? secondaryEvidence, RawRegistryEvidence? recommendedEvidence, DateTimeOffset now)
    {
        if (evidence.ReadStatus == RegistryReadStatus.AccessDenied)
        {
            // A denied primary read reports ReadFailed, even when the secondary hive was readable.
            return BuildResult(rule, ObservedState.AccessDenied, EffectiveStatus.ReadFailed,
                $"无权读取注册表路径 {evidence.FullPath}（AccessDenied）。", evidence, secondaryEvidence, recommendedEvidence, now);
        }

        if (evidence.ReadStatus == RegistryReadStatus.Error)
        {
            return BuildResult(rule, ObservedState.ParseError, EffectiveStatus.ReadFailed,
                $"读取失败：{evidence.ErrorMessage}", evidence, secondaryEvidence, recommendedEvidence, now);
        }

        if (evidence.ReadStatus == RegistryReadStatus.KeyMissing ||
            evidence.ReadStatus == RegistryReadStatus.ValueMissing)
        {
            // KeyMissing and ValueMissing can map to different behaviors on the same rule.
            var missingBehavior = evidence.ReadStatus == RegistryReadStatus.KeyMissing
                ? rule.Interpretation.WhenKeyMissing
                : rule.Interpretation.WhenValueMissing;

            // 补充检查：强制策略未配置（值不存在）时，尝试读取同路径下 Recommended 子键
            if (recommendedEvidence is not null)
            {
                // Recommended 本身失败/不可读时，不能回退为旧的默认/未知语义
                if (recommendedEvidence.ReadStatus is RegistryReadStatus.AccessDenied or RegistryReadStatus.Error)
                {
                    // A failed Recommended read reports ReadFailed here rather than falling back
                    // to the rule's default meaning.
                    return BuildResult(rule,
                        recommendedEvidence.ReadStatus == RegistryReadStatus.AccessDenied
                            ? ObservedState.AccessDenied
                            : ObservedState.ParseError,
                        EffectiveStatus.ReadFailed,
                        "强制策略未配置，但读取推荐级策略（Recommended）失败：" + recommendedEvidence.ErrorMessage,
                        evidence, secondaryEvidence, recommendedEvidence, now);
                }

                // recommendedEvidence.ReadStatus == Success 时：读到实际推荐值
                if (recommendedEvidence.ReadStatus == RegistryReadStatus.Success)
                {
                    // The Recommended value is held to the same expected kind as the enforced
                    // value.
                    if (!IsKindMatch(rule.Locator.ValueKind, recommendedEvidence.ActualValueKind))
                    {
                        return BuildResult(rule, ObservedState.UnexpectedValueOrType, EffectiveStatus.NeedsConfirmation,
                            $"推荐级策略（Recommended）值类型异常：期望 {rule.Locator.ValueKind}，实际 {recommendedEvidence.ActualValueKind}。",
                            evidence, secondaryEvidence, recommendedEvidence, now);
                    }

                    // Even a matching off value only yields NeedsConfirmation, because recommended
                    // policies leave the final state to the user.
                    if (string.Equals(recommendedEvidence.RawValue, rule.Interpretation.OffValue, StringComparison.OrdinalIgnoreCase))
                    {
                        return BuildResult(rule, ObservedState.RecommendedOff, EffectiveStatus.NeedsConfirmation,
                            $"已配置推荐级策略（Recommended = {recommendedEvidence.RawValue}），但用户可在浏览器内覆盖，需核对实际界面状态。",
                            evidence, secondaryEvidence, recommendedEvidence, now);
                    }

                    if (rule.Interpretation.OnValues is { Count: > 0 } recommendedOnValues &&
                        recommendedOnValues.Any(v => string.Equals(v, recommendedEvidence.RawValue, StringComparison.OrdinalIgnoreCase)))
                    {
                        return BuildResult(rule, ObservedState.RecommendedOn, EffectiveStatus.NeedsConfirmation,
                            $"推荐级策略（Recommended = {recommendedEvidence.RawValue}）为允许状态，可被用户界面设置覆盖。",
                            evidence, secondaryEvidence, recommendedEvidence, now);
                    }

                    // A Recommended value that is neither the off value nor one of the on values
                    // is reported as unexpected.
                    return BuildResult(rule, ObservedState.UnexpectedValueOrType, EffectiveStatus.NeedsConfirmation,
                        $"推荐级策略（Recommended）值不在预期范围内：{recommendedEvidence.RawValue}。",
                        evidence, secondaryEvidence, recommendedEvidence, now);
                }
            }

            // Reached only when recommendedEvidence is null, because Evaluate sets it only to
            // Success, AccessDenied or Error, and each of those returns above. Unlisted behaviors
            // fall into the last arm.
            return missingBehavior switch
            {
                MissingBehavior.KnownDefaultOn => BuildResult(rule, ObservedState.KnownDefaultOn, EffectiveStatus.AdSwitchOn,
                    "未读到关闭值，按已核实规则默认处于开启状态。", evidence, secondaryEvidence, recommendedEvidence, now),
                MissingBehavior.KnownDefaultOff => BuildResult(rule, ObservedState.KnownDefaultOff, EffectiveStatus.AdSwitchOff,
                    "未配置该项，默认处于关闭状态。", evidence, secondaryEvidence, recommendedEvidence, now),
                MissingBehavior.PolicyNotConfigured => BuildResult(rule, ObservedState.PolicyNotConfigured, EffectiveStatus.NeedsConfirmation,
                    "本地官方策略未配置（最终状态由软件原生设置决定）。", evidence, secondaryEvidence, recommendedEvidence, now),
                _ => BuildResult(rule, ObservedState.UnknownMissing, EffectiveStatus.NeedsConfirmation,
                    "当前扫描未读到该注册表值，需结合系统设置界面进一步核对。", evidence, secondaryEvidence, recommendedEvidence, now)
            };
        }

        // 已读到值：严格匹配关闭值与开启值
        if (!IsKindMatch(rule.Locator.ValueKind, evidence.ActualValueKind))
        {
            // A type mismatch stops evaluation before the value is compared, so a string "0"
            // cannot pass as a DWord off value.
            return BuildResult(rule, ObservedState.UnexpectedValueOrType, EffectiveStatus.NeedsConfirmation,
                $"注册表值类型异常：期望 {rule.Locator.ValueKind}，实际为 {evidence.ActualValueKind}（值={evidence.RawValue}）。", evidence, secondaryEvidence, recommendedEvidence, now);
        }

        // The off value is tested before the on values, so a value listed in both is reported as
        // off.
        if (string.Equals(evidence.RawValue, rule.Interpretation.OffValue, StringComparison.OrdinalIgnoreCase))
        {
            return BuildResult(rule, ObservedState.ExplicitOff, EffectiveStatus.AdSwitchOff,
                $"已读到关闭值（{evidence.RawValue}）。", evidence, secondaryEvidence, recommendedEvidence, now);
        }

        // A null or empty OnValues list means no value can count as explicitly on; anything other
        // than the off value then lands in the final branch.
        if (rule.Interpretation.OnValues is { Count: > 0 } onValues &&
            onValues.Any(v => string.Equals(v, evidence.RawValue, StringComparison.OrdinalIgnoreCase)))
        {
            return BuildResult(rule, ObservedState.ExplicitOn, EffectiveStatus.AdSwitchOn,
                $"已读到开启值（当前值 = {evidence.RawValue}，关闭值应为 {rule.Interpretation.OffValue}）。", evidence, secondaryEvidence, recommendedEvidence, now);
        }

        // The value was read and has the right type but matches neither list, so the outcome is
        // left for confirmation.
        return BuildResult(rule, ObservedState.UnexpectedValueOrType, EffectiveStatus.NeedsConfirmation,
            $"读到非关闭值：{evidence.RawValue}（期望关闭值={rule.Interpretation.OffValue}）。", evidence, secondaryEvidence, recommendedEvidence, now);
    }

    /// <summary>
    /// Compares against the type name the probe reports, ignoring case; any expected kind other
    /// than the three listed never matches, so values of that kind always end up as
    /// NeedsConfirmation.
    /// </summary>
    private static bool IsKindMatch(ExpectedValueKind expected, string actualKind) => expected switch
    {
        ExpectedValueKind.DWord => string.Equals(actualKind, "DWord", StringComparison.OrdinalIgnoreCase),
        ExpectedValueKind.String => string.Equals(actualKind, "String", StringComparison.OrdinalIgnoreCase),
        ExpectedValueKind.ExpandString => string.Equals(actualKind, "ExpandString", StringComparison.OrdinalIgnoreCase),
        _ => false
    };

    /// <summary>
    /// The placeholder path always uses the rule's own hive, even for browser policies that would
    /// read both hives, and leaves secondary and recommended evidence empty.
    /// </summary>
    private static RuleScanResult BuildSkipped(AdSwitchRule rule, ObservedState state, EffectiveStatus effective, string reason, DateTimeOffset now)
    {
        // 跳过场景没有读注册表：构造一条空证据。
        var empty = new RawRegistryEvidence
        {
            FullPath = $"{rule.Locator.Hive}\\{rule.Locator.SubKey}\\{rule.Locator.ValueName}",
            RegistryView = rule.Locator.View.ToString(),
            ReadStatus = RegistryReadStatus.NotRead
        };
        // Shares BuildResult with the read paths, so skipped and evaluated results carry the same
        // rule metadata fields.
        return BuildResult(rule, state, effective, reason, empty, null, null, now);
    }

    /// <summary>
    /// Copies the rule's descriptive and permission fields unchanged and adds the verdict, reason,
    /// evidence and timestamp; no field is computed here.
    /// </summary>
    private static RuleScanResult BuildResult(AdSwitchRule rule, ObservedState observed, EffectiveStatus effective,
        string reason, RawRegistryEvidence evidence, RawRegistryEvidence? secondaryEvidence,
        RawRegistryEvidence? recommendedEvidence, DateTimeOffset now) => new()
    {
        RuleId = rule.RuleId,
        Revision = rule.Revision,
        Category = rule.Category,
        AppName = rule.AppName,
        Title = rule.Title,
        PlainDescription = rule.PlainDescription,
        RiskLevel = rule.RiskLevel,
        RequiresAdminToModify = rule.RequiresAdminToModify,
        CanAutoDisable = rule.CanAutoDisable,
        ObservedState = observed,
        EffectiveStatus = effective,
        StatusReason = reason,
        Evidence = evidence,
        SecondaryEvidence = secondaryEvidence,
        RecommendedPolicyEvidence = recommendedEvidence,
        SideEffectNote = rule.SideEffectNote,
        OfficialUiPath = rule.OfficialUiPath,
        ObservedAt = now
    };
}
