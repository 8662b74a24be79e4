/*
 * Keeps the app's state, which is registry change snapshots plus disabled-startup snapshots, as
 * indented JSON in snapshots.json under a state directory. Every read goes through a named mutex
 * whose name comes from that directory's path, so processes that share a directory take turns. A
 * missing file reads as an empty state. A reparse point, an oversized file, an unparsable file or
 * an unknown schema reads as a failure. LoadForDisplay turns a failure into an empty state.
 * ExecuteLocked refuses to run its action on a failure, then saves only when the action asks to
 * and RollbackSaved is still true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using AdSwitchCleaner.Core.Models;
using AdSwitchCleaner.Core.Scanners;

namespace AdSwitchCleaner.Core.Services;

/// <summary>
/// 记录被应用程序接管的启动项快照，用于实现“托管 -> 恢复”闭环。
/// </summary>
public sealed record DisabledStartupSnapshot
{
    public required string ItemKey { get; init; }
    public required RegistryHiveKind Hive { get; init; }
    public required RegistryViewKind View { get; init; }
    public required string UserSid { get; init; }
    public required string SubKey { get; init; }
    public required string ValueName { get; init; }
    public required string OriginalValueKind { get; init; }
    public required string OriginalCommand { get; init; }
    public required string SourceLabel { get; init; }
    public required DateTimeOffset DisabledAt { get; init; }
}

/// <summary>
/// 应用程序状态快照文件的顶层结构。
/// </summary>
public sealed class AppStateSnapshotFile
{
    public int SchemaVersion { get; set; } = 1;
    public List<RegistryChangeSnapshot> RegistrySnapshots { get; set; } = [];
    public List<DisabledStartupSnapshot> DisabledStartups { get; set; } = [];

    /// <summary>
    /// An action sets this to false when the change it recorded did not happen, so that
    /// ExecuteLocked does not save that state. It is not written to the file.
    /// </summary>
    [JsonIgnore]
    public bool RollbackSaved { get; set; } = true;
}

/// <summary>
/// 管理快照状态的本地持久化与基于文件的跨进程互斥锁。
/// </summary>
public sealed class SnapshotStore
{
    private readonly string _stateDir;
    private readonly string _mutexName;
    private const string StateFileName = "snapshots.json";
    /// <summary>
    /// 5 * 1024 * 1024 = 5,242,880 bytes; a larger file is reported as a failure without its text
    /// being read.
    /// </summary>
    private const long MaxSnapshotFileBytes = 5 * 1024 * 1024; // 5 MB

    /// <summary>
    /// Save and ReadInternalStrict share these options, so enums are written and read as names,
    /// property names match regardless of case, and relaxed escaping leaves non-ASCII text such as
    /// the Chinese labels unescaped.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public SnapshotStore(string? customStateDir = null)
    {
        // With no directory given, this resolves to an AdSwitchCleaner folder under the user's
        // local application data.
        _stateDir = customStateDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AdSwitchCleaner");

        // 基于状态目录完整路径的哈希，防止不同实例/开发环境之间造成死锁。
        var fullPath = Path.GetFullPath(_stateDir).ToLowerInvariant();
        var hashBytes = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(fullPath));
        // The first 16 hex characters are the first 8 bytes of the SHA-256 hash.
        var hashString = Convert.ToHexString(hashBytes)[..16];
        // The Local\ prefix places the named mutex in the current session's namespace.
        _mutexName = $@"Local\AdSwitchCleaner_Snap_{hashString}";
    }

    /// <summary>
    /// 获取快照文件所在的状态目录。
    /// </summary>
    public string StateDirectory => _stateDir;

    /// <summary>
    /// 安全地加载本地快照，读取失败时返回失败状态与错误信息。
    /// </summary>
    public (bool Success, AppStateSnapshotFile File, string? Error) TryLoadStrict()
    {
        return WithCrossProcessLock(() => ReadInternalStrict());
    }

    /// <summary>
    /// 加载用户界面或扫描报告的快照数据。
    /// 若快照文件损坏，返回空的临时 File 对象保证 UI 能正常初始化运行，不阻断普通用户扫描。
    /// </summary>
    public AppStateSnapshotFile LoadForDisplay()
    {
        var (success, file, _) = TryLoadStrict();
        // On failure the error is dropped and a new empty state is returned, with SchemaVersion 1
        // and empty lists.
        return success ? file : new AppStateSnapshotFile();
    }

    /// <summary>
    /// 在跨进程互斥锁保护下执行原子化的加载-修改-安全写入操作。
    /// 只有在成功读取或不存在时才修改，若解析失败则中止并抛出异常，绝不覆盖损坏文件。
    /// </summary>
    public TResult ExecuteLocked<TResult>(Func<AppStateSnapshotFile, (bool SaveState, TResult Result)> action)
    {
        return WithCrossProcessLock(() =>
        {
            // Reading under the same lock as the save keeps other processes from writing between
            // this read and the write below.
            var (success, file, error) = ReadInternalStrict();
            if (!success)
            {
                throw new InvalidDataException($"快照文件已损坏或无法读取，为保护历史还原记录已中止修改：{error}");
            }

            var (saveState, result) = action(file);
            // A write needs both the action's SaveState and RollbackSaved; if either is false the
            // file is left as it was, but the result is still returned.
            if (saveState && file.RollbackSaved)
            {
                // An exception thrown by Save reaches the caller after the action has already run.
                Save(file);
            }
            return result;
        });
    }

    /// <summary>
    /// Writes the state file at once, atomically and with the same JSON options as ExecuteLocked.
    /// An action running inside ExecuteLocked calls it to have its backup on disk before it goes
    /// on. Returns the reason instead of throwing when the write fails.
    /// </summary>
    public (bool Saved, string? Error) TrySaveAndSync(AppStateSnapshotFile state)
    {
        // This method takes no lock of its own, so it relies on being called within
        // ExecuteLocked's lock.
        try
        {
            Save(state);
            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    private void Save(AppStateSnapshotFile file)
    {
        var json = JsonSerializer.Serialize(file, JsonOptions);
        SafeFileHelper.WriteTextAtomicallySafe(_stateDir, StateFileName, json);
    }

    private (bool Success, AppStateSnapshotFile File, string? Error) ReadInternalStrict()
    {
        var statePath = Path.Combine(_stateDir, StateFileName);
        // A missing file counts as success, so the first ExecuteLocked can create the file.
        if (!File.Exists(statePath))
        {
            return (true, new AppStateSnapshotFile(), null);
        }

        try
        {
            // 强健性：拒绝并不加载重解析点（符号链接/Junction）文件
            if (SafeFileHelper.IsReparsePoint(statePath))
            {
                return (false, new AppStateSnapshotFile(), "快照文件为重解析点/符号链接，拒绝信任。");
            }

            var info = new FileInfo(statePath);
            if (info.Length > MaxSnapshotFileBytes)
            {
                return (false, new AppStateSnapshotFile(), "快照文件超过大小上限。");
            }

            var text = File.ReadAllText(statePath);
            var file = JsonSerializer.Deserialize<AppStateSnapshotFile>(text, JsonOptions);
            // A JSON null literal deserializes to null, and any SchemaVersion other than 1, for
            // example 2, is rejected.
            if (file is null || file.SchemaVersion != 1)
            {
                return (false, new AppStateSnapshotFile(), "快照 Schema 版本不支持或内容为空。");
            }

            // An explicit null in the JSON would leave these lists null, so they are reset to
            // empty.
            file.RegistrySnapshots ??= [];
            file.DisabledStartups ??= [];

            return (true, file, null);
        }
        catch (Exception ex)
        {
            // Exceptions from I/O and from JSON parsing alike become a failure that carries their
            // message.
            return (false, new AppStateSnapshotFile(), ex.Message);
        }
    }

    private T WithCrossProcessLock<T>(Func<T> body)
    {
        // The mutex is created without initial ownership and is disposed after every call.
        using var mutex = new Mutex(false, _mutexName);
        bool acquired = false;
        try
        {
            try
            {
                // WaitOne waits at most 10 seconds; if the mutex is not taken in that time,
                // TimeoutException is thrown.
                acquired = mutex.WaitOne(TimeSpan.FromSeconds(10));
            }
            catch (AbandonedMutexException)
            {
                // 如果持有锁的进程异常崩溃退出，AbandonedMutex 会触发：此时依然获得了互斥锁
                // 状态目录配合同步原子文件写入，其持久化状态是完整且一致的
                acquired = true;
            }
            if (!acquired)
            {
                throw new TimeoutException("等待快照文件跨进程锁超时。");
            }

            return body();
        }
        finally
        {
            if (acquired)
            {
                // The mutex is released only when it was acquired, and any error during release is
                // ignored so it cannot hide the result or exception from body.
                try { mutex.ReleaseMutex(); } catch { }
            }
        }
    }
}
