/*
 * Immutable snapshot of Windows environment data whose computed properties classify the release
 * from SkuFamily and BuildNumber.
 */
namespace AdSwitchCleaner.Core.Models;

public sealed record SystemEnvironmentInfo
{
    public required string OsCaption { get; init; }

    public required string ProductName { get; init; }

    public required string EditionId { get; init; }

    public required int MajorVersion { get; init; }

    public required int BuildNumber { get; init; }

    public int? Ubr { get; init; }

    public required WindowsSkuFamily SkuFamily { get; init; }

    public required string ProcessArchitecture { get; init; }

    public required string OsArchitecture { get; init; }

    public required string CurrentUserSid { get; init; }

    public required string CurrentUserName { get; init; }

    public required bool IsElevated { get; init; }

    public bool IsClientSku => SkuFamily != WindowsSkuFamily.Server;

    /// <summary>
    /// Any non-Server SKU at build 22000 or higher counts as Windows 11, so build 22631 qualifies.
    /// </summary>
    public bool IsWindows11 => IsClientSku && BuildNumber >= 22000;

    /// <summary>
    /// Client builds 10240 through 21999 count as Windows 10, while a Server build such as 19045
    /// counts as neither.
    /// </summary>
    public bool IsWindows10 => IsClientSku && BuildNumber is >= 10240 and < 22000;
}
