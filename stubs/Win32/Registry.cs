// Stand-in for the Windows registry (Microsoft.Win32.RegistryKey), compiled into the
// Core only on non-Windows builds, where the framework's registry throws. Each hive is one JSON
// file in the folder named by ADSWITCH_STANDIN_DIR: key path -> value name -> { "Kind", "Data" },
// e.g. { "Software\\Vendor": { "Enabled": { "Kind": "DWord", "Data": 1 } } }. A key exists when
// it or a key below it is listed; Binary data is hex text. Every write is saved at once. Only the
// members the Core calls; the enums (RegistryHive, RegistryView, …) are the framework's own.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Microsoft.Win32;

internal sealed class RegistryKey : IDisposable
{
    private static readonly object Gate = new();

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly string _hive;
    private readonly RegistryView _view;
    private readonly string _path;

    private RegistryKey(string hive, RegistryView view, string path)
    {
        _hive = hive;
        _view = view;
        _path = path;
    }

    /// <summary>
    /// The folder of the hive files, also used by the other stand-ins.
    /// </summary>
    internal static string StandInDirectory =>
        Environment.GetEnvironmentVariable("ADSWITCH_STANDIN_DIR") is { Length: > 0 } dir
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AdSwitchCleaner.StandIn");

    /// <summary>
    /// Every hive other than LocalMachine opens the HKCU file in this stub, so ClassesRoot or Users
    /// read current-user data, unlike Windows, where each hive is separate.
    /// </summary>
    public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view) =>
        new(hKey == RegistryHive.LocalMachine ? "HKLM" : "HKCU", view, string.Empty);

    /// <summary>
    /// The writable flag is ignored in this stub: a key opened read-only still accepts SetValue and
    /// DeleteValue, whereas Windows throws UnauthorizedAccessException.
    /// </summary>
    public RegistryKey? OpenSubKey(string name, bool writable = false)
    {
        var path = Combine(name);
        return KeyExists(Load(), Physical(path)) ? new RegistryKey(_hive, _view, path) : null;
    }

    public RegistryKey CreateSubKey(string subkey, bool writable)
    {
        var path = Combine(subkey);
        Update(hive => hive.TryAdd(Physical(path), NewValues()));
        return new RegistryKey(_hive, _view, path);
    }

    public object? GetValue(string? name, object? defaultValue = null, RegistryValueOptions options = RegistryValueOptions.None)
    {
        if (!TryGetStored(name, out var stored))
        {
            return defaultValue;
        }

        var data = stored.Data;
        return stored.Kind switch
        {
            RegistryValueKind.DWord => unchecked((int)data.GetInt64()),
            RegistryValueKind.QWord => data.GetInt64(),
            RegistryValueKind.MultiString => data.Deserialize<string[]>(),
            RegistryValueKind.Binary => Convert.FromHexString(data.GetString() ?? string.Empty),
            RegistryValueKind.ExpandString when !options.HasFlag(RegistryValueOptions.DoNotExpandEnvironmentNames) =>
                Environment.ExpandEnvironmentVariables(data.GetString() ?? string.Empty),
            _ => data.GetString(),
        };
    }

    /// <summary>
    /// As on Windows, a missing value throws IOException.
    /// </summary>
    public RegistryValueKind GetValueKind(string? name) =>
        TryGetStored(name, out var stored) ? stored.Kind : throw new IOException("系统找不到指定的注册表值：" + name);

    public string[] GetValueNames() =>
        Load().TryGetValue(Physical(_path), out var values) ? values.Keys.ToArray() : [];

    public string[] GetSubKeyNames()
    {
        var physical = Physical(_path);
        var prefix = physical.Length == 0 ? string.Empty : physical + "\\";
        return Load().Keys
            .Where(k => k.Length > prefix.Length && k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(k => k[prefix.Length..].Split('\\')[0])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Unlike Windows, this stub neither converts value nor checks it against valueKind; whatever
    /// the object serializes to is stored under that kind.
    /// </summary>
    public void SetValue(string? name, object value, RegistryValueKind valueKind)
    {
        var data = JsonSerializer.SerializeToElement(value, JsonOptions);
        Update(hive =>
        {
            var physical = Physical(_path);
            if (!hive.TryGetValue(physical, out var values))
            {
                hive[physical] = values = NewValues();
            }

            values[name ?? string.Empty] = new StoredValue(valueKind, data);
        });
    }

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        var removed = false;
        Update(hive => removed = hive.TryGetValue(Physical(_path), out var values) && values.Remove(name));
        if (!removed && throwOnMissingValue)
        {
            throw new ArgumentException("注册表值不存在：" + name, nameof(name));
        }
    }

    /// <summary>
    /// As on Windows, a key that still has sub-keys cannot be deleted.
    /// </summary>
    public void DeleteSubKey(string subkey, bool throwOnMissingSubKey)
    {
        var physical = Physical(Combine(subkey));
        Update(hive =>
        {
            if (hive.Keys.Any(k => k.StartsWith(physical + "\\", StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("注册表键仍有子项，无法删除：" + subkey);
            }

            if (!hive.Remove(physical) && throwOnMissingSubKey)
            {
                throw new ArgumentException("注册表键不存在：" + subkey, nameof(subkey));
            }
        });
    }

    /// <summary>
    /// This stub frees nothing and the key keeps working after Dispose, while the framework's key
    /// throws ObjectDisposedException once disposed.
    /// </summary>
    public void Dispose()
    {
    }

    private string Combine(string name)
    {
        var trimmed = name.Trim('\\');
        return _path.Length == 0 ? trimmed : trimmed.Length == 0 ? _path : _path + "\\" + trimmed;
    }

    /// <summary>
    /// The 32-bit view of HKLM\SOFTWARE\… is HKLM\SOFTWARE\WOW6432Node\….
    /// </summary>
    private string Physical(string path) =>
        _hive == "HKLM" && _view == RegistryView.Registry32 && (path + "\\").StartsWith(@"SOFTWARE\", StringComparison.OrdinalIgnoreCase)
            ? @"SOFTWARE\WOW6432Node" + path[8..]
            : path;

    private static bool KeyExists(Dictionary<string, Dictionary<string, StoredValue>> hive, string physical) =>
        physical.Length == 0 || hive.Keys.Any(k => string.Equals(k, physical, StringComparison.OrdinalIgnoreCase)
            || k.StartsWith(physical + "\\", StringComparison.OrdinalIgnoreCase));

    private bool TryGetStored(string? name, out StoredValue stored)
    {
        stored = default!;
        return Load().TryGetValue(Physical(_path), out var values) && values.TryGetValue(name ?? string.Empty, out stored!);
    }

    private string HiveFile => Path.Combine(StandInDirectory, _hive + ".json");

    private Dictionary<string, Dictionary<string, StoredValue>> Load()
    {
        lock (Gate)
        {
            var hive = new Dictionary<string, Dictionary<string, StoredValue>>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(HiveFile))
            {
                return hive;
            }

            var stored = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, StoredValue>>>(File.ReadAllText(HiveFile), JsonOptions);
            foreach (var (key, values) in stored ?? [])
            {
                hive[key.Trim('\\')] = new Dictionary<string, StoredValue>(values, StringComparer.OrdinalIgnoreCase);
            }

            return hive;
        }
    }

    private void Update(Action<Dictionary<string, Dictionary<string, StoredValue>>> change)
    {
        lock (Gate)
        {
            var hive = Load();
            change(hive);
            Directory.CreateDirectory(StandInDirectory);
            File.WriteAllText(HiveFile, JsonSerializer.Serialize(hive, JsonOptions));
        }
    }

    private static Dictionary<string, StoredValue> NewValues() => new(StringComparer.OrdinalIgnoreCase);

    private sealed record StoredValue(RegistryValueKind Kind, JsonElement Data);
}
