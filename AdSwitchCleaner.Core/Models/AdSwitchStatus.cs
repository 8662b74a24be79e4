using System.Text.Json.Serialization;

namespace AdSwitchCleaner.Core.Models
{
    /// <summary>
    /// User-visible reporting band combining the raw read result with rule-defined baselines.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum EffectiveStatus
    {
        /// <summary>
        /// Serialized by name through JsonStringEnumConverter, so renaming any member in this file
        /// changes the JSON text written and read.
        /// </summary>
        AdSwitchOn,
        AdSwitchOff,
        NeedsConfirmation,
        NotApplicable,
        ReadFailed
    }

    /// <summary>
    /// Contextual hints describing what caused a missing registry entry to appear as it does.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum MissingBehavior
    {
        /// <summary>
        /// Explains why a value is absent; kept separate from ObservedState, which records the read
        /// outcome.
        /// </summary>
        KnownDefaultOn,
        KnownDefaultOff,
        PolicyNotConfigured,
        UnknownNeedsVerification
    }

    /// <summary>
    /// Outcome of a passive registry read attempt. Unconfigured policy keys remain distinct from observable zero values.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum ObservedState
    {
        // Successfully resolved states
        ExplicitOn,
        ExplicitOff,
        RecommendedOff,
        RecommendedOn,
        /// <summary>
        /// PolicyNotConfigured stays distinct from ExplicitOff: an absent policy value is not
        /// treated as zero.
        /// </summary>
        PolicyNotConfigured,
        KnownDefaultOn,
        KnownDefaultOff,
        UnknownMissing,
        UnexpectedValueOrType,
        NotApplicableOsOrBuild,
        NotApplicableSku,
        NotApplicableAppNotInstalled,
        SkuUnknownNeedsConfirmation,

        // Failure states
        AccessDenied,
        /// <summary>
        /// AccessDenied and ParseError are the failure outcomes; every member above them is a
        /// resolved read.
        /// </summary>
        ParseError
    }

    /// <summary>
    /// Logical categorization of detection rules.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum RuleCategory
    {
        WindowsSystemAd,
        WindowsSystemPolicy,
        BrowserPolicy,
        ThirdPartyAppAd
    }

    /// <summary>
    /// Classification of a startup entry.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum StartupClassification
    {
        ProtectedSystemComponent,
        HighAttentionPromoOrAutoLaunch,
        GeneralThirdParty
    }

    /// <summary>
    /// Classification of a scheduled task.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum TaskClassification
    {
        SystemTipsDelivery,
        HybridUpdaterOrResident,
        ThirdPartyUpdaterObserveOnly,
        SuspectedPromoNeedsVerification,
        GeneralThirdPartyObserveOnly
    }

    /// <summary>
    /// SKU family used for reporting and conservative display rules.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum WindowsSkuFamily
    {
        Unknown,
        Home,
        Pro,
        Enterprise,
        Education,
        IoTEnterprise,
        Server
    }

    /// <summary>
    /// Risk assessment to display to the user for action toggles in the review UI.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum RiskLevel
    {
        Safe,
        Moderate,
        ObserveOnly
    }

    /// <summary>
    /// Registry hive a rule may inspect.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum RegistryHiveKind
    {
        HKCU,
        HKLM
    }

    /// <summary>
    /// Registry view used when reading machine (HKLM) state.
    /// <see cref="Default"/> preserves the current process view.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum RegistryViewKind
    {
        /// <summary>
        /// Default keeps the calling process's view, so a 32-bit process reading HKLM sees the
        /// redirected 32-bit view.
        /// </summary>
        Default,
        Registry64,
        Registry32
    }

    /// <summary>
    /// Value type a Registry setting is expected to have.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum ExpectedValueKind
    {
        DWord,
        String,
        ExpandString
    }

    /// <summary>
    /// Read attempt status from the Registry probe.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum RegistryReadStatus
    {
        /// <summary>
        /// NotRead means no read was attempted, which is distinct from KeyMissing or ValueMissing.
        /// </summary>
        NotRead,
        Success,
        KeyMissing,
        ValueMissing,
        AccessDenied,
        Error
    }
}
