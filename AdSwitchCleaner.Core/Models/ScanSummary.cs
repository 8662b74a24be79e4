/*
 * Aggregate counts for one scan, covering rules, browser profiles, notification rules, installed
 * apps, startup items and scheduled tasks. No property is required, so any count left out of the
 * initializer stays zero.
 */
namespace AdSwitchCleaner.Core.Models;

public sealed record ScanSummary
{
    public int TotalRulesEvaluated { get; init; }

    public int RulesExplicitOn { get; init; }

    public int RulesDefaultOn { get; init; }

    /// <summary>
    /// Computed on each read from the two stored counts rather than kept, so it cannot drift from
    /// them; for example, 3 explicit plus 2 default gives 5. Having no backing field, it does not
    /// take part in record equality.
    /// </summary>
    public int RulesAdSwitchOn => RulesExplicitOn + RulesDefaultOn;

    public int RulesAdSwitchOff { get; init; }

    public int RulesNeedsConfirmation { get; init; }

    public int RulesNotApplicable { get; init; }

    public int RulesReadFailed { get; init; }

    public int BrowsersFound { get; init; }

    public int BrowserProfilesScanned { get; init; }

    public int BrowserProfilesReadable { get; init; }

    public int BrowserProfilesFailed { get; init; }

    public int ProfileAllowedNotificationRules { get; init; }

    public int PolicyAllowedNotificationRules { get; init; }

    public int InstalledAppsTotal { get; init; }

    public int InstalledAppsDiskVerified { get; init; }

    public int AttentionAppsFound { get; init; }

    public int AttentionAppsDiskVerified { get; init; }

    public int ThirdPartyStartupItems { get; init; }

    public int HighAttentionStartupItems { get; init; }

    public int TotalScannedTasks { get; init; }

    public int HighAttentionScheduledTasks { get; init; }

    public int PartialScanWarnings { get; init; }
}
