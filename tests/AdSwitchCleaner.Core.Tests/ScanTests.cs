/*
 * Tests the read-only scan end to end, then the rule evaluator alone. ScanTests seed hive files,
 * Edge profile folders and Local State under Root, then run FullScanOrchestrator or BrowserScanner
 * through the base's Probe. They check each rule's observed state and status, the summary counts
 * and that the HKCU file is unchanged. RuleEvaluatorTests use TableProbe instead, which returns
 * set evidence per hive, subkey and value path, so build and edition filters, browser-policy
 * precedence and read failures can be driven without files.
 */
using AdSwitchCleaner.Core.Models;
using AdSwitchCleaner.Core.Scanners;

namespace AdSwitchCleaner.Core.Tests;

public sealed class ScanTests : StandInTest
{
    private const string ContentDelivery = @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager";
    private const string EdgePolicy = @"SOFTWARE\Policies\Microsoft\Edge";

    /// <summary>
    /// Writes User Data\&lt;folder&gt;\Preferences under Root\data\Microsoft\Edge, the folder where
    /// these tests' Edge profiles are found.
    /// </summary>
    private void SeedEdgeProfile(string folder, string preferences)
    {
        var profile = Path.Combine(Root, "data", "Microsoft", "Edge", "User Data", folder);
        Directory.CreateDirectory(profile);
        File.WriteAllText(Path.Combine(profile, "Preferences"), preferences);
    }

    [Fact]
    public void Scan_ReportsEachRuleStatusAndTheSummaryOfTheMachine()
    {
        SeedWindows();
        Seed("HKCU", ContentDelivery, "SubscribedContent-338389Enabled", "DWord", 1);
        Seed("HKCU", ContentDelivery, "SubscribedContent-310093Enabled", "DWord", 0);
        // This uninstall entry makes Acrobat count as installed and as the single attention app,
        // which the Acrobat rule needs in order to apply.
        Seed("HKLM", Uninstall + @"\{AC76BA86-1033-FFFF-7760-BC15014EA700}", "DisplayName", "String", "Adobe Acrobat (64-bit)");
        SeedEdgeProfile("Default", "{}");
        SeedEdgeProfile("Profile 1", "{}");
        // A numbered value 1 under NotificationsAllowedForUrls gives one HKCU policy URL, shared
        // by both profiles.
        Seed("HKCU", EdgePolicy + @"\NotificationsAllowedForUrls", "1", "String", "https://corp.example.com");
        // Kept so that after the scan the test can prove the HKCU file was not rewritten.
        var registryBefore = File.ReadAllText(RegistryFile("HKCU"));

        var report = new FullScanOrchestrator(Probe).RunReadOnlyScan(Builtin.Pack);

        var status = report.RuleResults.ToDictionary(r => r.RuleId, r => (r.ObservedState, r.EffectiveStatus));
        // A value of 1 is explicit on and 0 explicit off. A missing value with a known default
        // counts as on by that default, and a missing value without one needs confirmation.
        Assert.Equal((ObservedState.ExplicitOn, EffectiveStatus.AdSwitchOn), status["win.tips.suggestions"]);
        Assert.Equal((ObservedState.ExplicitOff, EffectiveStatus.AdSwitchOff), status["win.welcome.experience"]);
        Assert.Equal((ObservedState.KnownDefaultOn, EffectiveStatus.AdSwitchOn), status["win.lockscreen.tips"]);
        Assert.Equal((ObservedState.KnownDefaultOn, EffectiveStatus.AdSwitchOn), status["adobe.acrobat.upsell"]);
        Assert.Equal((ObservedState.UnknownMissing, EffectiveStatus.NeedsConfirmation), status["win.privacy.advertising-id"]);
        Assert.Equal((ObservedState.PolicyNotConfigured, EffectiveStatus.NeedsConfirmation), status["edge.policy.show-recommendations"]);
        // The three not-applicable rows each fail a different filter: the OS build, the edition,
        // and a browser that was not found.
        Assert.Equal((ObservedState.NotApplicableOsOrBuild, EffectiveStatus.NotApplicable), status["win.start.suggestions"]);
        Assert.Equal((ObservedState.NotApplicableSku, EffectiveStatus.NotApplicable), status["policy.cloudcontent.consumer-features"]);
        Assert.Equal((ObservedState.NotApplicableAppNotInstalled, EffectiveStatus.NotApplicable), status["chrome.policy.ad-topics"]);

        Assert.Equal("Windows 11 Pro", report.Environment.OsCaption);
        Assert.Equal(WindowsSkuFamily.Pro, report.Environment.SkuFamily);
        Assert.Equal(Builtin.Pack.Pack.PackId, report.RulePackId);
        // The pack hash must be 64 lowercase hex digits, the length of a SHA-256 digest.
        Assert.Matches("^[0-9a-f]{64}$", report.RulePackSha256);
        Assert.True(report.StrictlyReadOnlyTargetState);
        Assert.Equal(registryBefore, File.ReadAllText(RegistryFile("HKCU")));
        Assert.Equal("Adobe Acrobat (64-bit)", Assert.Single(report.AttentionApps).DisplayName);

        var summary = report.Summary;
        Assert.Equal(Builtin.Pack.Pack.Rules.Count, summary.TotalRulesEvaluated);
        // RulesExplicitOn and RulesDefaultOn count observed states, while the other rule counts
        // use effective statuses.
        Assert.Equal(1, summary.RulesExplicitOn);
        Assert.Equal(4, summary.RulesDefaultOn);
        Assert.Equal(1, summary.RulesAdSwitchOff);
        Assert.Equal(3, summary.RulesNeedsConfirmation);
        Assert.Equal(3, summary.RulesNotApplicable);
        Assert.Equal(0, summary.RulesReadFailed);
        Assert.Equal(1, summary.BrowsersFound);
        // Both seeded profiles are readable because their Preferences hold valid JSON, even though
        // it is empty.
        Assert.Equal(2, summary.BrowserProfilesReadable);
        // Both profiles carry the one browser's policy list, which counts once.
        Assert.Equal(1, summary.PolicyAllowedNotificationRules);
        Assert.Equal(1, summary.InstalledAppsTotal);
        Assert.Equal(1, summary.AttentionAppsFound);
        Assert.Equal(report.Warnings.Count, summary.PartialScanWarnings);
    }

    [Fact]
    public void BrowserScan_ReadsProfileSitesAndHklmPolicyOverHkcu()
    {
        // The local data folder is reached through a linked folder, as a temp path often is.
        Directory.CreateSymbolicLink(Path.Combine(Root, "data"), Directory.CreateDirectory(Path.Combine(Root, "real-data")).FullName);
        // The default setting 3 is read as is. Setting 1 is allowed, 2 is blocked, and 1 with
        // model 1 is allowed for the session only. The expired.example.com entry appears in no
        // list.
        SeedEdgeProfile("Default", """
            {"profile":{"default_content_setting_values":{"notifications":3},
              "content_settings":{"exceptions":{"notifications":{
                "https://allowed.example.com:443,*":{"setting":1,"last_modified":"13300000000000000"},
                "https://blocked.example.com:443,*":{"setting":2},
                "https://session.example.com:443,*":{"setting":1,"model":1},
                "https://expired.example.com:443,*":{"setting":1,"expiration":"13000000000000000"}}}}}}
            """);
        // Local State gives the Default folder its display name.
        File.WriteAllText(Path.Combine(Root, "data", "Microsoft", "Edge", "User Data", "Local State"),
            """{"profile":{"info_cache":{"Default":{"name":"工作"}}}}""");
        // HKLM blocks with 2 while HKCU allows with 1, so HKLM wins and the differing values are
        // flagged as a conflict.
        Seed("HKLM", EdgePolicy, "DefaultNotificationsSetting", "DWord", 2);
        Seed("HKCU", EdgePolicy, "DefaultNotificationsSetting", "DWord", 1);
        Seed("HKCU", EdgePolicy + @"\NotificationsAllowedForUrls", "1", "String", "https://corp.example.com");

        var (browserIds, profiles, _) = new BrowserScanner(Probe).ScanAll();

        Assert.Equal("edge", Assert.Single(browserIds));
        var profile = Assert.Single(profiles);
        Assert.True(profile.PreferencesReadable, profile.ParseError);
        Assert.Equal("工作", profile.ProfileDisplayName);
        Assert.Equal(3, profile.DefaultNotificationSetting);
        Assert.Equal("https://allowed.example.com:443", Assert.Single(profile.ExplicitlyAllowedSites).DisplayOrigin);
        Assert.Equal("https://session.example.com:443", Assert.Single(profile.SessionOnlyAllowedSites).DisplayOrigin);
        Assert.Equal("https://blocked.example.com:443", Assert.Single(profile.ExplicitlyBlockedSites).DisplayOrigin);
        Assert.Equal(2, profile.PolicySnapshot.EffectiveDefaultSetting);
        Assert.Equal("HKLM", profile.PolicySnapshot.EffectiveDefaultSource);
        Assert.True(profile.PolicySnapshot.HasPolicyConflict);
        Assert.Equal(["https://corp.example.com"], profile.PolicySnapshot.HkcuAllowedUrls);
        Assert.Equal("本地策略（HKLM）：已阻止（HKLM 覆盖 HKCU）", profile.DefaultNotificationLabel);
    }
}

/// <summary>
/// RuleEvaluator on a probe that answers from a table, so that every read outcome can be given.
/// </summary>
public sealed class RuleEvaluatorTests
{
    private const string EdgePolicy = @"SOFTWARE\Policies\Microsoft\Edge";

    /// <summary>
    /// A Windows 11 Pro machine on build 22631 with UBR 3000; tests vary single fields with a with
    /// expression.
    /// </summary>
    private static readonly SystemEnvironmentInfo Pro22631 = new()
    {
        OsCaption = "Windows 11 Pro", ProductName = "Windows 10 Pro", EditionId = "Professional",
        MajorVersion = 10, BuildNumber = 22631, Ubr = 3000, SkuFamily = WindowsSkuFamily.Pro,
        ProcessArchitecture = "X64", OsArchitecture = "X64", CurrentUserSid = "S-1-5-21-1", CurrentUserName = "user",
        IsElevated = false,
    };

    private readonly TableProbe _probe = new();

    /// <summary>
    /// Browser and app lists are empty by default, and each app name becomes one InstalledAppInfo
    /// row. The browser set ignores case, so Edge matches edge.
    /// </summary>
    private (ObservedState, EffectiveStatus) Evaluate(AdSwitchRule rule, SystemEnvironmentInfo? env = null,
        string[]? browsers = null, string[]? apps = null)
    {
        var result = new RuleEvaluator(_probe).Evaluate(rule, env ?? Pro22631,
            new HashSet<string>(browsers ?? [], StringComparer.OrdinalIgnoreCase),
            (apps ?? []).Select(a => new InstalledAppInfo
            {
                DisplayName = a, SourceHive = "HKLM", SourceView = "Registry64", DiskEvidenceVerified = false, IsAttentionApp = false,
            }).ToList());
        return (result.ObservedState, result.EffectiveStatus);
    }

    [Fact]
    public void Filters_SkipRulesThatDoNotApplyToThisMachine()
    {
        var rule = Builtin.Rule("win.tips.suggestions");
        static (ObservedState, EffectiveStatus) NotApplicable(ObservedState state) => (state, EffectiveStatus.NotApplicable);
        // When the machine's build or edition is unknown, a filter asks for confirmation instead
        // of ruling the rule out.
        var confirm = (ObservedState.SkuUnknownNeedsConfirmation, EffectiveStatus.NeedsConfirmation);
        // With no value in the table, the tips rule falls back to its known default, on.
        var applies = (ObservedState.KnownDefaultOn, EffectiveStatus.AdSwitchOn);

        Assert.Equal(NotApplicable(ObservedState.NotApplicableOsOrBuild), Evaluate(rule with { AppliesWhen = new() { MinBuild = 26100 } }));
        Assert.Equal(NotApplicable(ObservedState.NotApplicableOsOrBuild), Evaluate(rule with { AppliesWhen = new() { MaxBuild = 21999 } }));
        // The UBR counts only at exactly the minimum build.
        var ubrRule = rule with { AppliesWhen = new() { MinBuild = 22631, MinUbr = 3500 } };
        // Build 22631 equals MinBuild and UBR 3000 is below 3500, so the rule does not apply. With
        // no UBR known it needs confirmation, and on build 22635 the UBR is not checked.
        Assert.Equal(NotApplicable(ObservedState.NotApplicableOsOrBuild), Evaluate(ubrRule));
        Assert.Equal(confirm, Evaluate(ubrRule, Pro22631 with { Ubr = null }));
        Assert.Equal(applies, Evaluate(ubrRule, Pro22631 with { BuildNumber = 22635 }));

        var enterpriseOnly = rule with { AppliesWhen = new() { SupportedSkus = [WindowsSkuFamily.Enterprise] } };
        Assert.Equal(NotApplicable(ObservedState.NotApplicableSku), Evaluate(enterpriseOnly));
        Assert.Equal(confirm, Evaluate(enterpriseOnly, Pro22631 with { SkuFamily = WindowsSkuFamily.Unknown }));

        var edgeRule = Builtin.Rule("edge.policy.show-recommendations");
        Assert.Equal(NotApplicable(ObservedState.NotApplicableAppNotInstalled), Evaluate(edgeRule, browsers: ["chrome"]));
        Assert.Equal((ObservedState.PolicyNotConfigured, EffectiveStatus.NeedsConfirmation), Evaluate(edgeRule, browsers: ["Edge"]));

        var acrobat = Builtin.Rule("adobe.acrobat.upsell");
        // Reader alone does not count as Acrobat, but a lowercase adobe acrobat (64-bit) does, so
        // the app match ignores case.
        Assert.Equal(NotApplicable(ObservedState.NotApplicableAppNotInstalled), Evaluate(acrobat, apps: ["Adobe Acrobat Reader DC"]));
        Assert.Equal(applies, Evaluate(acrobat, apps: ["Adobe Acrobat Reader DC", "adobe acrobat (64-bit)"]));
    }

    [Fact]
    public void BrowserPolicy_HklmOutranksHkcuAndRecommendedFillsTheGap()
    {
        var rule = Builtin.Rule("edge.policy.shopping-assistant");
        string[] edge = ["edge"];

        _probe.Set($@"HKLM\{EdgePolicy}\EdgeShoppingAssistantEnabled", RegistryReadStatus.Success, "0");
        _probe.Set($@"HKCU\{EdgePolicy}\EdgeShoppingAssistantEnabled", RegistryReadStatus.Success, "1");
        // HKLM 0 outranks HKCU 1, giving off. With the HKLM value missing, HKCU 1 gives on.
        Assert.Equal((ObservedState.ExplicitOff, EffectiveStatus.AdSwitchOff), Evaluate(rule, browsers: edge));

        _probe.Set($@"HKLM\{EdgePolicy}\EdgeShoppingAssistantEnabled", RegistryReadStatus.ValueMissing);
        Assert.Equal((ObservedState.ExplicitOn, EffectiveStatus.AdSwitchOn), Evaluate(rule, browsers: edge));

        _probe.Set($@"HKCU\{EdgePolicy}\EdgeShoppingAssistantEnabled", RegistryReadStatus.KeyMissing);
        _probe.Set($@"HKCU\{EdgePolicy}\Recommended\EdgeShoppingAssistantEnabled", RegistryReadStatus.Success, "0");
        // Only a Recommended value is left, which yields RecommendedOff and needs confirmation
        // instead of counting as off.
        Assert.Equal((ObservedState.RecommendedOff, EffectiveStatus.NeedsConfirmation), Evaluate(rule, browsers: edge));

        _probe.Set($@"HKLM\{EdgePolicy}\Recommended\EdgeShoppingAssistantEnabled", RegistryReadStatus.AccessDenied);
        // A denied read of the HKLM Recommended value outranks the HKCU Recommended 0 and turns
        // the result into ReadFailed.
        Assert.Equal((ObservedState.AccessDenied, EffectiveStatus.ReadFailed), Evaluate(rule, browsers: edge));
    }

    [Fact]
    public void ReadValues_WrongKindUnknownValueAndFailuresAreNotTakenAsOnOrOff()
    {
        var rule = Builtin.Rule("win.tips.suggestions");
        var path = $@"HKCU\{rule.Locator.SubKey}\{rule.Locator.ValueName}";

        // A 0 stored as String is rejected for its kind, and a DWord 2 is neither on nor off, so
        // both need confirmation. AccessDenied and Error both give ReadFailed, but stay apart as
        // AccessDenied and ParseError.
        _probe.Set(path, RegistryReadStatus.Success, "0", kind: "String");
        Assert.Equal((ObservedState.UnexpectedValueOrType, EffectiveStatus.NeedsConfirmation), Evaluate(rule));
        _probe.Set(path, RegistryReadStatus.Success, "2");
        Assert.Equal((ObservedState.UnexpectedValueOrType, EffectiveStatus.NeedsConfirmation), Evaluate(rule));
        _probe.Set(path, RegistryReadStatus.AccessDenied);
        Assert.Equal((ObservedState.AccessDenied, EffectiveStatus.ReadFailed), Evaluate(rule));
        _probe.Set(path, RegistryReadStatus.Error);
        Assert.Equal((ObservedState.ParseError, EffectiveStatus.ReadFailed), Evaluate(rule));
    }

    /// <summary>
    /// Paths are keyed as hive\subkey\value and compared without case, and the view plays no part
    /// in lookup. A path that was not Set gives KeyMissing, and ActualValueKind is filled only on
    /// Success.
    /// </summary>
    private sealed class TableProbe : IRegistryProbe
    {
        private readonly Dictionary<string, RawRegistryEvidence> _values = new(StringComparer.OrdinalIgnoreCase);

        public void Set(string path, RegistryReadStatus status, string? raw = null, string kind = "DWord") =>
            _values[path] = new RawRegistryEvidence
            {
                FullPath = path, RegistryView = "Registry64", ReadStatus = status,
                ActualValueKind = status == RegistryReadStatus.Success ? kind : null, RawValue = raw,
            };

        public RawRegistryEvidence ReadValue(RegistryHiveKind hive, RegistryViewKind view, string subKey, string valueName)
        {
            var path = $@"{hive}\{subKey}\{valueName}";
            return _values.TryGetValue(path, out var evidence)
                ? evidence
                : new RawRegistryEvidence { FullPath = path, RegistryView = view.ToString(), ReadStatus = RegistryReadStatus.KeyMissing };
        }

        /// <summary>
        /// Always throws, so no rule that reads a numbered list can be tested with this probe.
        /// </summary>
        public NumberedListReadResult ReadNumberedStringList(RegistryHiveKind hive, RegistryViewKind view, string subKey) =>
            throw new NotSupportedException();
    }
}
