/*
 * Immutable record of license data; every property except V and ExpiresAt must be set when the
 * record is created.
 */
namespace AdSwitchCleaner.Core.Licensing;

public sealed record LicensePayload
{
    /// <summary>
    /// Defaults to 1 when an object initializer leaves it unset.
    /// </summary>
    public int V { get; init; } = 1;

    public required string Kid { get; init; }

    public required string Lid { get; init; }

    public required string Product { get; init; }

    public required string Edition { get; init; }

    public required string FpSource { get; init; }

    public required string FpHash16 { get; init; }

    public required DateTimeOffset IssuedAt { get; init; }

    public DateTimeOffset? ExpiresAt { get; init; }
}
