using AdSwitchCleaner.Core.Models;
using AdSwitchCleaner.Core.Scanners;
using Microsoft.Win32;

namespace AdSwitchCleaner.Core.Services;

/// <summary>
/// Registry key access and snapshot bookkeeping for <see cref="RegistrySwitchService"/>.
/// </summary>
public sealed partial class RegistrySwitchService
{
    /// <summary>
    /// Returns null when the key is missing.
    /// </summary>
    private static RegistryKey? OpenSubKeyReadOnly(RegistryHiveKind hive, string subKey, RegistryViewKind view)
    {
        using var baseKey = OpenBaseKey(hive, view);
        return baseKey.OpenSubKey(subKey, writable: false);
    }

    /// <summary>
    /// Returns null when the key is missing. Without the rights to write, opening throws.
    /// </summary>
    private static RegistryKey? OpenSubKeyWritable(RegistryHiveKind hive, string subKey, RegistryViewKind view)
    {
        using var baseKey = OpenBaseKey(hive, view);
        return baseKey.OpenSubKey(subKey, writable: true);
    }

    /// <summary>
    /// Creates the key and any missing parents in the rule's own hive and view.
    /// </summary>
    private static RegistryKey CreateSubKeyWritable(RegistryHiveKind hive, string subKey, RegistryViewKind view)
    {
        using var baseKey = OpenBaseKey(hive, view);
        return baseKey.CreateSubKey(subKey, true);
    }

    private static RegistryKey OpenBaseKey(RegistryHiveKind hive, RegistryViewKind view) =>
        RegistryKey.OpenBaseKey(hive == RegistryHiveKind.HKLM ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, MapView(view));

    /// <summary>
    /// Drops the rolled-back snapshot from the state, which ExecuteLocked then saves.
    /// </summary>
    private static (bool SaveState, OperationResult Result) RemoveSnapshotAfterSuccessfulRollback(
        AppStateSnapshotFile state, RegistryChangeSnapshot snapshot)
    {
        state.RegistrySnapshots.RemoveAll(s => s.SnapshotId == snapshot.SnapshotId);
        return (true, new OperationResult(true, $"已还原 {snapshot.DisplayTitle} 的原始设置。"));
    }
}

/// <summary>
/// Records a registry value as kind name and raw text, so that rollback can write it back exactly.
/// </summary>
internal static class RegistryValueSerializer
{
    /// <summary>
    /// The text is formatted as WindowsRegistryProbe formats what it reads: DWord as unsigned
    /// decimal, strings unexpanded. Other kinds are recorded as they are, and rollback refuses
    /// them.
    /// </summary>
    internal static (string Kind, string RawValue) SerializeForJson(RegistryKey key, string valueName)
    {
        var kind = key.GetValueKind(valueName);
        var raw = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) ?? string.Empty;
        return (kind.ToString(), WindowsRegistryProbe.FormatRawValue(raw, kind));
    }
}
