using System.Security.Cryptography;
using System.Text.Json;
using AdSwitchCleaner.Core.Models;

namespace AdSwitchCleaner.Core.Rules;

/// <summary>
/// A rule pack as stored in JSON: its identity and its rules.
/// </summary>
public sealed record RulePack
{
    public required string PackId { get; init; }
    public required string Version { get; init; }
    public required IReadOnlyList<AdSwitchRule> Rules { get; init; }
}

/// <summary>
/// A loaded rule pack with the SHA-256 of the bytes it was read from, as ScanReport records it.
/// </summary>
public sealed record LoadedRulePack
{
    public required RulePack Pack { get; init; }
    public required string Sha256 { get; init; }
}

public static class RulePackLoader
{
    private const string BuiltinResourceName = "AdSwitchCleaner.Core.Rules.builtin-rules.json";

    /// <summary>
    /// Enums are read by name through their own converters; property names ignore case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Reads the rule pack embedded in this assembly. A missing or malformed pack throws.
    /// </summary>
    public static LoadedRulePack LoadBuiltin()
    {
        using var stream = typeof(RulePackLoader).Assembly.GetManifestResourceStream(BuiltinResourceName)
            ?? throw new InvalidOperationException("内置规则包缺失：" + BuiltinResourceName);
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        var bytes = memory.ToArray();
        var pack = JsonSerializer.Deserialize<RulePack>(bytes, JsonOptions)
            ?? throw new InvalidDataException("内置规则包内容为空。");
        return new LoadedRulePack
        {
            Pack = pack,
            Sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
        };
    }
}
