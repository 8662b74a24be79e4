/*
 * Records one rule's registry change: where the value lives, whether the key and value existed
 * before the first write and what they held, and what was last written and when. A later rollback
 * uses it to detect conflicts and to restore the value.
 */
using System;

namespace AdSwitchCleaner.Core.Services;

public sealed record RegistryChangeSnapshot
{
    public required string SnapshotId { get; init; }
    public required string RuleId { get; init; }
    public required string DisplayTitle { get; init; }
    public required Models.RegistryHiveKind Hive { get; init; }
    public required Models.RegistryViewKind View { get; init; }
    public required string UserSid { get; init; }
    public required string SubKey { get; init; }
    public required string ValueName { get; init; }
    public required bool KeyExistedBefore { get; init; }
    public required bool ValueExistedBefore { get; init; }
    /// <summary>
    /// Both stay null when the value did not exist before the first write.
    /// </summary>
    public string? OriginalValueKind { get; init; }
    public string? OriginalRawValue { get; init; }
    public required string LastWrittenValueKind { get; init; }
    public required string LastWrittenRawValue { get; init; }
    public required DateTimeOffset FirstModifiedAt { get; init; }
    public required DateTimeOffset LastModifiedAt { get; init; }
}
