/*
 * Immutable activation result that pairs a flag and display text with an optional payload.
 */
namespace AdSwitchCleaner.Core.Licensing;

public sealed record LicenseStatus
{
    public required bool IsActivated { get; init; }

    public required string StatusTitle { get; init; }

    public required string DetailMessage { get; init; }

    public LicensePayload? Payload { get; init; }
}
