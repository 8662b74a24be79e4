/*
 * Immutable row model for a managed startup item, carrying its display strings, enabled and toggle
 * flags, badge brushes and an optional icon.
 */
using System.Windows;
using System.Windows.Media;
using AdSwitchCleaner.Core.Services;

namespace AdSwitchCleaner.App;

public sealed class StartupRowVm
{
    public required ManagedStartupItem Item { get; init; }
    public required string DisplayTitle { get; init; }
    public required string SourceLabel { get; init; }
    public required string StatusBadge { get; init; }
    public required string ImpactSummary { get; init; }
    public required string TechnicalNote { get; init; }
    public ImageSource? AppIcon { get; init; }
    /// <summary>
    /// Computed on each read from AppIcon and always the opposite of FallbackVisibility, so exactly
    /// one of the icon or the FallbackInitial placeholder shows.
    /// </summary>
    public Visibility IconVisibility => AppIcon is null ? Visibility.Collapsed : Visibility.Visible;
    public Visibility FallbackVisibility => AppIcon is null ? Visibility.Visible : Visibility.Collapsed;
    public required string FallbackInitial { get; init; }
    public required bool IsEnabled { get; init; }
    public required bool CanToggle { get; init; }
    public required Brush BadgeBackground { get; init; }
    public required Brush BadgeForeground { get; init; }
}
