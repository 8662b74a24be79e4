using AdSwitchCleaner.Core.Models;

namespace AdSwitchCleaner.Core.Scanners
{
    /// <summary>
    /// Read-only Registry probe abstraction. HKCU and HKLM are probed independently.
    /// </summary>
    public interface IRegistryProbe
    {
        /// <summary>
        /// Reads a single value under the given hive, view, sub-key, and value name.
        /// </summary>
        RawRegistryEvidence ReadValue(RegistryHiveKind hive, RegistryViewKind view, string subKey, string valueName);

        /// <summary>
        /// Reads every numbered string value under <paramref name="subKey"/> in the specified hive/view.
        /// </summary>
        NumberedListReadResult ReadNumberedStringList(RegistryHiveKind hive, RegistryViewKind view, string subKey);
    }
}
