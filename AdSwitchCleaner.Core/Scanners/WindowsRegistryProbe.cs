/*
 * Reads single registry values and numbered string lists from HKLM or HKCU in a chosen view. Every
 * outcome becomes a result object with a status instead of an exception. ReadValue tells apart a
 * missing key, a missing value, a null read, access denial and other errors, and formats
 * successful data through FormatRawValue. ReadNumberedStringList collects string values whose
 * names are positive integers, orders them by that number and counts what it rejects. Both methods
 * share MapView, open keys read-only and dispose them before returning.
 */
using System.Globalization;
using Microsoft.Win32;
using AdSwitchCleaner.Core.Models;

namespace AdSwitchCleaner.Core.Scanners;

/// <summary>
/// Default Windows registry probe backed by Microsoft.Win32.RegistryKey.
/// All errors are mapped to RegistryReadStatus enum values and never escape as exceptions.
/// </summary>
public sealed class WindowsRegistryProbe : IRegistryProbe
{
    public RawRegistryEvidence ReadValue(
        RegistryHiveKind hive,
        RegistryViewKind view,
        string subKey,
        string valueName)
    {
        // Built from the enum name, this reads like HKLM\Sub\Key\Name whatever the view. It is
        // only a label for the result and is never opened.
        var fullPath = $@"{hive}\{subKey}\{valueName}";
        // Any hive value other than HKLM falls through to CurrentUser.
        var registryHive = hive == RegistryHiveKind.HKLM
            ? RegistryHive.LocalMachine
            : RegistryHive.CurrentUser;
        var viewMapped = MapView(view);

        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(registryHive, viewMapped);
            using var subKeyHandle = baseKey.OpenSubKey(subKey, writable: false);

            if (subKeyHandle is null)
            {
                return new RawRegistryEvidence
                {
                    FullPath = fullPath,
                    RegistryView = viewMapped.ToString(),
                    ReadStatus = RegistryReadStatus.KeyMissing,
                };
            }

            RegistryValueKind actualKind;
            try
            {
                // GetValueKind throws IOException when the value does not exist, which is how a
                // missing value is told apart from a missing key.
                actualKind = subKeyHandle.GetValueKind(valueName);
            }
            catch (IOException)
            {
                return new RawRegistryEvidence
                {
                    FullPath = fullPath,
                    RegistryView = viewMapped.ToString(),
                    ReadStatus = RegistryReadStatus.ValueMissing,
                };
            }

            // DoNotExpandEnvironmentNames keeps expandable strings in their stored %VAR% form, so
            // the evidence shows what is written rather than what it resolves to.
            var rawData = subKeyHandle.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            // A value whose kind was just read can still come back null here. This is reported as
            // Error with the kind filled in, not as ValueMissing.
            if (rawData is null)
            {
                return new RawRegistryEvidence
                {
                    FullPath = fullPath,
                    RegistryView = viewMapped.ToString(),
                    ReadStatus = RegistryReadStatus.Error,
                    ActualValueKind = actualKind.ToString(),
                    ErrorMessage = "读取值数据时返回空（可能遭遇并发删除或非标准类型）。",
                };
            }

            return new RawRegistryEvidence
            {
                FullPath = fullPath,
                RegistryView = viewMapped.ToString(),
                ReadStatus = RegistryReadStatus.Success,
                ActualValueKind = actualKind.ToString(),
                RawValue = FormatRawValue(rawData, actualKind),
            };
        }
        catch (UnauthorizedAccessException ex)
        {
            // UnauthorizedAccessException and SecurityException both map to AccessDenied. Any
            // other exception becomes Error with no value kind.
            return new RawRegistryEvidence
            {
                FullPath = fullPath,
                RegistryView = viewMapped.ToString(),
                ReadStatus = RegistryReadStatus.AccessDenied,
                ErrorMessage = ex.Message,
            };
        }
        catch (System.Security.SecurityException ex)
        {
            return new RawRegistryEvidence
            {
                FullPath = fullPath,
                RegistryView = viewMapped.ToString(),
                ReadStatus = RegistryReadStatus.AccessDenied,
                ErrorMessage = ex.Message,
            };
        }
        catch (Exception ex)
        {
            return new RawRegistryEvidence
            {
                FullPath = fullPath,
                RegistryView = viewMapped.ToString(),
                ReadStatus = RegistryReadStatus.Error,
                ErrorMessage = ex.Message,
            };
        }
    }

    public NumberedListReadResult ReadNumberedStringList(
        RegistryHiveKind hive,
        RegistryViewKind view,
        string subKey)
    {
        // Each value is paired with its parsed index so it can be sorted once at the end, since
        // GetValueNames gives no numeric order.
        var collected = new List<(int Index, string Value)>();
        int skipped = 0;

        var registryHive = hive == RegistryHiveKind.HKLM
            ? RegistryHive.LocalMachine
            : RegistryHive.CurrentUser;
        var viewMapped = MapView(view);

        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(registryHive, viewMapped);
            using var subKeyHandle = baseKey.OpenSubKey(subKey, writable: false);

            if (subKeyHandle is null)
            {
                return new NumberedListReadResult
                {
                    ReadStatus = RegistryReadStatus.KeyMissing,
                    Values = Array.Empty<string>(),
                };
            }

            foreach (var valueName in subKeyHandle.GetValueNames())
            {
                // NumberStyles.None accepts digits only, so names with signs, spaces or separators
                // are skipped, as is the unnamed default value. Index 0 is also rejected. Leading
                // zeros still parse, so "01" and "1" both become index 1 and both are kept.
                if (!int.TryParse(valueName, NumberStyles.None, CultureInfo.InvariantCulture, out int idx) || idx <= 0)
                {
                    skipped++;
                    continue;
                }

                var valueKind = subKeyHandle.GetValueKind(valueName);
                // Only REG_SZ is accepted; expandable strings, multi-strings and numeric kinds are
                // counted as skipped.
                if (valueKind != RegistryValueKind.String)
                {
                    skipped++;
                    continue;
                }

                var rawData = subKeyHandle.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                if (rawData is not null && !string.IsNullOrWhiteSpace(rawData))
                {
                    collected.Add((idx, rawData.Trim()));
                }
                else
                {
                    skipped++;
                }
            }

            // For example, values 2=b, 1=a, x=c and 0=d give [a, b] with SkippedInvalidEntries 2.
            // The KeyMissing and error paths leave SkippedInvalidEntries unset. An exception
            // partway through discards everything already collected.
            return new NumberedListReadResult
            {
                ReadStatus = RegistryReadStatus.Success,
                Values = collected.OrderBy(x => x.Index).Select(x => x.Value).ToList(),
                SkippedInvalidEntries = skipped,
            };
        }
        catch (UnauthorizedAccessException ex)
        {
            return new NumberedListReadResult
            {
                ReadStatus = RegistryReadStatus.AccessDenied,
                Values = Array.Empty<string>(),
                ErrorMessage = ex.Message,
            };
        }
        catch (System.Security.SecurityException ex)
        {
            return new NumberedListReadResult
            {
                ReadStatus = RegistryReadStatus.AccessDenied,
                Values = Array.Empty<string>(),
                ErrorMessage = ex.Message,
            };
        }
        catch (Exception ex)
        {
            return new NumberedListReadResult
            {
                ReadStatus = RegistryReadStatus.Error,
                Values = Array.Empty<string>(),
                ErrorMessage = ex.Message,
            };
        }
    }

    /// <summary>
    /// Unknown view values fall back to RegistryView.Default, and that name is what ReadValue
    /// records as the evidence's RegistryView.
    /// </summary>
    private static RegistryView MapView(RegistryViewKind view) => view switch
    {
        RegistryViewKind.Registry64 => RegistryView.Registry64,
        RegistryViewKind.Registry32 => RegistryView.Registry32,
        _ => RegistryView.Default,
    };

    /// <summary>
    /// DWord and QWord data are reinterpreted as unsigned, so a stored -1 prints as 4294967295 or
    /// 18446744073709551615. Multi-strings are joined with semicolons. Binary data becomes
    /// uppercase hex, so bytes 0x01 0xAB give 01AB. Every other kind falls back to ToString.
    /// </summary>
    internal static string FormatRawValue(object raw, RegistryValueKind kind) => kind switch
    {
        RegistryValueKind.DWord => ((uint)Convert.ToInt32(raw, CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture),
        RegistryValueKind.QWord => ((ulong)Convert.ToInt64(raw, CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture),
        RegistryValueKind.MultiString when raw is string[] arr => string.Join(";", arr),
        RegistryValueKind.Binary when raw is byte[] bytes => Convert.ToHexString(bytes),
        _ => raw.ToString() ?? string.Empty,
    };
}
