using System;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using AdSwitchCleaner.Core.Scanners;
using Microsoft.Win32;

namespace AdSwitchCleaner.Core.Licensing
{
    /// <summary>
    /// Device-bound license identity. `SourceType` records which hardware anchor produced the fingerprint
    /// so signed licenses can always be verified against the same anchor even when a higher-priority source appears later.
    /// Raw hardware serial/UUID material is never retained; only the salted normalized digest and short code are stored.
    /// </summary>
    public sealed record MachineFingerprint(string SourceType, string HashHex, string DisplayCode);

    /// <summary>
    /// Reads stable device-bound identity from WMI / Registry with a mandatory priority chain:
    /// 1) Win32_ComputerSystemProduct.UUID (SMBIOS UUID)
    /// 2) Win32_BaseBoard.SerialNumber (mainboard serial)
    /// 3) HKLM\SOFTWARE\Microsoft\Cryptography MachineGuid (Windows installation identifier)
    ///
    /// Each candidate is normalized and validated (no empty values, well-known OEM placeholders,
    /// all-zero/sentinel GUIDs, or single-character fill values) before being accepted. The raw value never leaves this
    /// method — callers only observe a salted SHA-256 digest plus the standard display code.
    /// </summary>
    public static class MachineFingerprintProvider
    {
        /// <summary>
        /// Part of every digest. Changing it changes every HashHex and DisplayCode, so no issued
        /// key would match any more.
        /// </summary>
        private const string ProductSalt = "adswitch-cleaner|fp-v1";

        /// <summary>
        /// Primary resolver consumed by the activation workflow.
        /// </summary>
        public static MachineFingerprint GetPrimaryFingerprint()
        {
            // The first valid source wins, in this order. The method throws only when all three
            // are unusable.
            if (TryComputeForSource("smbios_uuid", out var smbios) && smbios is not null)
            {
                return smbios;
            }

            if (TryComputeForSource("baseboard_sn", out var baseboard) && baseboard is not null)
            {
                return baseboard;
            }

            if (TryComputeForSource("machine_guid", out var machineGuid) && machineGuid is not null)
            {
                return machineGuid;
            }

            throw new InvalidOperationException("无法读取本机有效的硬件指纹（SMBIOS UUID、主板序列号和 MachineGuid 均不可用）。");
        }

        /// <summary>
        /// Computes a fingerprint for an explicit anchor (used by license verification when the payload pins a
        /// specific source). Validation and normalization rules match <see cref="GetPrimaryFingerprint"/>.
        /// </summary>
        public static bool TryComputeForSource(string sourceType, out MachineFingerprint? fingerprint)
        {
            fingerprint = null;
            // An unrecognised sourceType yields null, which the validity check below turns into
            // false.
            string? rawValue = sourceType switch
            {
                "smbios_uuid" => QueryFirstValidWmiProperty("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID", sourceType),
                "baseboard_sn" => QueryFirstValidWmiProperty("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber", sourceType),
                "machine_guid" => ReadValidMachineGuid(),
                _ => null,
            };

            if (!IsValidHardwareValue(rawValue, sourceType))
            {
                return false;
            }

            // Trim and uppercase so differences in casing or padding between reads do not change
            // the digest.
            var normalized = rawValue!.Trim().ToUpperInvariant();
            var digestHex = ComputeDigest(sourceType, normalized);
            var prefix = sourceType switch
            {
                "smbios_uuid" => "SM",
                "baseboard_sn" => "MB",
                _ => "MG",
            };
            // Built from the same first 16 hex chars that keys carry as FpHash16. For example,
            // digest "0123456789abcdef…" from smbios_uuid gives "SM-0123-4567-89AB-CDEF".
            var displayCode = $"{prefix}-{digestHex[..4]}-{digestHex[4..8]}-{digestHex[8..12]}-{digestHex[12..16]}".ToUpperInvariant();
            fingerprint = new MachineFingerprint(sourceType, digestHex, displayCode);
            return true;
        }

        /// <summary>
        /// Domain-separated SHA-256 digest of the normalized hardware value, hex-encoded lowercase.
        /// </summary>
        public static string ComputeDigest(string sourceType, string normalizedValue)
        {
            // Including sourceType means the same value read under two anchors yields two
            // different digests.
            var material = $"{ProductSalt}|{sourceType}|{normalizedValue}";
            // Convert.ToHexString returns uppercase, so the result is lowered to 64 lowercase hex
            // chars.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();
        }

        /// <summary>
        /// Returns true when the value is a real, device-bound identifier (not an OEM placeholder or empty WMI sentinel).
        /// Whitespace, double-zero VM UUIDs, all-FF UUIDs, well-known OEM filler strings, all-zero hardware serials, and
        /// low-entropy single-character fills are all rejected unconditionally.
        /// </summary>
        public static bool IsValidHardwareValue(string? value, string sourceType = "generic")
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            var trimmed = value.Trim();
            // After trimming, accepted values are 4 to 128 characters long.
            if (trimmed.Length < 4 || trimmed.Length > 128)
            {
                return false;
            }

            if (InvalidPlaceholders.Any(placeholder => string.Equals(trimmed, placeholder, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            // Reject all-zero / all-F / single-character fill values (e.g. "AAAAAAAA...", "--------...").
            var compactValue = trimmed.Replace("-", string.Empty).Replace(" ", string.Empty);
            // Length 0 catches values made only of dashes and spaces. For example, "0000-0000"
            // compacts to "00000000", which has one distinct char and is rejected.
            if (compactValue.Length == 0
                || compactValue.Distinct().Count() <= 1)
            {
                return false;
            }

            // GUID-based anchors must parse as a GUID, and Guid.Empty is rejected in any textual
            // form.
            if (sourceType is "smbios_uuid" or "machine_guid")
            {
                if (!Guid.TryParse(trimmed, out var parsedGuid) || parsedGuid == Guid.Empty)
                {
                    return false;
                }
            }

            return true;
        }

        // ---------------------------------------------------------------------
        // WMI / Registry helpers.
        // ---------------------------------------------------------------------

        private static string? QueryFirstValidWmiProperty(string wql, string propertyName, string sourceType)
        {
            try
            {
                var matches = new System.Collections.Generic.List<string>();
                using var searcher = new ManagementObjectSearcher(wql);
                using var collection = searcher.Get();
                foreach (ManagementObject mo in collection)
                {
                    // Disposes each WMI object as soon as it has been read.
                    using var _ = mo;
                    var candidate = mo[propertyName]?.ToString();
                    if (IsValidHardwareValue(candidate, sourceType))
                    {
                        matches.Add(candidate!.Trim().ToUpperInvariant());
                    }
                }

                // With several valid instances, the ordinally smallest is chosen, so the result
                // does not depend on WMI enumeration order.
                return matches.OrderBy(value => value, StringComparer.Ordinal).FirstOrDefault();
            }
            catch
            {
                // Any WMI failure yields null, so GetPrimaryFingerprint falls through to the next
                // source.
                return null;
            }
        }

        private static string? ReadValidMachineGuid()
        {
            try
            {
                // Registry64 view so a 32-bit process reads the same MachineGuid as a 64-bit one.
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var subKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                var raw = subKey?.GetValue("MachineGuid")?.ToString();
                return IsValidHardwareValue(raw, "machine_guid") ? raw : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Matched case-insensitively against the trimmed value.
        /// </summary>
        private static readonly string[] InvalidPlaceholders =
        {
            "00000000-0000-0000-0000-000000000000",
            "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF",
            "03000200-0400-0500-0006-000700080009",
            "TO BE FILLED BY O.E.M.",
            "DEFAULT STRING",
            "SYSTEM SERIAL NUMBER",
            "NONE",
            "NOT SPECIFIED",
            "INVALID",
            "N/A",
            "UNKNOWN",
        };
    }
}
