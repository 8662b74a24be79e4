/*
 * Immutable row model for an uninstallable app, carrying its name, version, risk badge text and
 * brushes, caution warning, guidance and button label, plus an optional icon with a letter
 * fallback.
 */
using System.Windows;
using System.Windows.Media;
using AdSwitchCleaner.Core.Services;

namespace AdSwitchCleaner.App;

public sealed class UninstallRowVm
{
    public required UninstallableAppItem Item { get; init; }
    public required string DisplayName { get; init; }
    public required string VersionText { get; init; }
    public required string RiskBadgeText { get; init; }
    public required Brush RiskBadgeBackground { get; init; }
    public required Brush RiskBadgeForeground { get; init; }
    public required string CautionWarningText { get; init; }
    public required Visibility CautionWarningVisibility { get; init; }
    public required string GuidanceNote { get; init; }
    public required string ActionButtonText { get; init; }
    public ImageSource? AppIcon { get; init; }
    /// <summary>
    /// Derived from AppIcon on each read, so a null icon hides the image and shows FallbackInitial
    /// instead.
    /// </summary>
    public Visibility IconVisibility => AppIcon is null ? Visibility.Collapsed : Visibility.Visible;
    public Visibility FallbackVisibility => AppIcon is null ? Visibility.Visible : Visibility.Collapsed;
    public required string FallbackInitial { get; init; }
}
