/*
 * Immutable record of browser notification policy read from the machine-wide (HKLM) and per-user
 * (HKCU) registry hives, holding each value's read status, a combined effective setting and its
 * source, and flags for conflicts and read errors.
 */
namespace AdSwitchCleaner.Core.Models;

public sealed record BrowserPolicyNotificationSnapshot
{
    public int? HklmDefaultSetting { get; init; }

    public RegistryReadStatus HklmDefaultStatus { get; init; }

    public int? HkcuDefaultSetting { get; init; }

    public RegistryReadStatus HkcuDefaultStatus { get; init; }

    /// <summary>
    /// Null means no effective value was recorded. This record does not combine the two hives
    /// itself.
    /// </summary>
    public int? EffectiveDefaultSetting { get; init; }

    public string? EffectiveDefaultSource { get; init; }

    public bool HasPolicyConflict { get; init; }

    public bool HasPolicyReadError { get; init; }

    /// <summary>
    /// The URL lists default to empty rather than null when left unset.
    /// </summary>
    public IReadOnlyList<string> HklmAllowedUrls { get; init; } = [];

    public IReadOnlyList<string> HkcuAllowedUrls { get; init; } = [];

    public IReadOnlyList<string> HklmBlockedUrls { get; init; } = [];

    public IReadOnlyList<string> HkcuBlockedUrls { get; init; } = [];

    public RegistryReadStatus AllowedListReadStatus { get; init; }

    public RegistryReadStatus BlockedListReadStatus { get; init; }
}
