/*
 * Immutable record with init-only properties holding one rule's scan outcome: identity, risk
 * flags, observed state and effective status with a reason, raw registry evidence, optional hints
 * and the observation time. As a record, two results are equal when all their property values
 * match, and altered copies come from a with-expression.
 */
namespace AdSwitchCleaner.Core.Models;

/// <summary>
/// Result of a single rule's scan.
/// </summary>
public sealed record RuleScanResult
{
    // ==================== Rule identity ====================
    public required string RuleId { get; init; }
    public required int Revision { get; init; }
    /// <summary>
    /// Properties marked required must be set in the object initializer or the code does not
    /// compile; the nullable ones further down may be omitted and then stay null.
    /// </summary>
    public required RuleCategory Category { get; init; }
    public required string AppName { get; init; }
    public required string Title { get; init; }
    public required string PlainDescription { get; init; }

    // ==================== Risk ====================
    public required RiskLevel RiskLevel { get; init; }
    public required bool RequiresAdminToModify { get; init; }
    public required bool CanAutoDisable { get; init; }

    // ==================== Runtime evidence (core) ====================
    public required ObservedState ObservedState { get; init; }
    public required EffectiveStatus EffectiveStatus { get; init; }
    /// <summary>
    /// Required, so every result carries a reason string next to its status.
    /// </summary>
    public required string StatusReason { get; init; }

    // ==================== Raw observation ====================
    public required RawRegistryEvidence Evidence { get; init; }

    /// <summary>Secondary evidence for rules requiring multi-path read.</summary>
    public RawRegistryEvidence? SecondaryEvidence { get; init; }

    // ==================== Policy evidence ====================
    public RawRegistryEvidence? RecommendedPolicyEvidence { get; init; }

    // ==================== User-friendly hints ====================
    public string? SideEffectNote { get; init; }
    public string? OfficialUiPath { get; init; }

    // ==================== Timestamp ====================
    public required DateTimeOffset ObservedAt { get; init; }
}
