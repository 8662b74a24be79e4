using System.Text.Json;
using System.Text.Json.Nodes;
using AdSwitchCleaner.Core.Licensing;
using AdSwitchCleaner.Core.Models;
using AdSwitchCleaner.Core.Rules;
using AdSwitchCleaner.Core.Scanners;
using AdSwitchCleaner.Core.Services;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

// The stand-in registry folder is named by a process-wide environment variable.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AdSwitchCleaner.Core.Tests;

/// <summary>
/// Gives each test its own stand-in registry, state folder and local data folder, and builds the
/// Core services as MainWindow does.
/// </summary>
public abstract class StandInTest : IDisposable
{
    protected const string MachineGuid = "5f2c8a4e-9b1d-4c7e-a3f6-0d8e7b21c945";
    protected const string HkcuRun = @"Software\Microsoft\Windows\CurrentVersion\Run";
    protected const string HklmRun = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    protected const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    protected readonly string Root = Path.Combine(Path.GetTempPath(), "adswitch-tests-" + Guid.NewGuid().ToString("N"));
    protected readonly string StateDir;
    protected readonly Ed25519PrivateKeyParameters SigningKey = new(new SecureRandom());
    protected readonly WindowsRegistryProbe Probe = new();

    protected StandInTest()
    {
        StateDir = Path.Combine(Root, "state");
        Environment.SetEnvironmentVariable("ADSWITCH_STANDIN_DIR", Path.Combine(Root, "registry"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Seed("HKLM", @"SOFTWARE\Microsoft\Cryptography", "MachineGuid", "String", MachineGuid);
    }

    /// <summary>
    /// Windows 11 Pro at build 22631.4317, which the scan reports with its Windows 10 product name.
    /// </summary>
    protected void SeedWindows()
    {
        const string currentVersion = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        Seed("HKLM", currentVersion, "ProductName", "String", "Windows 10 Pro");
        Seed("HKLM", currentVersion, "EditionID", "String", "Professional");
        Seed("HKLM", currentVersion, "CurrentBuildNumber", "String", "22631");
        Seed("HKLM", currentVersion, "UBR", "DWord", 4317);
    }

    protected string RegistryFile(string hive) => Path.Combine(Root, "registry", hive + ".json");

    /// <summary>
    /// Writes one value into the stand-in hive file, as a user would edit it by hand.
    /// </summary>
    protected void Seed(string hive, string subKey, string name, string kind, object data)
    {
        Directory.CreateDirectory(Path.Combine(Root, "registry"));
        var file = RegistryFile(hive);
        var root = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))!.AsObject() : new JsonObject();
        var key = root[subKey] as JsonObject ?? new JsonObject();
        root[subKey] = key;
        key[name] = new JsonObject { ["Kind"] = kind, ["Data"] = JsonSerializer.SerializeToNode(data) };
        File.WriteAllText(file, root.ToJsonString());
    }

    /// <summary>
    /// Reads a value back through the project's own probe: its kind and raw text, or null.
    /// </summary>
    protected (string? Kind, string? Raw) Read(RegistryHiveKind hive, string subKey, string name,
        RegistryViewKind view = RegistryViewKind.Registry64)
    {
        var evidence = Probe.ReadValue(hive, view, subKey, name);
        return (evidence.ActualValueKind, evidence.RawValue);
    }

    protected Dictionary<string, byte[]> TestPublicKeys => new() { ["test-k1"] = SigningKey.GeneratePublicKey().GetEncoded() };

    /// <summary>
    /// A key signed with this test's own private key for this machine's MachineGuid.
    /// </summary>
    protected string SignKey(string product = Ed25519LicenseService.ProductId, string? fpHash16 = null,
        DateTimeOffset? issuedAt = null, DateTimeOffset? expiresAt = null)
    {
        Assert.True(MachineFingerprintProvider.TryComputeForSource("machine_guid", out var fingerprint));
        return Ed25519LicenseService.SignLicense(new LicensePayload
        {
            Kid = "test-k1",
            Lid = "LIC-TEST-0001",
            Product = product,
            Edition = "专业版",
            FpSource = "machine_guid",
            FpHash16 = fpHash16 ?? fingerprint!.HashHex[..16],
            IssuedAt = issuedAt ?? DateTimeOffset.UtcNow.AddDays(-1),
            ExpiresAt = expiresAt,
        }, SigningKey.GetEncoded());
    }

    protected Ed25519LicenseService Licence(bool activated)
    {
        var licence = new Ed25519LicenseService(StateDir, TestPublicKeys);
        if (activated)
        {
            Assert.True(licence.ActivateWithKey(SignKey()).IsActivated);
        }

        return licence;
    }

    protected RegistrySwitchService SwitchService(ILicenseGate licence) =>
        new(Probe, new SnapshotStore(StateDir), licence, Builtin.Pack.Pack.Rules);

    protected AppStateSnapshotFile SavedState()
    {
        var (loaded, state, error) = new SnapshotStore(StateDir).TryLoadStrict();
        Assert.True(loaded, error);
        return state;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ADSWITCH_STANDIN_DIR", null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        try { Directory.Delete(Root, true); } catch (IOException) { }
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// The builtin rule pack, loaded once.
/// </summary>
internal static class Builtin
{
    public static LoadedRulePack Pack { get; } = RulePackLoader.LoadBuiltin();

    public static AdSwitchRule Rule(string ruleId) => Pack.Pack.Rules.Single(r => r.RuleId == ruleId);
}

public sealed class MutableClock(DateTimeOffset now) : TimeProvider
{
    public DateTimeOffset Now { get; set; } = now;

    public override DateTimeOffset GetUtcNow() => Now;
}
