/*
 * Describes one startup entry as the app lists and manages it: its key and display text, the
 * command it runs, where its registry value lives, and flags for whether it is enabled, protected,
 * directly toggleable or needs admin rights. All properties are init-only.
 */
namespace AdSwitchCleaner.Core.Services;

public sealed record ManagedStartupItem
{
    public required string ItemKey { get; init; }
    public required string Name { get; init; }
    public string? FriendlyDisplayName { get; init; }
    public string? ExecutablePath { get; init; }
    public string? DisableImpactNote { get; init; }
    public required string Command { get; init; }
    public required string SourceLabel { get; init; }
    /// <summary>
    /// Hive, View and SubKey together locate the registry key that holds this item's value.
    /// </summary>
    public required AdSwitchCleaner.Core.Models.RegistryHiveKind Hive { get; init; }
    public required AdSwitchCleaner.Core.Models.RegistryViewKind View { get; init; }
    public required string SubKey { get; init; }
    /// <summary>
    /// The registry kind of the Run value, "String" or "ExpandString", which a backup keeps.
    /// </summary>
    public required string ValueKind { get; init; }
    /// <summary>
    /// These four flags are set separately when the item is built, so each one must be read on its
    /// own.
    /// </summary>
    public required bool IsEnabled { get; init; }
    public required bool IsProtected { get; init; }
    public required bool CanToggleDirectly { get; init; }
    public required bool RequiresAdmin { get; init; }
    public required AdSwitchCleaner.Core.Models.StartupClassification Classification { get; init; }
    public required string StatusBadge { get; init; }
    public string? Note { get; init; }
}
