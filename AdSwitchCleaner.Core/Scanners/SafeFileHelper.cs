/*
 * Path checks and file I/O for Windows paths that refuse UNC paths, non-local drives and reparse
 * points (symbolic links, junctions, mount points) anywhere along a path. Most checks build a path
 * from the drive or trusted root one segment at a time and test each prefix with IsReparsePoint,
 * which also counts unreadable or missing paths as reparse points. ReadBoundedTextInsideRoot runs
 * string checks first, then opens the file and compares the handle's final path with the root
 * directory's final path, so the bytes it reads come from the verified handle.
 * WriteTextAtomicallySafe writes a uniquely named temporary file in the target directory and then
 * moves it over the destination.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace AdSwitchCleaner.Core.Scanners;

public static class SafeFileHelper
{
    /// <summary>
    /// Accepts only a name that can sit directly in one directory, so combining it with a directory
    /// path cannot climb out of it or change the drive.
    /// </summary>
    public static bool IsSafeSingleSegmentName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        if (name == "." || name == "..") return false;
        // ':' is rejected explicitly so the result does not depend on what the platform's
        // invalid-character list contains.
        if (name.Contains(Path.DirectorySeparatorChar) || name.Contains(Path.AltDirectorySeparatorChar) || name.Contains(':')) return false;
        return name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
    }

    public static bool IsLocalAbsoluteNonUncPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var normalized = path.Trim();
        // A leading double separator covers UNC shares and device prefixes such as \\?\ and \\.\,
        // all of which are refused.
        if (normalized.StartsWith("\\\\", StringComparison.Ordinal) ||
            normalized.StartsWith("//", StringComparison.Ordinal))
            return false;
        // After that, a drive-relative path like "C:foo" or a rooted path like "\foo" still fails
        // here, because neither is fully qualified.
        return Path.IsPathFullyQualified(normalized);
    }

    /// <summary>
    /// 严格按本地磁盘解析单文件路径:
    /// 1) 只接受 "X:" + 反斜杠或正斜杠 开头的绝对路径,并逐段拆解,拒绝空段、
    ///    以空格或点结尾的段以及含非法字符的段;
    /// 2) 用 QueryDosDeviceW 取得该盘符的设备名,仅当它以 \Device\ 开头时才继续;
    ///    subst 虚拟盘的设备名是 \??\C:\xxx 之类的形式,会在这里被拒绝;
    /// 3) 用 DriveInfo 验证该盘符属于固定磁盘、可移动磁盘、光驱或内存盘;
    /// 4) 逐层检查是否包含重解析点（符号链接/挂载点/junction）。
    /// </summary>
    public static string? GetExistingLocalFilePath(string path)
    {
        // A length of at least 4 requires one character after "X:\", so a bare drive root returns
        // null.
        if (path.Length < 4 || !char.IsAsciiLetter(path[0]) || path[1] != ':' || (path[2] != '/' && path[2] != '\\'))
            return null;

        // A doubled or trailing separator yields an empty segment and the path is refused. A
        // segment ending in a space or dot is refused because Windows drops those characters when
        // opening, so "a." would open "a".
        var relativeSegments = path[3..].Split('\\', '/');
        var invalidChars = Path.GetInvalidFileNameChars();
        if (relativeSegments.Any(segment => segment.Length == 0 ||
                segment[^1] is ' ' or '.' ||
                segment.IndexOfAny(invalidChars) >= 0)) return null;

        // 1. 在 1024 字符的缓冲内读取设备名。
        var buffer = new char[1024];
        // Passes just "X:". Only the start of the returned buffer is compared, so the first target
        // name decides.
        var cch = QueryDosDeviceW(path[..2], buffer, (uint)buffer.Length);
        ReadOnlySpan<char> devName = buffer;
        if (cch == 0 ||
            !devName.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase))
            return null;

        var rootWithSep = path[..2] + Path.DirectorySeparatorChar;
        try
        {
            // 2. 只允许本地驱动器类型;网络驱动器等均无法通过此检查。
            var driveInfo = new DriveInfo(rootWithSep);
            if (driveInfo.DriveType is not (DriveType.Fixed or DriveType.Removable or DriveType.CDRom or DriveType.Ram)) return null;
            // 3. 从根目录逐段组合，并拒绝任何重解析点。
            var absolutePath = rootWithSep;
            foreach (var segment in relativeSegments)
            {
                // Each prefix is checked before the next segment is added. A missing segment makes
                // IsReparsePoint return true, so a path that does not exist returns null here,
                // before File.Exists is reached.
                absolutePath = Path.Combine(absolutePath, segment);
                if (IsReparsePoint(absolutePath)) return null;
            }
            return File.Exists(absolutePath) ? absolutePath : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern uint QueryDosDeviceW(string lpDeviceName, [Out] char[] lpTargetPath, uint ucchMax);

    /// <summary>
    /// 确认从 rootDir 到 targetPath 的每个路径组件均不是重解析点(符号链接)。
    /// </summary>
    public static bool HasReparsePointBetween(string rootDir, string targetPath)
    {
        // Returns true when target is not root itself or below it. The comparison ignores case,
        // and adding the separator stops "C:\data2" from matching root "C:\data".
        var root = NormalizeForCompare(Path.GetFullPath(rootDir));
        var target = NormalizeForCompare(Path.GetFullPath(targetPath));
        if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(target, root, StringComparison.OrdinalIgnoreCase))
            return true;

        // A drive root was trimmed to "C:", which names that drive's current directory, so its
        // separator is put back; other paths keep none, so that a linked root is not followed.
        var rootWithSep = Path.TrimEndingDirectorySeparator(root + Path.DirectorySeparatorChar);
        if (IsReparsePoint(rootWithSep)) return true;

        var relative = Path.GetRelativePath(rootWithSep, target);
        // "." means target equals root. The root was already checked, so nothing more needs
        // testing.
        if (relative == ".") return false;

        var current = rootWithSep;
        foreach (var segment in relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, segment);
            if (IsReparsePoint(current)) return true;
        }
        return false;
    }

    /// <summary>
    /// Any exception, including a missing path or denied access, is reported as a reparse point, so
    /// every caller refuses paths it cannot inspect.
    /// </summary>
    public static bool IsReparsePoint(string path)
    {
        try
        {
            var attrs = File.GetAttributes(path);
            return attrs.HasFlag(FileAttributes.ReparsePoint);
        }
        catch { return true; }
    }

    /// <summary>
    /// 安全读取根目录内的文本文件:先验证路径,再在打开句柄上验证最终路径,最后读取同一句柄,
    /// 降低路径解析和打开之间被替换的风险。若配置文件真实路径最终落在根目录外,立即拒绝。
    /// </summary>
    public static (bool Success, string? Text, long BytesRead, string? Reason) ReadBoundedTextInsideRoot(string rootDir, string filePath, long maxBytes)
    {
        try
        {
            // Both paths must pass, so a relative rootDir is refused rather than resolved against
            // the current directory.
            if (!IsLocalAbsoluteNonUncPath(rootDir) || !IsLocalAbsoluteNonUncPath(filePath))
                return (false, null, 0, "拒绝读取非本地绝对路径或 UNC 路径。");

            var root = NormalizeForCompare(Path.GetFullPath(rootDir));
            var target = NormalizeForCompare(Path.GetFullPath(filePath));
            // Unlike HasReparsePointBetween, this test does not accept target equal to root: the
            // file must lie strictly inside it.
            if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return (false, null, 0, "目标文件路径越出受信任根目录。");

            if (HasReparsePointBetween(rootDir, target))
                return (false, null, 0, "路径或其父目录包含重解析点/符号链接，已拒绝读取。");

            // 先打开句柄，再用 GetFinalPathNameByHandle 读取句柄的真实最终路径。
            // 相比“解析字符串 + 复查 + 打开”的组合，这缩小了 TOCTOU 窗口。
            const FileShare readShare = FileShare.Read | FileShare.Write | FileShare.Delete;
            // The share flags let other processes keep using the file. Every later check and read
            // uses this one handle, so replacing the path after this point does not change which
            // file is read.
            using var stream = new FileStream(target, FileMode.Open, FileAccess.Read, readShare,
                16 * 1024, FileOptions.SequentialScan);
            var finalPath = GetFinalPath(stream.SafeFileHandle);
            if (finalPath is null) return (false, null, 0, "无法验证已打开文件句柄的最终路径。");
            // The root is resolved through its own handle, so both strings have the same
            // normalized form and the prefix test below compares like with like.
            var canonicalRoot = ResolveDirectoryFinalPath(rootDir);
            if (canonicalRoot is null) return (false, null, 0, "无法验证根目录的最终路径。");
            if (!finalPath.StartsWith(canonicalRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return (false, null, 0, "已打开文件句柄实际指向根目录之外，已拒绝读取。");
            using var memory = new MemoryStream();
            var buffer = new byte[16 * 1024];
            long total = 0;
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                total += read;
                // Checked before the chunk is stored, so memory never holds more than maxBytes.
                // With maxBytes 20000, a 20000-byte file passes, while a 20001-byte file fails
                // with total 20001 after its final read.
                if (total > maxBytes) return (false, null, total, $"文件读取超过 {maxBytes} 字节安全上限。");
                memory.Write(buffer, 0, read);
            }
            // GetBuffer avoids copying the stream. Only the first Length bytes are decoded,
            // because the buffer can be larger.
            return (true, Encoding.UTF8.GetString(memory.GetBuffer(), 0, (int)memory.Length), total, null);
        }
        catch (Exception ex) { return (false, null, 0, ex.Message); }
    }

    private static string? ResolveDirectoryFinalPath(string dirPath)
    {
        // 根目录本身若是重解析点已在 HasReparsePointBetween 中被拒绝;
        // 此处确认其存在与属性，再从目录句柄取得最终路径（展开 8.3 短名与上级链接），
        // 与文件句柄的最终路径同一形式。
        try
        {
            var info = new DirectoryInfo(dirPath);
            if (!info.Exists) return null;
            if (info.Attributes.HasFlag(FileAttributes.ReparsePoint)) return null;
            // FILE_FLAG_BACKUP_SEMANTICS lets CreateFileW open a directory; no access right is needed.
            using var handle = CreateFileW(info.FullName, 0, FileShare.ReadWrite | FileShare.Delete, IntPtr.Zero,
                FileMode.Open, FileFlagBackupSemantics, IntPtr.Zero);
            return handle.IsInvalid ? null : GetFinalPath(handle);
        }
        catch { return null; }
    }

    private const uint FileFlagBackupSemantics = 0x02000000;

    // FileShare and FileMode.Open have the values of FILE_SHARE_* and OPEN_EXISTING.
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(string lpFileName, uint dwDesiredAccess,
        FileShare dwShareMode, IntPtr lpSecurityAttributes, FileMode dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

    private static string? GetFinalPath(Microsoft.Win32.SafeHandles.SafeFileHandle handle)
    {
        var buffer = new char[1024];
        // Flags 0 asks for the normalized path, which includes its drive letter.
        uint length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Length, FileNameNormalized);
        if (length == 0) return null;
        // When the buffer is too small, the call returns the size it needs instead of writing the
        // path, so the second call gets a buffer of that size plus one.
        if (length >= buffer.Length)
        {
            buffer = new char[checked((int)length) + 1];
            length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Length, FileNameNormalized);
            if (length == 0) return null;
        }
        return NormalizeForCompare(new string(buffer, 0, (int)length));
    }

    private static string NormalizeForCompare(string path)
    {
        // Strips the extended-length prefix, so "\\?\C:\d\a.txt" becomes "C:\d\a.txt" and
        // "\\?\UNC\srv\sh" becomes "\\srv\sh", matching GetFullPath output. Trailing separators
        // are then trimmed.
        if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) path = @"\\" + path[8..];
        else if (path.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase)) path = path[4..];
        return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    // dwFlags 的有效值见 FILE_NAME_NORMALIZED(0x0) 与 FILE_NAME_OPENED(0x8);
    // Flags = 0 即请求规范化最终路径。
    private const uint FileNameNormalized = 0;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(Microsoft.Win32.SafeHandles.SafeFileHandle hFile, [Out] char[] lpszFilePath, uint cchFilePath, uint dwFlags);

    public static void WriteTextAtomicallySafe(string directory, string fileName, string content)
    {
        // The name is checked first so that Path.Combine below cannot leave dir.
        if (!IsSafeSingleSegmentName(fileName)) throw new ArgumentException("非法文件名: " + fileName, nameof(fileName));
        var dir = Path.GetFullPath(directory);
        if (!SafeFileHelper.IsLocalAbsoluteNonUncPath(dir)) throw new InvalidOperationException("拒绝写入非本地绝对路径或 UNC 目录。");
        Directory.CreateDirectory(dir);
        // Checked after CreateDirectory, because IsReparsePoint treats a directory that does not
        // exist yet as a reparse point.
        if (SafeFileHelper.IsReparsePoint(dir)) throw new IOException("输出目录是重解析点/符号链接，已拒绝写入: " + dir);
        var destination = Path.Combine(dir, fileName);
        if (File.Exists(destination) && SafeFileHelper.IsReparsePoint(destination))
            throw new IOException("目标文件是重解析点/符号链接，已拒绝覆盖: " + destination);
        // The dot-prefixed name with a GUID stays in the same directory, so the move below
        // replaces the destination within one volume. A failure there leaves the old file in
        // place.
        var tmp = Path.Combine(dir, $".{fileName}.{Guid.NewGuid():N}.tmp");
        try
        {
            // CreateNew 避免覆盖并发创建的临时文件。
            using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var sw = new StreamWriter(fs, new UTF8Encoding(false)))
            { sw.Write(content); sw.Flush(); }
            File.Move(tmp, destination, true);
        }
        finally
        {
            // After a successful move the temporary file is gone. It remains only when writing or
            // moving failed, and removing it here is best-effort.
            if (File.Exists(tmp)) { try { File.Delete(tmp); } catch { } }
        }
    }
}
