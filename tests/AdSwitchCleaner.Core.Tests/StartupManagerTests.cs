/*
 * Exercises StartupManagerService against Run values seeded into the test hives. It covers
 * listing, turning an entry off with a backup, turning it back on, restoring everything, and the
 * cases the service must refuse. The constructor seeds four entries across the current user's Run
 * key and both local-machine views. Each test builds a service over a SnapshotStore in StateDir
 * and checks saved backups through SavedState. Items are looked up again by name before every
 * toggle, so each call sees the current registry and backup state rather than an earlier snapshot.
 */
using AdSwitchCleaner.Core.Models;
using AdSwitchCleaner.Core.Services;

namespace AdSwitchCleaner.Core.Tests;

public sealed class StartupManagerTests : StandInTest
{
    /// <summary>
    /// Full commands are kept as constants because later asserts compare the backed-up and restored
    /// values exactly.
    /// </summary>
    private const string OneDriveCommand = "\"C:\\Program Files\\Microsoft OneDrive\\OneDrive.exe\" /background";
    private const string SteamCommand = "\"C:\\Program Files (x86)\\Steam\\steam.exe\" -silent";

    public StartupManagerTests()
    {
        // The four entries span the current user's key, the 64-bit machine key and the WOW6432Node
        // machine key, so one listing covers HKCU and both HKLM views.
        Seed("HKCU", HkcuRun, "OneDrive", "String", OneDriveCommand);
        Seed("HKCU", HkcuRun, "MicrosoftEdgeAutoLaunch_0A1B", "String", "\"C:\\Program Files (x86)\\Microsoft\\Edge\\Application\\msedge.exe\" --no-startup-window");
        // Seeded as ExpandString so the listing can be checked to return the command with %windir%
        // left unexpanded.
        Seed("HKLM", HklmRun, "SecurityHealth", "ExpandString", @"%windir%\system32\SecurityHealthSystray.exe");
        Seed("HKLM", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "Steam", "String", SteamCommand);
    }

    /// <summary>
    /// Each call builds a fresh service over the same state directory, so a service created after a
    /// toggle still sees the backups written earlier.
    /// </summary>
    private StartupManagerService Service(ILicenseGate licence) => new(new SnapshotStore(StateDir), licence);

    /// <summary>
    /// Single throws if the name is missing or listed twice, so a lookup failure shows up as a test
    /// error rather than a wrong item.
    /// </summary>
    private static ManagedStartupItem Item(StartupManagerService service, string name) =>
        service.GetAllManagedStartups().Single(i => i.Name == name);

    [Fact]
    public void List_ShowsRunValuesOfHkcuAndBothHklmViews_WithProtectedItemsLocked()
    {
        var items = Service(Licence(activated: false)).GetAllManagedStartups();

        // The exact order is asserted, so any change to how the service sorts or groups entries
        // breaks this line.
        Assert.Equal(["MicrosoftEdgeAutoLaunch_0A1B", "OneDrive", "Steam", "SecurityHealth"], items.Select(i => i.Name));
        Assert.Equal("Edge 浏览器开机后台启动", items[0].FriendlyDisplayName);
        Assert.Equal(StartupClassification.HighAttentionPromoOrAutoLaunch, items[0].Classification);
        Assert.Equal((RegistryHiveKind.HKCU, "当前用户自启", OneDriveCommand), (items[1].Hive, items[1].SourceLabel, items[1].Command));
        // The Steam value was seeded under WOW6432Node, and it is expected to come back as the
        // 32-bit view with its own source label.
        Assert.Equal((RegistryViewKind.Registry32, "本机自启 (32位)"), (items[2].View, items[2].SourceLabel));
        // The protected entry is listed and enabled but flagged so the UI cannot toggle it.
        Assert.True(items[3].IsProtected);
        Assert.False(items[3].CanToggleDirectly);
        Assert.Equal(@"%windir%\system32\SecurityHealthSystray.exe", items[3].Command);
        Assert.All(items, i => Assert.True(i.IsEnabled));
    }

    [Fact]
    public void TurnOff_BacksUpTheCommandThenRemovesTheValue()
    {
        var service = Service(Licence(activated: true));

        var result = service.SetStartupEnabled(Item(service, "OneDrive"), enable: false);

        Assert.True(result.Success, result.Message);
        // Read returns (kind, raw data); (null, null) means the value no longer exists.
        Assert.Equal((null, null), Read(RegistryHiveKind.HKCU, HkcuRun, "OneDrive"));
        var backup = Assert.Single(SavedState().DisabledStartups);
        // The backup keeps both the command and its value kind, which re-enabling needs to write
        // the value back the same way.
        Assert.Equal((OneDriveCommand, "String"), (backup.OriginalCommand, backup.OriginalValueKind));
        // Only the SID prefix is checked, since the suffix depends on the host user.
        Assert.StartsWith("S-1-22-1-", backup.UserSid);
        var listed = Item(service, "OneDrive");
        Assert.False(listed.IsEnabled);
        Assert.Equal("已移除 Run 启动项", listed.StatusBadge);
    }

    [Fact]
    public void TurnOnAgain_WritesTheCommandBackWithItsKind()
    {
        // A second, ExpandString entry checks that the kind is restored per item and not defaulted
        // to String.
        Seed("HKCU", HkcuRun, "Tool", "ExpandString", @"%LOCALAPPDATA%\Tool\tool.exe");
        var service = Service(Licence(activated: true));
        Assert.True(service.SetStartupEnabled(Item(service, "OneDrive"), enable: false).Success);
        Assert.True(service.SetStartupEnabled(Item(service, "Tool"), enable: false).Success);

        var result = service.SetStartupEnabled(Item(service, "OneDrive"), enable: true);

        Assert.True(result.Success, result.Message);
        Assert.Equal(("String", OneDriveCommand), Read(RegistryHiveKind.HKCU, HkcuRun, "OneDrive"));
        Assert.True(service.SetStartupEnabled(Item(service, "Tool"), enable: true).Success);
        Assert.Equal(("ExpandString", @"%LOCALAPPDATA%\Tool\tool.exe"), Read(RegistryHiveKind.HKCU, HkcuRun, "Tool"));
        // Re-enabling removes each backup, so after both items are back the saved list is empty.
        Assert.Empty(SavedState().DisabledStartups);
        Assert.True(Item(service, "OneDrive").IsEnabled);
    }

    [Fact]
    public void RestoreAll_BringsBackEveryDisabledItem()
    {
        var service = Service(Licence(activated: true));
        Assert.True(service.SetStartupEnabled(Item(service, "OneDrive"), enable: false).Success);
        Assert.True(service.SetStartupEnabled(Item(service, "Steam"), enable: false).Success);

        var results = service.RestoreAllDisabledStartups();

        Assert.Equal(2, results.Count);
        Assert.All(results, r => Assert.True(r.Success, r.Message));
        Assert.Equal(("String", OneDriveCommand), Read(RegistryHiveKind.HKCU, HkcuRun, "OneDrive"));
        // The machine entry is read through the 32-bit view of HklmRun, the same view it was
        // listed from.
        Assert.Equal(("String", SteamCommand), Read(RegistryHiveKind.HKLM, HklmRun, "Steam", RegistryViewKind.Registry32));
        Assert.Empty(SavedState().DisabledStartups);
    }

    [Fact]
    public void Refusals_ProtectedItemsUnlicensedDisablesAndRewrittenValues()
    {
        var licence = Licence(activated: true);
        var service = Service(licence);

        // Disabling a protected entry fails and the value stays in place.
        Assert.False(service.SetStartupEnabled(Item(service, "SecurityHealth"), enable: false).Success);
        Assert.NotNull(Read(RegistryHiveKind.HKLM, HklmRun, "SecurityHealth").Raw);

        Assert.True(service.SetStartupEnabled(Item(service, "OneDrive"), enable: false).Success);
        Assert.True(service.SetStartupEnabled(Item(service, "MicrosoftEdgeAutoLaunch_0A1B"), enable: false).Success);
        // After deactivation, disabling a new item is refused, but re-enabling an already disabled
        // one still succeeds.
        Assert.True(licence.DeactivateLocal().Success);
        Assert.False(service.SetStartupEnabled(Item(service, "Steam"), enable: false).Success);
        Assert.NotNull(Read(RegistryHiveKind.HKLM, HklmRun, "Steam", RegistryViewKind.Registry32).Raw);
        Assert.True(service.SetStartupEnabled(Item(service, "MicrosoftEdgeAutoLaunch_0A1B"), enable: true).Success);

        // Without the rights to write HKLM, the entry stays live and leaves no backup behind.
        Assert.True(licence.ActivateWithKey(SignKey()).IsActivated);
        // The item is fetched before the hive is broken, because listing reads HKLM too.
        var steam = Item(service, "Steam");
        var hklm = File.ReadAllText(RegistryFile("HKLM"));
        // Replacing the HKLM hive file with a directory makes the write fail, which the service
        // reports as needing elevation.
        File.Delete(RegistryFile("HKLM"));
        Directory.CreateDirectory(RegistryFile("HKLM"));
        var denied = service.SetStartupEnabled(steam, enable: false);
        // The hive is put back before any assert, so a failing assert does not leave later steps
        // with a broken HKLM.
        Directory.Delete(RegistryFile("HKLM"));
        File.WriteAllText(RegistryFile("HKLM"), hklm);
        Assert.False(denied.Success);
        Assert.True(denied.RequiresElevation, denied.Message);
        Assert.Equal("已登记开机自启", Item(service, "Steam").StatusBadge);

        // Meanwhile the program wrote another command under the same name.
        Seed("HKCU", HkcuRun, "OneDrive", "String", "C:\\Other\\other.exe");
        // Re-enabling finds a different command under the name, so it reports a conflict, leaves
        // the new value alone and keeps the backup.
        var conflict = service.SetStartupEnabled(Item(service, "OneDrive"), enable: true);
        Assert.False(conflict.Success);
        Assert.True(conflict.ConflictDetected);
        Assert.Equal("C:\\Other\\other.exe", Read(RegistryHiveKind.HKCU, HkcuRun, "OneDrive").Raw);
        // The one remaining backup is OneDrive's, since Edge was re-enabled and the Steam disable
        // was denied.
        Assert.Single(SavedState().DisabledStartups);
    }

    [Fact]
    public void ReaddedItem_IsFlaggedAndKeepsItsFirstBackupWhenDisabledAgain()
    {
        var service = Service(Licence(activated: true));
        Assert.True(service.SetStartupEnabled(Item(service, "OneDrive"), enable: false).Success);
        // The value is re-seeded after the disable, as if the program had added itself back.
        Seed("HKCU", HkcuRun, "OneDrive", "String", "C:\\OneDrive\\OneDrive.exe /update");

        var readded = Item(service, "OneDrive");
        Assert.True(readded.IsEnabled);
        Assert.Equal("已被软件重新添加", readded.StatusBadge);
        // Disabling the re-added value removes it again but keeps the first backup, so re-enabling
        // restores the original command.
        Assert.True(service.SetStartupEnabled(readded, enable: false).Success);

        Assert.Equal((null, null), Read(RegistryHiveKind.HKCU, HkcuRun, "OneDrive"));
        Assert.Equal(OneDriveCommand, Assert.Single(SavedState().DisabledStartups).OriginalCommand);
    }
}
