namespace AdSwitchCleaner.Core.Models;

/// <summary>Parsed site-specific notification/popup rule entry.</summary>
public sealed record SiteNotificationEntry
{
    /// <summary>The raw key name in the Notifications dictionary.</summary>
    public required string RawPattern { get; init; }

    /// <summary>The origin prefix shown in UI (e.g. "https://www.example.com").</summary>
    public required string DisplayOrigin { get; init; }

    /// <summary>Setting code.</summary>
    public required int SettingCode { get; init; }

    /// <summary>Human-readable setting label.</summary>
    public required string SettingLabel { get; init; }

    /// <summary>True if the entry has an expiration time that has passed.</summary>
    public bool IsExpired { get; init; }

    /// <summary>True if the entry is session-only and will not persist.</summary>
    public bool IsSessionOnly { get; init; }

    /// <summary>True if expiration parsing failed.</summary>
    public bool ExpirationParseWarning { get; init; }

    /// <summary>Raw last_modified value if present.</summary>
    public string? LastModifiedRaw { get; init; }
}
