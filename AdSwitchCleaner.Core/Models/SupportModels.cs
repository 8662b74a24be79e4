/*
 * Immutable init-only records describe a registry-backed setting and what was read for it: build,
 * SKU and app conditions, the hive, view, subkey and value to read, which raw strings mean off or
 * on, how a missing key or value is treated, and the captured read results. RawRegistryEvidence
 * stores only ReadStatus and derives its existence and access flags from it, so those flags always
 * agree with the status.
 */
namespace AdSwitchCleaner.Core.Models;

public sealed record AppliesWhen
{
    public int? MinBuild { get; init; }
    public int? MaxBuild { get; init; }
    public int? MinUbr { get; init; }
    public IReadOnlyList<WindowsSkuFamily>? SupportedSkus { get; init; }
    public string? RequiredAppKeyword { get; init; }
    public string? ExcludeAppKeyword { get; init; }
    public string? RequiredBrowserId { get; init; }
}

public sealed record RegistryTargetLocator
{
    public required RegistryHiveKind Hive { get; init; }
    /// <summary>
    /// The 64-bit view is used unless an initializer sets View.
    /// </summary>
    public RegistryViewKind View { get; init; } = RegistryViewKind.Registry64;
    public required string SubKey { get; init; }
    public required string ValueName { get; init; }
    /// <summary>
    /// ValueKind is not required, so it takes the enum's default member when left unset.
    /// </summary>
    public ExpectedValueKind ValueKind { get; init; }
    public bool AlsoCheckRecommendedSubKey { get; init; }
}

public sealed record ValueInterpretation
{
    public required string OffValue { get; init; }
    public IReadOnlyList<string>? OnValues { get; init; }
    public required MissingBehavior WhenKeyMissing { get; init; }
    public required MissingBehavior WhenValueMissing { get; init; }
}

public sealed record RawRegistryEvidence
{
    public required string FullPath { get; init; }
    public required string RegistryView { get; init; }
    public required RegistryReadStatus ReadStatus { get; init; }
    /// <summary>
    /// A ValueMissing status still counts as the key existing; every other non-Success status,
    /// including AccessDenied, reports the key as absent.
    /// </summary>
    public bool KeyExists => ReadStatus is RegistryReadStatus.Success or RegistryReadStatus.ValueMissing;
    public bool ValueExists => ReadStatus == RegistryReadStatus.Success;
    public string? ActualValueKind { get; init; }
    public string? RawValue { get; init; }
    public string? ErrorMessage { get; init; }
    public bool AccessDenied => ReadStatus == RegistryReadStatus.AccessDenied;
}

public sealed record NumberedListReadResult
{
    public required RegistryReadStatus ReadStatus { get; init; }
    public required IReadOnlyList<string> Values { get; init; }
    public int SkippedInvalidEntries { get; init; }
    public string? ErrorMessage { get; init; }
}
