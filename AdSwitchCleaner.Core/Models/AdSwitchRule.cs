namespace AdSwitchCleaner.Core.Models;

/// <summary>
/// One ad switch rule of a rule pack: which registry value holds the switch, how its data reads as
/// on or off, and when the rule applies. Rule ids are unique ignoring case.
/// </summary>
public sealed record AdSwitchRule
{
    public required string RuleId { get; init; }
    public required int Revision { get; init; }
    public required RuleCategory Category { get; init; }
    public required string AppName { get; init; }
    public required string Title { get; init; }
    public required string PlainDescription { get; init; }
    public required RiskLevel RiskLevel { get; init; }
    public required bool RequiresAdminToModify { get; init; }
    public required bool CanAutoDisable { get; init; }
    /// <summary>
    /// A rule without filters gets an empty one, which applies everywhere.
    /// </summary>
    public AppliesWhen AppliesWhen { get; init; } = new();
    public required RegistryTargetLocator Locator { get; init; }
    public required ValueInterpretation Interpretation { get; init; }
    public string? SideEffectNote { get; init; }
    public string? OfficialUiPath { get; init; }
}
