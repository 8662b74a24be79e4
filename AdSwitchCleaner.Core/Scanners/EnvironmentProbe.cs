/*
 * Builds a snapshot of the host OS and the current user. Version and edition values come from the
 * 64-bit HKLM "Windows NT\CurrentVersion" key, falling back to Environment.OSVersion numbers and
 * placeholder strings when the key or its values are absent or the read throws. The edition is
 * mapped to a SKU family, then process and OS architecture and the current Windows identity,
 * including its Administrator-role check, are added.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;
using AdSwitchCleaner.Core.Models;

namespace AdSwitchCleaner.Core.Scanners;

public static class EnvironmentProbe
{
    public static SystemEnvironmentInfo Detect()
    {
        var productName = "Windows";
        var editionId = "Unknown";
        var build = Environment.OSVersion.Version.Build;
        var major = Environment.OSVersion.Version.Major;
        int? ubr = null;

        try
        {
            // The explicit Registry64 view makes a 32-bit process read the native key instead of
            // the WOW64-redirected one.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false);
            if (key is not null)
            {
                productName = key.GetValue("ProductName")?.ToString() ?? productName;
                editionId = key.GetValue("EditionID")?.ToString() ?? editionId;
                if (int.TryParse(key.GetValue("CurrentBuildNumber")?.ToString(), out var parsedBuild))
                {
                    build = parsedBuild;
                }

                // Only an int result is accepted, so a missing or differently typed UBR value
                // leaves ubr null.
                if (key.GetValue("UBR") is int parsedUbr)
                {
                    ubr = parsedUbr;
                }
            }
        }
        catch
        {
            // Non-Windows or registry unavailable: return safe defaults.
        }

        var skuFamily = MapSkuFamily(editionId);
        // Non-Server systems at build 22000 or above whose product name contains "Windows 10" get
        // a corrected caption. For example, "Windows 10 Pro" at build 22631 becomes "Windows 11
        // Pro". ProductName itself keeps the raw value.
        var osCaption = skuFamily != WindowsSkuFamily.Server && build >= 22000 &&
                        productName.Contains("Windows 10", StringComparison.OrdinalIgnoreCase)
            ? productName.Replace("Windows 10", "Windows 11", StringComparison.OrdinalIgnoreCase)
            : productName;

        // The identity is disposed when Detect returns. A null User SID is reported as "UNKNOWN".
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);

        return new SystemEnvironmentInfo
        {
            OsCaption = osCaption,
            ProductName = productName,
            EditionId = editionId,
            MajorVersion = major,
            BuildNumber = build,
            Ubr = ubr,
            SkuFamily = skuFamily,
            ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
            OsArchitecture = RuntimeInformation.OSArchitecture.ToString(),
            CurrentUserSid = identity.User?.Value ?? "UNKNOWN",
            CurrentUserName = identity.Name,
            IsElevated = principal.IsInRole(WindowsBuiltInRole.Administrator),
        };
    }

    /// <summary>
    /// Matching is a trimmed, case-insensitive prefix test, so "CoreSingleLanguage" maps to Home
    /// and "ProfessionalWorkstation" to Pro. Blank or unmatched IDs give Unknown.
    /// </summary>
    public static WindowsSkuFamily MapSkuFamily(string editionId)
    {
        if (string.IsNullOrWhiteSpace(editionId))
        {
            return WindowsSkuFamily.Unknown;
        }

        var normalized = editionId.Trim();
        if (normalized.StartsWith("Core", StringComparison.OrdinalIgnoreCase)) return WindowsSkuFamily.Home;
        if (normalized.StartsWith("IoTEnterprise", StringComparison.OrdinalIgnoreCase)) return WindowsSkuFamily.IoTEnterprise;
        if (normalized.StartsWith("Enterprise", StringComparison.OrdinalIgnoreCase)) return WindowsSkuFamily.Enterprise;
        if (normalized.StartsWith("Education", StringComparison.OrdinalIgnoreCase)) return WindowsSkuFamily.Education;
        if (normalized.StartsWith("Professional", StringComparison.OrdinalIgnoreCase)) return WindowsSkuFamily.Pro;
        if (normalized.StartsWith("Server", StringComparison.OrdinalIgnoreCase)) return WindowsSkuFamily.Server;
        return WindowsSkuFamily.Unknown;
    }
}
