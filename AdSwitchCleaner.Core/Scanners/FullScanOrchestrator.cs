/*
 * Builds one read-only ScanReport of the machine. It first detects the environment and scans
 * browsers and installed apps, then evaluates every rule of the given pack against those three
 * results. Next it scans startup items and scheduled tasks. All of this is folded into per-rule
 * results plus summary counts. Scanners and the evaluator are created fresh on each call, and no
 * exception is caught here, so a scanner or rule that throws ends the scan.
 */
using AdSwitchCleaner.Core.Models;
using AdSwitchCleaner.Core.Rules;

namespace AdSwitchCleaner.Core.Scanners;

/// <summary>
/// Runs every read-only scanner once and gathers their results into one ScanReport. Nothing is
/// written.
/// </summary>
public sealed class FullScanOrchestrator
{
    public const string ReportSchemaVersion = "1";

    /// <summary>
    /// Passed to both the browser scanner and the rule evaluator, so both read the registry through
    /// the same probe.
    /// </summary>
    private readonly IRegistryProbe _registryProbe;

    public FullScanOrchestrator(IRegistryProbe registryProbe)
    {
        _registryProbe = registryProbe;
    }

    /// <summary>
    /// Scanner warnings are collected, not thrown. Every rule of the pack is evaluated against the
    /// detected environment, browsers and installed apps.
    /// </summary>
    public ScanReport RunReadOnlyScan(LoadedRulePack rulePack)
    {
        // The environment, browser ids and installed apps come first because each rule's
        // evaluation takes all three.
        var environment = EnvironmentProbe.Detect();
        // Every profile carries its browser's policy snapshot. The summary takes policy URLs only
        // from the first profile of each browser id, with case ignored. For example, two Edge
        // profiles and one Chrome profile, where Edge lists 2 HKLM and 1 HKCU URLs and Chrome
        // lists none, give 3.
        var (browserIds, profiles, browserWarnings) = new BrowserScanner(_registryProbe).ScanAll();
        var installedApps = new InstalledAppScanner().ScanInstalledApps();

        var evaluator = new RuleEvaluator(_registryProbe);
        // Gives one result per rule in pack order, so TotalRulesEvaluated is the pack's rule
        // count.
        var ruleResults = rulePack.Pack.Rules
            .Select(rule => evaluator.Evaluate(rule, environment, browserIds, installedApps))
            .ToList();

        var startupScanner = new StartupAndTaskScanner();
        // ThirdPartyStartupItems counts every item not classed as a protected system component, so
        // high-attention items are counted there too.
        var startupItems = startupScanner.ScanStartupItems();
        // HighAttentionScheduledTasks counts tasks of three classes: system tips delivery, hybrid
        // updater or resident, and suspected promo.
        var (tasks, taskWarnings) = startupScanner.ScanScheduledTasks();

        // Browser warnings come before task warnings, and PartialScanWarnings is this list's
        // count.
        var warnings = browserWarnings.Concat(taskWarnings).ToList();
        var attentionApps = installedApps.Where(a => a.IsAttentionApp).ToList();

        // ScanId is a new GUID written as 32 hex digits without hyphens, and this method always
        // sets StrictlyReadOnlyTargetState to true. RulesExplicitOn and RulesDefaultOn count
        // observed states, while the other rule counts use effective statuses, and none counts
        // AdSwitchOn. Readable and failed profiles always add up to BrowserProfilesScanned.
        return new ScanReport
        {
            ScanId = Guid.NewGuid().ToString("N"),
            ReportSchemaVersion = ReportSchemaVersion,
            RulePackId = rulePack.Pack.PackId,
            RulePackVersion = rulePack.Pack.Version,
            RulePackSha256 = rulePack.Sha256,
            ScannedAt = DateTimeOffset.Now,
            StrictlyReadOnlyTargetState = true,
            Environment = environment,
            Summary = new ScanSummary
            {
                TotalRulesEvaluated = ruleResults.Count,
                RulesExplicitOn = ruleResults.Count(r => r.ObservedState == ObservedState.ExplicitOn),
                RulesDefaultOn = ruleResults.Count(r => r.ObservedState == ObservedState.KnownDefaultOn),
                RulesAdSwitchOff = ruleResults.Count(r => r.EffectiveStatus == EffectiveStatus.AdSwitchOff),
                RulesNeedsConfirmation = ruleResults.Count(r => r.EffectiveStatus == EffectiveStatus.NeedsConfirmation),
                RulesNotApplicable = ruleResults.Count(r => r.EffectiveStatus == EffectiveStatus.NotApplicable),
                RulesReadFailed = ruleResults.Count(r => r.EffectiveStatus == EffectiveStatus.ReadFailed),
                BrowsersFound = browserIds.Count,
                BrowserProfilesScanned = profiles.Count,
                BrowserProfilesReadable = profiles.Count(p => p.PreferencesReadable),
                BrowserProfilesFailed = profiles.Count(p => !p.PreferencesReadable),
                ProfileAllowedNotificationRules = profiles.Sum(p => p.ExplicitlyAllowedSites.Count),
                // Every profile of a browser carries the same policy snapshot, so its URLs count
                // once per browser.
                PolicyAllowedNotificationRules = profiles
                    .GroupBy(p => p.BrowserId, StringComparer.OrdinalIgnoreCase)
                    .Sum(g => g.First().PolicySnapshot.HklmAllowedUrls.Count + g.First().PolicySnapshot.HkcuAllowedUrls.Count),
                InstalledAppsTotal = installedApps.Count,
                InstalledAppsDiskVerified = installedApps.Count(a => a.DiskEvidenceVerified),
                AttentionAppsFound = attentionApps.Count,
                AttentionAppsDiskVerified = attentionApps.Count(a => a.DiskEvidenceVerified),
                ThirdPartyStartupItems = startupItems.Count(s => s.Classification != StartupClassification.ProtectedSystemComponent),
                HighAttentionStartupItems = startupItems.Count(s => s.Classification == StartupClassification.HighAttentionPromoOrAutoLaunch),
                TotalScannedTasks = tasks.Count,
                HighAttentionScheduledTasks = tasks.Count(t => t.Classification is TaskClassification.SystemTipsDelivery
                    or TaskClassification.HybridUpdaterOrResident or TaskClassification.SuspectedPromoNeedsVerification),
                PartialScanWarnings = warnings.Count,
            },
            Warnings = warnings,
            RuleResults = ruleResults,
            BrowserProfiles = profiles,
            AttentionApps = attentionApps,
            StartupItems = startupItems,
            ScheduledTasks = tasks,
        };
    }
}
