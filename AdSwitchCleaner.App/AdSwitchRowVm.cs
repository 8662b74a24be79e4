/*
 * Immutable row model that pairs an ad-switch rule with its scan result and the display text,
 * toggle flags and badge brushes a list row binds to. Every member is required, so all must be set
 * in the object initializer.
 */
using AdSwitchCleaner.Core.Models;
using System.Windows;
using System.Windows.Media;

namespace AdSwitchCleaner.App;

public sealed class AdSwitchRowVm
{
    public required AdSwitchRule Rule { get; init; }
    public required RuleScanResult ScanResult { get; init; }
    public required string Title { get; init; }
    public required string AppName { get; init; }
    public required string Description { get; init; }
    public required string SubNote { get; init; }
    /// <summary>
    /// Set separately from SubNote, so whoever builds the row must keep the two consistent.
    /// </summary>
    public required Visibility SubNoteVisibility { get; init; }
    public required bool IsAdEnabled { get; init; }
    public required bool CanToggle { get; init; }
    public required string StatusBadgeText { get; init; }
    public required Brush BadgeBackground { get; init; }
    public required Brush BadgeForeground { get; init; }
}
