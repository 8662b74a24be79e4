/*
 * Immutable records hold inventory results for installed applications, startup entries and
 * scheduled tasks. Each is filled once through init-only properties, with required ones enforced
 * at construction, and compared by value.
 */
namespace AdSwitchCleaner.Core.Models;

public sealed record InstalledAppInfo
{
    public required string DisplayName { get; init; }
    public string? DisplayVersion { get; init; }
    public string? Publisher { get; init; }
    public string? InstallLocation { get; init; }
    public required string SourceHive { get; init; }
    public required string SourceView { get; init; }
    /// <summary>
    /// Required, so every instance must state whether disk evidence was verified.
    /// </summary>
    public required bool DiskEvidenceVerified { get; init; }
    public required bool IsAttentionApp { get; init; }
    public string? AttentionCategory { get; init; }
    public string? GuidanceNote { get; init; }
}

public sealed record StartupItemEntry
{
    public required string Source { get; init; }
    public required string Name { get; init; }
    public required string Command { get; init; }
    public string? ExecutablePath { get; init; }
    /// <summary>
    /// A nullable bool, so null stays a third state distinct from false, and readers must handle
    /// all three.
    /// </summary>
    public bool? TargetExistsLocally { get; init; }
    /// <summary>
    /// The enum and its label are required and set separately; nothing here keeps them in
    /// agreement.
    /// </summary>
    public required StartupClassification Classification { get; init; }
    public required string ClassificationLabel { get; init; }
    public string? Note { get; init; }
}

public sealed record ScheduledTaskEntry
{
    public required string FullTaskPath { get; init; }
    public required string FolderPath { get; init; }
    public required string TaskName { get; init; }
    public required bool IsEnabled { get; init; }
    /// <summary>
    /// A nullable bool, like TargetExistsLocally, so null is not the same as false.
    /// </summary>
    public bool? IsHidden { get; init; }
    public required string ActionKind { get; init; }
    public required string ActionsSummary { get; init; }
    public required TaskClassification Classification { get; init; }
    public required string ClassificationLabel { get; init; }
    public string? Note { get; init; }
}
