/*
 * Immutable result of scanning one browser profile. It records where the preferences file lives,
 * whether that file could be read and parsed, and the notification default. It also holds the
 * sites split into allowed, session-only and blocked lists, and the policy snapshot that applies
 * alongside them.
 */
namespace AdSwitchCleaner.Core.Models;

public sealed record BrowserProfileScanResult
{
    public required string BrowserId { get; init; }

    public required string BrowserDisplayName { get; init; }

    public required string UserDataRoot { get; init; }

    public required string ProfileDirectoryName { get; init; }

    public required string ProfileDisplayName { get; init; }

    public required string PreferencesPath { get; init; }

    /// <summary>
    /// Null leaves the running state unknown, which is distinct from false.
    /// </summary>
    public bool? IsBrowserRunningInCurrentSession { get; init; }

    public required bool PreferencesReadable { get; init; }

    public int SkippedMalformedNotificationEntries { get; init; }

    public string? ParseError { get; init; }

    public int? DefaultNotificationSetting { get; init; }

    public required string DefaultNotificationLabel { get; init; }

    public required BrowserPolicyNotificationSnapshot PolicySnapshot { get; init; }

    /// <summary>
    /// Site lists default to empty, so a profile with no entries needs no assignment.
    /// </summary>
    public IReadOnlyList<SiteNotificationEntry> ExplicitlyAllowedSites { get; init; } = [];

    public IReadOnlyList<SiteNotificationEntry> SessionOnlyAllowedSites { get; init; } = [];

    public IReadOnlyList<SiteNotificationEntry> ExplicitlyBlockedSites { get; init; } = [];

    public required string EffectiveNote { get; init; }

    public required DateTimeOffset ObservedAt { get; init; }
}
