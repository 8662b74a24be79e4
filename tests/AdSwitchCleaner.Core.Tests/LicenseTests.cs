/*
 * Tests activation of a signed licence key bound to this machine. A valid key activates, is saved
 * in StateDir and is picked up by a fresh service. Local deactivation and expiry end the licence,
 * also for a new service. Keys for another machine or product, with a broken signature, a bad
 * format or an unknown signing key are refused, and no file is written. New Ed25519LicenseService
 * instances over the same StateDir check what survives a restart.
 */
using AdSwitchCleaner.Core.Licensing;

namespace AdSwitchCleaner.Core.Tests;

public sealed class LicenseTests : StandInTest
{
    private string TicketFile => Path.Combine(StateDir, "license.dat");

    [Fact]
    public void Activate_BindsTheKeyToThisMachineAndIsReloadedAtStart()
    {
        var fingerprint = MachineFingerprintProvider.GetPrimaryFingerprint();
        Assert.Equal("machine_guid", fingerprint.SourceType);
        Assert.StartsWith("MG-", fingerprint.DisplayCode);
        var key = SignKey();

        var status = new Ed25519LicenseService(StateDir, TestPublicKeys).ActivateWithKey(key);

        Assert.True(status.IsActivated, status.DetailMessage);
        Assert.Contains("专业版", status.StatusTitle);
        // The second dot-separated part of the key must not appear verbatim in the saved file.
        Assert.DoesNotContain(key.Split('.')[1], File.ReadAllText(TicketFile));
        Assert.True(new Ed25519LicenseService(StateDir, TestPublicKeys).IsActivated);
    }

    [Fact]
    public void ClearLocalActivation_ReturnsToPreviewModeAlsoAfterRestart()
    {
        var licence = Licence(activated: true);

        var result = licence.DeactivateLocal();

        Assert.True(result.Success, result.Message);
        Assert.False(licence.IsActivated);
        Assert.False(new Ed25519LicenseService(StateDir, TestPublicKeys).IsActivated);
    }

    [Fact]
    public void Expiry_EndsTheLicenceWhileRunningAndRefusesTheKeyAfterwards()
    {
        var clock = new MutableClock(new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero));
        var key = SignKey(issuedAt: clock.Now.AddDays(-30), expiresAt: clock.Now.AddDays(1));
        var licence = new Ed25519LicenseService(StateDir, TestPublicKeys, timeProvider: clock);
        Assert.True(licence.ActivateWithKey(key).IsActivated);

        // The key ran out one day after the clock's start, so two days later the running service,
        // a second activation and a new service all report not activated.
        clock.Now = clock.Now.AddDays(2);

        Assert.False(licence.IsActivated);
        Assert.Equal("授权已过期", licence.CurrentStatus.StatusTitle);
        Assert.False(licence.ActivateWithKey(key).IsActivated);
        Assert.False(new Ed25519LicenseService(StateDir, TestPublicKeys, timeProvider: clock).IsActivated);
    }

    [Fact]
    public void Activate_RefusesKeysThatAreNotValidForThisMachineAndProduct()
    {
        // The first 16 characters of the digest of a random GUID give a fingerprint that is not
        // this machine's.
        var otherMachine = MachineFingerprintProvider.ComputeDigest("machine_guid", Guid.NewGuid().ToString().ToUpperInvariant())[..16];
        var valid = SignKey();
        var parts = valid.Split('.');
        // Flips the sixth character of the third part between A and B, which keeps the format but
        // breaks the signature.
        var tampered = $"{parts[0]}.{parts[1]}.{parts[2][..5]}{(parts[2][5] == 'A' ? 'B' : 'A')}{parts[2][6..]}";
        var licence = new Ed25519LicenseService(StateDir, TestPublicKeys);

        Assert.Contains("其他电脑", licence.ActivateWithKey(SignKey(fpHash16: otherMachine)).DetailMessage);
        Assert.Contains("签名验证失败", licence.ActivateWithKey(tampered).DetailMessage);
        Assert.Contains("不属于当前软件产品", licence.ActivateWithKey(SignKey(product: "other-product")).DetailMessage);
        Assert.Contains("格式不正确", licence.ActivateWithKey("ADSW1." + parts[1]).DetailMessage);
        Assert.False(licence.IsActivated);
        // Only the product's own public key is trusted by default.
        Assert.Contains("未知的签发公钥标识", new Ed25519LicenseService(StateDir).ActivateWithKey(valid).DetailMessage);
        Assert.False(File.Exists(TicketFile));
    }
}
