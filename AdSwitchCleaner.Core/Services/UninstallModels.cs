using Microsoft.Win32;

namespace AdSwitchCleaner.Core.Services
{
    /// <summary>
    /// Risk band shown for an installed application.
    /// </summary>
    public enum AppRiskLevel
    {
        /// <summary>
        /// These enums carry no string converter, so System.Text.Json writes them as numbers.
        /// </summary>
        HighRiskBloatware,
        AdPromoWarning,
        LowRiskNormal,
        HardwareOrDriverCaution
    }

    /// <summary>
    /// How an uninstall is launched.
    /// </summary>
    public enum UninstallLaunchMode
    {
        MsiProductCode,
        VerifiedSignedExe,
        SystemSettingsFallback
    }
}
