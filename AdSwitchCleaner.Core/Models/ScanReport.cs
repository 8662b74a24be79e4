/*
 * Immutable record holding one scan's full result: the scan and rule pack identity, when it ran,
 * the machine environment, aggregate counts, warnings and the rule, browser profile, attention
 * app, startup and scheduled-task findings. Every property is required, so an object initializer
 * must set each one. The init-only setters fix the values once the object is built.
 */
namespace AdSwitchCleaner.Core.Models;

public sealed record ScanReport
{
    public required string ScanId { get; init; }

    public required string ReportSchemaVersion { get; init; }

    public required string RulePackId { get; init; }

    public required string RulePackVersion { get; init; }

    public required string RulePackSha256 { get; init; }

    public required DateTimeOffset ScannedAt { get; init; }

    public required bool StrictlyReadOnlyTargetState { get; init; }

    public required SystemEnvironmentInfo Environment { get; init; }

    public required ScanSummary Summary { get; init; }

    public required IReadOnlyList<string> Warnings { get; init; }

    public required IReadOnlyList<RuleScanResult> RuleResults { get; init; }

    public required IReadOnlyList<BrowserProfileScanResult> BrowserProfiles { get; init; }

    public required IReadOnlyList<InstalledAppInfo> AttentionApps { get; init; }

    public required IReadOnlyList<StartupItemEntry> StartupItems { get; init; }

    public required IReadOnlyList<ScheduledTaskEntry> ScheduledTasks { get; init; }
}
