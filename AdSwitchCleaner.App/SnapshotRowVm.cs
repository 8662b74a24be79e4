/*
 * Immutable display row of kind, id, title and detail strings, all required.
 */
namespace AdSwitchCleaner.App;

public sealed class SnapshotRowVm
{
    public required string Kind { get; init; }
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Detail { get; init; }
}
