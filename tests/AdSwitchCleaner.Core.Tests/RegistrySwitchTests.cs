/*
 * Tests the service that writes ad switches into the JSON hive files. A write needs an activated
 * licence and first records a snapshot of the original value. A rollback writes that original
 * back, or deletes a value that did not exist, and then removes the snapshot. Refusals, unknown
 * snapshots and values changed by hand leave registry and snapshots untouched. A repeated write
 * keeps the first original, and a failed write leaves no snapshot.
 */
using System.Text.Json.Nodes;
using AdSwitchCleaner.Core.Models;
using AdSwitchCleaner.Core.Scanners;

namespace AdSwitchCleaner.Core.Tests;

public sealed class RegistrySwitchTests : StandInTest
{
    private const string ContentDelivery = @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager";
    private const string Tips = "SubscribedContent-338389Enabled";
    private const string Welcome = "SubscribedContent-310093Enabled";
    private const string AcrobatLockDown = @"SOFTWARE\Policies\Adobe\Adobe Acrobat\DC\FeatureLockDown";

    [Fact]
    public void TurnOff_SnapshotsTheOriginalThenWritesTheTypedValue_OnlyWhenLicensed()
    {
        Seed("HKCU", ContentDelivery, Tips, "DWord", 1);
        var rule = Builtin.Rule("win.tips.suggestions");

        var refused = SwitchService(Licence(activated: false)).SetAdSwitchState(rule, desiredAdOn: false);
        Assert.False(refused.Success);
        Assert.Equal(("DWord", "1"), Read(RegistryHiveKind.HKCU, ContentDelivery, Tips));
        // A refused write creates no snapshot file at all, not even an empty one.
        Assert.False(File.Exists(Path.Combine(StateDir, "snapshots.json")));

        var result = SwitchService(Licence(activated: true)).SetAdSwitchState(rule, desiredAdOn: false);

        Assert.True(result.Success, result.Message);
        Assert.Equal(("DWord", "0"), Read(RegistryHiveKind.HKCU, ContentDelivery, Tips));
        // The snapshot holds both sides: the kind and raw text before the write and of the value
        // written.
        var snapshot = Assert.Single(SavedState().RegistrySnapshots);
        Assert.Equal(rule.RuleId, snapshot.RuleId);
        Assert.True(snapshot.ValueExistedBefore);
        Assert.Equal(("DWord", "1"), (snapshot.OriginalValueKind, snapshot.OriginalRawValue));
        Assert.Equal(("DWord", "0"), (snapshot.LastWrittenValueKind, snapshot.LastWrittenRawValue));
    }

    [Fact]
    public void RestoreOne_PutsTheOriginalBackAndDeletesAValueThisToolCreated()
    {
        Seed("HKCU", ContentDelivery, Tips, "DWord", 1);
        var service = SwitchService(Licence(activated: true));
        Assert.True(service.SetAdSwitchState(Builtin.Rule("win.tips.suggestions"), desiredAdOn: false).Success);
        // The Acrobat policy key is missing: the write creates it in the rule's own hive.
        Assert.True(service.SetAdSwitchState(Builtin.Rule("adobe.acrobat.upsell"), desiredAdOn: false).Success);
        Assert.Equal(("DWord", "1"), Read(RegistryHiveKind.HKLM, AcrobatLockDown, "bAcroSuppressUpsell"));
        Assert.Equal((null, null), Read(RegistryHiveKind.HKCU, AcrobatLockDown, "bAcroSuppressUpsell"));

        foreach (var snapshot in SavedState().RegistrySnapshots)
        {
            var result = service.RollbackRegistrySnapshot(snapshot.SnapshotId);
            Assert.True(result.Success, result.Message);
        }

        Assert.Equal(("DWord", "1"), Read(RegistryHiveKind.HKCU, ContentDelivery, Tips));
        // The HKLM value did not exist before, so its rollback deletes it instead of writing a
        // value back.
        Assert.Equal((null, null), Read(RegistryHiveKind.HKLM, AcrobatLockDown, "bAcroSuppressUpsell"));
        Assert.Empty(SavedState().RegistrySnapshots);

        // Forced, a rollback whose machine key was removed meanwhile writes the original back there.
        Seed("HKLM", AcrobatLockDown, "bAcroSuppressUpsell", "DWord", 0);
        Assert.True(service.SetAdSwitchState(Builtin.Rule("adobe.acrobat.upsell"), desiredAdOn: false).Success);
        // Edits the HKLM file outside the service, dropping the policy key together with the value
        // just written.
        var hklm = JsonNode.Parse(File.ReadAllText(RegistryFile("HKLM")))!.AsObject();
        hklm.Remove(AcrobatLockDown);
        File.WriteAllText(RegistryFile("HKLM"), hklm.ToJsonString());
        var forced = service.RollbackRegistrySnapshot(SavedState().RegistrySnapshots.Single().SnapshotId, forceOverwriteConflict: true);

        Assert.True(forced.Success, forced.Message);
        // The seeded original 0 returns to HKLM and HKCU stays empty, so a forced rollback writes
        // to the rule's own hive even when the key must be created again.
        Assert.Equal(("DWord", "0"), Read(RegistryHiveKind.HKLM, AcrobatLockDown, "bAcroSuppressUpsell"));
        Assert.Equal((null, null), Read(RegistryHiveKind.HKCU, AcrobatLockDown, "bAcroSuppressUpsell"));
    }

    [Fact]
    public void DisableAllSafeThenRestoreAll_ReturnsEverySwitchToItsOriginal()
    {
        SeedWindows();
        Seed("HKCU", ContentDelivery, Tips, "DWord", 1);
        Seed("HKCU", ContentDelivery, Welcome, "DWord", 1);
        var service = SwitchService(Licence(activated: true));
        var report = new FullScanOrchestrator(Probe).RunReadOnlyScan(Builtin.Pack);
        // The rows that 一键关闭安全广告开关 takes: safe, auto-disable and on, by default too.
        var targets = report.RuleResults
            .Where(r => r.RiskLevel == RiskLevel.Safe && r.CanAutoDisable && r.EffectiveStatus == EffectiveStatus.AdSwitchOn)
            .Select(r => Builtin.Rule(r.RuleId))
            .ToList();
        // Five rows meet all three conditions here. One of them is
        // RotatingLockScreenOverlayEnabled, which is not seeded: the write creates it with 0 and
        // the rollback deletes it again.
        Assert.Equal(5, targets.Count);
        Assert.All(targets, rule => Assert.True(service.SetAdSwitchState(rule, desiredAdOn: false).Success));
        Assert.Equal(("DWord", "0"), Read(RegistryHiveKind.HKCU, ContentDelivery, "RotatingLockScreenOverlayEnabled"));

        // Rolls back every saved snapshot, giving one result each, five here.
        var results = service.RollbackAllRegistrySnapshots();

        Assert.Equal(5, results.Count);
        Assert.All(results, r => Assert.True(r.Success, r.Message));
        Assert.Equal(("DWord", "1"), Read(RegistryHiveKind.HKCU, ContentDelivery, Tips));
        Assert.Equal(("DWord", "1"), Read(RegistryHiveKind.HKCU, ContentDelivery, Welcome));
        Assert.Equal((null, null), Read(RegistryHiveKind.HKCU, ContentDelivery, "RotatingLockScreenOverlayEnabled"));
        Assert.Empty(SavedState().RegistrySnapshots);
    }

    [Fact]
    public void Refusals_LeaveTheRegistryAndTheSnapshotsAsTheyAre()
    {
        Seed("HKCU", ContentDelivery, Tips, "DWord", 1);
        var service = SwitchService(Licence(activated: true));
        var rule = Builtin.Rule("win.tips.suggestions");

        Assert.False(service.SetAdSwitchState(Builtin.Rule("policy.cloudcontent.consumer-features"), desiredAdOn: false).Success);
        // A copy of a valid rule under a new id is refused, so the rule's contents alone are not
        // enough to get a write.
        Assert.False(service.SetAdSwitchState(rule with { RuleId = "injected.rule" }, desiredAdOn: false).Success);
        Assert.False(service.RollbackRegistrySnapshot("no-such-snapshot").Success);
        Assert.False(File.Exists(Path.Combine(StateDir, "snapshots.json")));

        Assert.True(service.SetAdSwitchState(rule, desiredAdOn: false).Success);
        // Changed by hand since this tool wrote it.
        Seed("HKCU", ContentDelivery, Tips, "DWord", 2);
        // The registry holds 2 where the snapshot recorded 0 as last written, so the rollback
        // reports a conflict, restores nothing and keeps the snapshot.
        var conflict = service.RollbackRegistrySnapshot(SavedState().RegistrySnapshots.Single().SnapshotId);

        Assert.False(conflict.Success);
        Assert.True(conflict.ConflictDetected);
        Assert.Equal(("DWord", "2"), Read(RegistryHiveKind.HKCU, ContentDelivery, Tips));
        Assert.Single(SavedState().RegistrySnapshots);
    }

    [Fact]
    public void RepeatWritesKeepTheFirstOriginal_AndAFailedWriteLeavesNoSnapshot()
    {
        Seed("HKCU", ContentDelivery, Tips, "DWord", 1);
        var service = SwitchService(Licence(activated: true));
        var rule = Builtin.Rule("win.tips.suggestions");
        Assert.True(service.SetAdSwitchState(rule, desiredAdOn: false).Success);
        Assert.True(service.SetAdSwitchState(rule, desiredAdOn: true).Success);

        var snapshot = Assert.Single(SavedState().RegistrySnapshots);
        // Turning the switch off and then on keeps the first original 1, and the last write is 1
        // again.
        Assert.Equal(("1", "1"), (snapshot.OriginalRawValue, snapshot.LastWrittenRawValue));

        // The HKCU hive can no longer be written.
        File.Delete(RegistryFile("HKCU"));
        // With a folder in place of the hive file, File.Exists finds no file, so reads see an
        // empty hive and the write throws.
        Directory.CreateDirectory(RegistryFile("HKCU"));
        var failed = service.SetAdSwitchState(Builtin.Rule("win.welcome.experience"), desiredAdOn: false);

        Assert.False(failed.Success);
        // Only the earlier snapshot remains, and none was kept for the failed write.
        Assert.Equal(rule.RuleId, Assert.Single(SavedState().RegistrySnapshots).RuleId);
    }
}
