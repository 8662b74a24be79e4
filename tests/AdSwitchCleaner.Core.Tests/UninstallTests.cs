/*
 * Checks how AppUninstallerService turns Uninstall registry entries into the list shown to the
 * user, and that launching an uninstall is refused without an activated licence. SeedApp writes
 * each app's DisplayName, UninstallString and any extra values under one Uninstall subkey. The
 * single test seeds eight apps and expects only five to appear, each with a risk level, source
 * label and launch mode.
 */
using AdSwitchCleaner.Core.Services;

namespace AdSwitchCleaner.Core.Tests;

public sealed class UninstallTests : StandInTest
{
    private const string MsiCode = "{23170F69-40C1-2702-2409-000001000000}";

    /// <summary>
    /// Extra tuples let a test add flags such as SystemComponent or ReleaseType under the same
    /// subkey as the app's name and uninstall command.
    /// </summary>
    private void SeedApp(string hive, string subKey, string displayName, string uninstallString, params (string Name, string Kind, object Data)[] extra)
    {
        Seed(hive, $@"{Uninstall}\{subKey}", "DisplayName", "String", displayName);
        Seed(hive, $@"{Uninstall}\{subKey}", "UninstallString", "String", uninstallString);
        foreach (var (name, kind, data) in extra)
        {
            Seed(hive, $@"{Uninstall}\{subKey}", name, kind, data);
        }
    }

    [Fact]
    public async Task UninstallList_ShowsVisibleAppsWithRiskAndLaunchMode_AndLaunchNeedsALicence()
    {
        // The product code serves as both the subkey name and the MsiExec /I argument, and
        // WindowsInstaller is 1, so this app is expected to launch by MSI product code.
        SeedApp("HKLM", MsiCode, "7-Zip 24.09 (x64 edition)", $"MsiExec.exe /I{MsiCode}", ("WindowsInstaller", "DWord", 1));
        SeedApp("HKLM", "Foxit", "福昕阅读器", "\"C:\\Program Files\\Foxit Reader\\unins000.exe\" /uninstall");
        SeedApp("HKLM", "DrvGenius", "驱动精灵", "C:\\DrvGenius\\uninst.exe /S");
        SeedApp("HKLM", "BtSuite", "Bluetooth Suite", "\"C:\\BtSuite\\uninstall.exe\"");
        // These three apps are expected to be filtered out: a SystemComponent flag, an Update
        // release type, and a runtime redistributable.
        SeedApp("HKLM", "Helper", "Hidden Helper", "C:\\Helper\\uninst.exe", ("SystemComponent", "DWord", 1));
        SeedApp("HKLM", "KB5002", "Office 更新 (KB5002)", "C:\\Office\\setup.exe", ("ReleaseType", "String", "Update"));
        SeedApp("HKLM", "VC2022", "Microsoft Visual C++ 2015-2022 Redistributable (x64)", "C:\\ProgramData\\vc\\setup.exe");
        SeedApp("HKCU", "Kingsoft Office", "WPS Office", "\"C:\\Users\\u\\AppData\\Local\\Kingsoft\\WPS Office\\uninst.exe\"");
        var service = new AppUninstallerService(Licence(activated: false));

        var apps = service.ScanUninstallableApps();

        // Only five of the eight seeded apps remain, and their order is asserted exactly, so
        // changing the sort breaks this line.
        Assert.Equal(["驱动精灵", "WPS Office", "7-Zip 24.09 (x64 edition)", "福昕阅读器", "Bluetooth Suite"], apps.Select(a => a.DisplayName));
        Assert.Equal([AppRiskLevel.HighRiskBloatware, AppRiskLevel.AdPromoWarning, AppRiskLevel.LowRiskNormal, AppRiskLevel.LowRiskNormal,
            AppRiskLevel.HardwareOrDriverCaution], apps.Select(a => a.RiskLevel));
        Assert.True(apps[0].IsSuspectedBloatware);
        Assert.Equal("当前用户", apps[1].SourceLabel);
        // Only the MSI app keeps a direct launch mode; every other app falls back to the system
        // settings page.
        Assert.Equal((UninstallLaunchMode.MsiProductCode, MsiCode), (apps[2].LaunchMode, apps[2].MsiProductCode));
        Assert.Equal("卸载后，蓝牙可能无法使用。", apps[4].CautionWarning);
        // This host has no local drives, so no uninstaller exe can be verified: the system apps page is used.
        Assert.All(apps.Where(a => a != apps[2]), a => Assert.Equal(UninstallLaunchMode.SystemSettingsFallback, a.LaunchMode));

        // The service was built with an inactive licence, so launching fails and the message
        // mentions the licence key.
        var launch = await service.LaunchUninstallAsync(apps[2]);

        Assert.False(launch.Success);
        Assert.Contains("授权密钥", launch.Message);
    }
}
